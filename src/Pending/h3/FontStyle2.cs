public enum FontStyle2
{
}
