/*
 * Holds the section name that prefixes the aliases of the timeout settings in ITimeouts.
 */
namespace Lleap.Common.Configs.SharedConfigurations.Constants
{
	internal class ITimeoutConstants
	{
        public const string SECTION = "Timeouts";
    }
}
