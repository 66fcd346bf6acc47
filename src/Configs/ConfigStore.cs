/*
 * Gives callers typed access to settings. Build creates a proxy for a settings interface that
 * reads each property from command-line arguments, then environment variables, then app config,
 * then the JSON file, and falls back to the Option default. GetValue and SetValue reach a single
 * key by emitting an interface with one string property named after the key, caching that type,
 * and calling Build on it through reflection. Writes go only to the JSON file at FilePath.
 */
using Lleap.Common.ConfigsStore.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Lleap.Common.Configs
{
    public class ConfigStore
    {
        public static readonly string DefaultFilePath = Environment.ExpandEnvironmentVariables(Path.Combine(SharedConfigurations.Constants.IBaseFolderConstants.PROGRAM_DATA_LLEAP, "Config", "config.json"));

        public bool ExpandEnvironmentVariables { get; set; } = true;

        public string FilePath { get; private set; }

        private Action<string> _logger = null;

        // One generated interface per key, so repeated key access does not emit new assemblies.
        private static readonly ConcurrentDictionary<string, Type> _keyTypes = new ConcurrentDictionary<string, Type>();

        /// <summary>
        /// A null file falls back to DefaultFilePath, and the folder is created up front so a later
        /// save can write the file.
        /// </summary>
        public ConfigStore(Action<string> logger = null, string file = null)
        {
            _logger = logger;
            FilePath = file ?? DefaultFilePath;

            var dir = Path.GetDirectoryName(FilePath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary> Builds a settings interface.
        ///     Checks all sources for values.
        /// <remarks>
        /// Note: The creation of the type is rather slow. So resolve it only once.
        /// </remarks>
        /// </summary>
        public TSettingsInterface Build<TSettingsInterface>()
            where TSettingsInterface : class
        {
            var configInstance = new ConfigurationBuilder<TSettingsInterface>()
                .UseJsonFile(FilePath)
                .UseAppConfig(true)
                .UseEnvironmentVariables(true)
                .UseCommandLineArgs(true)
                .Build();

            // The builder proxy is wrapped again so string values are expanded when
            // ExpandEnvironmentVariables is true at build time; changing the property later does
            // not affect proxies already built.
            var aProxy = ConfigExtenderProxy<TSettingsInterface>.Create(configInstance, this.ExpandEnvironmentVariables);
            if (_logger != null)
            {
                _logger($"ConfigStore building {typeof(TSettingsInterface).Name}");
                // When a logger is set, every property is read once here, so each build pulls each
                // value through all sources and logs it under its Option alias, or under its name
                // if it has none.
                foreach (var property in aProxy.GetType().GetProperties())
                {
                    var attribute = property.GetCustomAttributes(typeof(OptionAttribute), true);
                    var op = (attribute != null && attribute.Length > 0) ? (OptionAttribute)attribute[0] : null;
                    _logger(((op?.Alias) ?? property.Name) + "=" + property.GetValue(aProxy, null)?.ToString());
                }
            }

            return aProxy;
        }

        public string GetValue(string key)
        {
            // The key becomes the property name. A key such as Folders.LogFolder is matched as
            // that exact name on the command line and in the environment, and as nested Folders
            // then LogFolder in JSON.
            var memberMap = new Dictionary<string, string>() {
                { key,  typeof(string).FullName}
            };
            // The dynamic assembly stays loaded, so the type is emitted once per key and reused.
            var runtimeType = _keyTypes.GetOrAdd(key, k => InterfaceBuilder.CreateDynamicInterface(memberMap));
            var instance = BuildDynamicType(runtimeType);
            return runtimeType.GetProperty(key).GetValue(instance, null)?.ToString();
        }

        public void SetValue(string key, string value)
        {
            var memberMap = new Dictionary<string, string>() {
                { key,  typeof(string).FullName}
            };
            var runtimeType = _keyTypes.GetOrAdd(key, k => InterfaceBuilder.CreateDynamicInterface(memberMap));
            var instance = BuildDynamicType(runtimeType);
            // The setter passes through both proxies to the builder, which rewrites the JSON file.
            runtimeType.GetProperty(key).SetValue(instance, value, null);
        }
        internal object BuildDynamicType(Type type)
        {
            // Build is looked up by name so the emitted type, known only at run time, can be its
            // type argument; each call runs a full Build, including any logging.
            var method = this.GetType().GetMethod("Build", BindingFlags.Public | BindingFlags.Instance);
            method = method.MakeGenericMethod(new Type[] { type });
            return method.Invoke(this, null);
        }
    }
}
