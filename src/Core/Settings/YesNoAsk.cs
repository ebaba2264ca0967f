/*
 * Three-way setting value; Ask comes first and so is the default.
 */
namespace MeldeTia.Settings
{
    public enum YesNoAsk { Ask, Yes, No }
}
