/*
 * Holds the global terminal options as plain public fields under the "Terminal" option attribute;
 * the field initializers supply the defaults: aggressive completion off, extension hiding and the
 * contents panel on.
 */
using GardaTec.Preferences;
using GardaTec.PropertyEditing;
using GardaTec.Tools;
using GardaTec.VisualStudioIntegration;
using ZalmeZa.Commands;
using ZalmeZa.Terminal;

namespace GardaTec.Terminal
{
    [Option("Terminal")]
    public class GlobalSmartTerminalPreferences
    {
        public bool EnableAggressiveCompletion;
        public bool HideWindowsExecutableExtensions = true;
        public bool ShowDirectoryContentsPanel = true;
        /// <summary>
        /// Starts at 300; nothing here checks its range.
        /// </summary>
        public int DirectoryContentsPanelSize = 300;
    }
}
