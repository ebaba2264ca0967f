// Pending (H7): minimal copy of ProgressExtensions (SettingsDocument.cs, out of the build): the members
// ExtractionWriter, FileDownloader and CommandRunner use (H9 added RunSafely). The lead merges it.
public static class ProgressExtensions
{
	public static bool RunSafely(this Stage3 stage, System.Action action)
	{
		stage.Begin();
		try { action.Invoke(); return true; }
		catch (System.Exception ex) { stage.Fail(ex); return false; }
		finally { stage.End(); }
	}
	public static void ReportFraction(this IProgressSink sink, string text, long done, long total) { if (total <= 0) sink.ReportProgress(text, null); else sink.ReportProgress(text, (double)done / (double)total); }
	public static void ReportProgress2(this IRecord record, long done, long total, string text)
	{
		if (done > total)
			done = total;
		if (done < 0) done = 0;
		if (total <= 0)
			record.ReportProgress3(-1, text);
		else
			record.ReportProgress3((double)done / (double)total, text);
	}
	public static void ReportProgress3(this IRecord record, double progress, string text = null) => record.Progress?.SetProgress(progress, text);
	public static void WriteDebugLine(this IRecord record, string text, LogLevel level = LogLevel.Debug) => record.Progress.AddMessage(text, level);
}
