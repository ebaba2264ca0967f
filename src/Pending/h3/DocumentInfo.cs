public class DocumentInfo
{
}
