/*
 * Holds the section name for folder setting aliases, plus folder prefixes whose %...% tokens stay
 * unexpanded until read.
 */
namespace Lleap.Common.Configs.SharedConfigurations.Constants
{
    public class IBaseFolderConstants
    {
        public const string SECTION = "Folders";
        internal const string PROGRAM_DATA_LLEAP = @"%programdata%\Laerdal Medical\LLEAP\";
        internal const string TMP_ZALREVEL_SIMULATION = @"%tmp%\Laerdal Simulation\";
    }
}
