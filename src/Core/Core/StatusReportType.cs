/*
 * Status report kinds with explicit values 0 to 6; None is zero.
 */
namespace MeldeTia
{
    public enum StatusReportType
    {
        None = 0,
        Progress = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        Hint = 5,
        Checkmark = 6
    }
}
