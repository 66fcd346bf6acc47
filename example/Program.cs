using System;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;

namespace Example
{
    /// <summary> Builds the shared settings from the default settings file; the store's logger
    /// prints each key and value, and the values read are printed after.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var store = new ConfigStore(Console.WriteLine);
            Console.WriteLine("Settings file: " + store.FilePath);

            var folders = store.Build<IBaseFolders>();
            var timeouts = store.Build<ITimeouts>();

            Console.WriteLine("Log folder:  " + folders.LogFolder);
            Console.WriteLine("Data folder: " + folders.DataFolder);
            Console.WriteLine("Web request timeout: " + timeouts.WebRequestTimeoutMs + " ms");
        }
    }
}
