public interface IBitFields
{
}
