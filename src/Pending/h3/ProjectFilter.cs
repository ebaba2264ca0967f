public class ProjectFilter
{
}
