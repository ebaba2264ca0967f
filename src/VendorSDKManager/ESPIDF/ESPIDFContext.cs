using System;
using System.IO;

namespace VendorSDKManager.ESPIDF
{
    // Where the ESP-IDF version lists and archives come from (GitHub and Espressif's server by default; settings, so
    // that another server can stand in). {VERSION} in IDFTagArchiveURL is the tag.
    public class ESPIDFRules
    {
        public string IDFTagListURL { get; set; } = "https://api.github.com/repos/espressif/esp-idf/tags?per_page=100";
        public string ADFTagListURL { get; set; } = "https://api.github.com/repos/espressif/esp-adf/tags?per_page=100";
        public string VersionListURL { get; set; } = "https://dl.espressif.com/dl/esp-idf/idf_versions.txt";
        public string IDFTagArchiveURL { get; set; } = "https://github.com/espressif/esp-idf/releases/download/{VERSION}/esp-idf-{VERSION}.zip";
        public string IDFMasterArchiveURL { get; set; } = "https://github.com/espressif/esp-idf/archive/refs/heads/master.zip";
    }

    // What the ESP-IDF manager runs in: the tool directory (IDF_TOOLS_PATH, ~/.espressif by default) and the checkout
    // directory (~/esp), the downloader, the directory of the extractor programs (bzip2, xzdec) and the GUI dispatcher.
    public class ESPIDFContext : IRuntimeEnvironment
    {
        public ESPIDFContext(DispatchContext invoker, string extractorDirectory, string baseDirectory = null, string checkoutRootDirectory = null, FileDownloader downloader = null)
        {
            Invoker = invoker;
            ExtractorDirectory = extractorDirectory;
            Downloader = downloader ?? new FileDownloader();
            BaseDirectory = baseDirectory ?? DefaultBaseDirectory;
            CheckoutRootDirectory = checkoutRootDirectory ?? DefaultCheckoutRootDirectory;
        }

        public ESPIDFRules Rules { get; } = new ESPIDFRules();

        static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public string DefaultBaseDirectory => Environment.GetEnvironmentVariable("IDF_TOOLS_PATH") ?? Path.Combine(Home, ".espressif");
        public string DefaultCheckoutRootDirectory => Path.Combine(Home, "esp");

        public string BaseDirectory { get; private set; }
        public string CheckoutRootDirectory { get; private set; }
        public FileDownloader Downloader { get; }
        public int DownloadThreadLimit { get; set; } = 4;
        public string ExtractorDirectory { get; }
        public DispatchContext Invoker { get; }

        public event Action DirectoriesChanged;

        public void UpdateDirectories(string baseDirectory, string checkoutRootDirectory)
        {
            BaseDirectory = baseDirectory;
            CheckoutRootDirectory = checkoutRootDirectory;
            DirectoriesChanged?.Invoke();
        }

        public event Action<Exception, string> ExceptionLogged;

        public void LogException(Exception exception, string context)
        {
            ExceptionLogged?.Invoke(exception, context);
        }
    }
}
