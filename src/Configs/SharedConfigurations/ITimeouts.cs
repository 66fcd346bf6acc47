/*
 * Defines a timeout setting: a value that is found is parsed to int with the invariant culture,
 * and otherwise the boxed default of 3000 is returned.
 */
using Lleap.Common.ConfigsStore.Core;

namespace Lleap.Common.Configs.SharedConfigurations
{
    public interface ITimeouts
    {
        [Option(Alias = Constants.ITimeoutConstants.SECTION + @".WebRequestTimeoutMs", DefaultValue = 3000)]
        int WebRequestTimeoutMs { get; set; }
    }
}
