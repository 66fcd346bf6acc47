/*
 * Defines folder settings read through ConfigStore.Build. Each alias, such as Folders.LogFolder,
 * is looked up under that exact name in command-line arguments, the environment and app config,
 * and as nested Folders then LogFolder in JSON.
 */
using Lleap.Common.ConfigsStore.Core;

namespace Lleap.Common.Configs.SharedConfigurations
{
    public interface IBaseFolders
    {
        [Option(Alias = Constants.IBaseFolderConstants.SECTION + ".LogFolder",
            DefaultValue = Constants.IBaseFolderConstants.TMP_ZALREVEL_SIMULATION + "Logs")]
        string LogFolder { get; set; }

        [Option(Alias = Constants.IBaseFolderConstants.SECTION + ".ConfigFolder",
            DefaultValue = Constants.IBaseFolderConstants.PROGRAM_DATA_LLEAP + "Config")]
        string ConfigFolder { get; set; }

        [Option(Alias = Constants.IBaseFolderConstants.SECTION + ".DataFolder",
            DefaultValue = Constants.IBaseFolderConstants.PROGRAM_DATA_LLEAP + "Data")]
        string DataFolder { get; set; }
    }
}
