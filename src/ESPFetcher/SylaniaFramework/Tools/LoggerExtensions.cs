/// <summary>
/// Logs a message through ILogger.Log with ExportFlags.Read.
/// </summary>
public static class LoggerExtensions
{
    public static void LogInfo(this ILogger logger, string sMessage)
    {
        logger.Log(sMessage, ExportFlags.Read);
    }
}
