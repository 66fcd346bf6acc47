/*
 * Checks a settings store and a configuration builder by running them against a temporary JSON
 * file, the test project's App.config and process environment variables. Each test asks NewStore
 * for a store, which can first write a JSON file. Tests that set environment variables go through
 * SetVariable so that Dispose can restore the earlier values and delete the folder after the test.
 * The tests also pin down the order in which sources are tried, when string values are expanded,
 * what the logger receives and how saved values are written back as nested JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using Lleap.Common.ConfigsStore.Core;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests set process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Settings.Tests
{
    /// <summary>
    /// Alias gives the dotted key that is looked up, and each dot steps one level into the JSON.
    /// Plain has no attribute, so its own name is the key.
    /// </summary>
    public interface ISample
    {
        // App.config holds this key.
        [Option(Alias = "Order.AppConfigKey", DefaultValue = "default")]
        string FromAppConfig { get; set; }

        [Option(Alias = "Order.JsonKey", DefaultValue = "default")]
        string FromJson { get; set; }

        [Option(Alias = "Missing.Deeper.Key", DefaultValue = "default")]
        string Missing { get; set; }

        [Option(Alias = "Bad.Number", DefaultValue = 1)]
        int Number { get; set; }

        string Plain { get; set; }
    }

    public class ConfigStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own random folder
        /// and file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Dictionary<string, string> savedVariables = new Dictionary<string, string>();

        /// <summary>
        /// The path is built even when no file is written, so a store can point at a missing file
        /// and fall back to defaults.
        /// </summary>
        private string JsonFile => Path.Combine(folder, "config.json");

        /// <summary>
        /// With json null no file is written, or an earlier one is left as it was. The store then
        /// reads defaults and higher sources only.
        /// </summary>
        private ConfigStore NewStore(string json = null, Action<string> logger = null)
        {
            Directory.CreateDirectory(folder);
            if (json != null)
            {
                File.WriteAllText(JsonFile, json);
            }
            return new ConfigStore(logger, JsonFile);
        }

        private void SetVariable(string name, string value)
        {
            // Only the first value is kept, so a name set twice in one test is still restored to
            // what it was before the test. A null value means the variable did not exist, and
            // restoring null removes it.
            if (!savedVariables.ContainsKey(name))
            {
                savedVariables[name] = Environment.GetEnvironmentVariable(name);
            }
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            foreach (var saved in savedVariables)
            {
                Environment.SetEnvironmentVariable(saved.Key, saved.Value);
            }
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Build_ReadsTypedValueFromJsonFile()
        {
            var timeouts = NewStore("{\"Timeouts\":{\"WebRequestTimeoutMs\":1500}}").Build<ITimeouts>();

            Assert.Equal(1500, timeouts.WebRequestTimeoutMs);
        }

        [Fact]
        public void Sources_FirstHitWinsFromEnvironmentOverAppConfigOverJsonOverDefault()
        {
            // No file has been written yet, so the default is the only source.
            Assert.Equal("default", NewStore().Build<ISample>().FromJson);

            var settings = NewStore("{\"Order\":{\"AppConfigKey\":\"json\",\"JsonKey\":\"json\"}}").Build<ISample>();
            Assert.Equal("json", settings.FromJson);
            // The JSON sets this key to "json", but the App.config value wins.
            Assert.Equal("appconfig", settings.FromAppConfig);

            // The variable is set after Build and still changes the result. This shows each
            // property get resolves its value again.
            SetVariable("Order.AppConfigKey", "environment");
            Assert.Equal("environment", settings.FromAppConfig);
        }

        [Fact]
        public void DottedKey_WithMissingSegment_FindsNothingAndFallsBackToDefault()
        {
            // "Missing" exists but has no "Deeper" level, so the lookup stops and returns the
            // default.
            var settings = NewStore("{\"Missing\":{\"Other\":\"x\"}}").Build<ISample>();

            Assert.Equal("default", settings.Missing);
        }

        [Fact]
        public void ValueThatDoesNotConvert_ReachesCallerAsConverterException()
        {
            var settings = NewStore("{\"Bad\":{\"Number\":\"abc\"}}").Build<ISample>();

            // Record.Exception returns the exception thrown by the getter, or null if none is
            // thrown.
            var error = Record.Exception(() => settings.Number);

            Assert.NotNull(error);
            // The conversion error must come through as itself, not wrapped by a reflective call,
            // and its message must name the bad text.
            Assert.IsNotType<TargetInvocationException>(error);
            Assert.Contains("abc", error.Message);
        }

        [Fact]
        public void StringResults_ExpandEnvironmentVariablesUnlessTurnedOff()
        {
            SetVariable("SETTINGS_TEST_FOLDER", "/srv/app");
            var store = NewStore("{\"Order\":{\"JsonKey\":\"%SETTINGS_TEST_FOLDER%/logs\"}}");

            Assert.Equal("/srv/app/logs", store.Build<ISample>().FromJson);

            store.ExpandEnvironmentVariables = false;
            Assert.Equal("%SETTINGS_TEST_FOLDER%/logs", store.Build<ISample>().FromJson);
        }

        [Fact]
        public void Set_WritesNestedJsonThatANewStoreReadsBack_WhileHigherSourceStillWins()
        {
            // Setting a property is expected to create the file and write the value nested by its
            // dotted alias: {"Timeouts":{"WebRequestTimeoutMs":700}}.
            NewStore().Build<ITimeouts>().WebRequestTimeoutMs = 700;

            Assert.Equal(700, (int)JObject.Parse(File.ReadAllText(JsonFile))["Timeouts"]["WebRequestTimeoutMs"]);
            var store = new ConfigStore(null, JsonFile);
            var timeouts = store.Build<ITimeouts>();
            Assert.Equal(700, timeouts.WebRequestTimeoutMs);

            // 800 is saved, but the environment source is checked first, so 900 is read.
            SetVariable("Timeouts.WebRequestTimeoutMs", "900");
            timeouts.WebRequestTimeoutMs = 800;
            Assert.Equal(900, timeouts.WebRequestTimeoutMs);

            // A second interface from the same store read the file before the first one saves;
            // its own save keeps that value.
            var folders = store.Build<IBaseFolders>();
            Assert.NotNull(folders.DataFolder);
            timeouts.WebRequestTimeoutMs = 600;
            folders.DataFolder = "data";
            // Both sections must be present, so the save of "data" must not drop the 600 written
            // just before it.
            var json = JObject.Parse(File.ReadAllText(JsonFile));
            Assert.Equal(600, (int)json["Timeouts"]["WebRequestTimeoutMs"]);
            Assert.Equal("data", (string)json["Folders"]["DataFolder"]);
        }

        [Fact]
        public void Build_WithLogger_LogsInterfaceAndEachKeyByAliasElseName()
        {
            var log = new List<string>();

            NewStore(logger: log.Add).Build<ISample>();

            // The expected log is a header line, then one "key=value" line per property in
            // declaration order. Each line uses the alias or the plain name. Plain has no default,
            // so its value is empty.
            Assert.Equal(new[]
            {
                "ConfigStore building ISample",
                "Order.AppConfigKey=appconfig",
                "Order.JsonKey=default",
                "Missing.Deeper.Key=default",
                "Bad.Number=1",
                "Plain=",
            }, log);
        }

        [Fact]
        public void GetValue_ReturnsTextByKeyOrNull()
        {
            var store = NewStore("{\"Section\":{\"Key\":\"text\"}}");

            Assert.Equal("text", store.GetValue("Section.Key"));
            // A missing key returns null here, not a property default.
            Assert.Null(store.GetValue("Section.Other"));
        }

        [Fact]
        public void SetValue_WritesTextByKey()
        {
            NewStore().SetValue("Section.Key", "written");

            Assert.Equal("written", new ConfigStore(null, JsonFile).GetValue("Section.Key"));
        }

        [Fact]
        public void SharedSettings_HaveDefaultsAndSectionKeys()
        {
            var store = NewStore();
            var folders = store.Build<IBaseFolders>();
            var programData = Environment.ExpandEnvironmentVariables("%programdata%");

            // Defaults are built from environment variables, so only the start and end of each
            // path are checked.
            Assert.StartsWith(Environment.ExpandEnvironmentVariables("%tmp%"), folders.LogFolder);
            Assert.EndsWith("Logs", folders.LogFolder);
            Assert.StartsWith(programData, folders.ConfigFolder);
            Assert.EndsWith("Config", folders.ConfigFolder);
            Assert.StartsWith(programData, folders.DataFolder);
            Assert.EndsWith("Data", folders.DataFolder);
            Assert.Equal(3000, store.Build<ITimeouts>().WebRequestTimeoutMs);

            folders.LogFolder = "/var/log/app";
            // Setting the property writes under its section key, and GetValue reads that key back.
            Assert.Equal("/var/log/app", store.GetValue("Folders.LogFolder"));
        }

        [Fact]
        public void DefaultStore_UsesDefaultFilePathAndCreatesItsFolder()
        {
            var store = new ConfigStore();

            Assert.Equal(ConfigStore.DefaultFilePath, store.FilePath);
            Assert.StartsWith(Environment.ExpandEnvironmentVariables("%programdata%"), store.FilePath);
            Assert.EndsWith("config.json", store.FilePath);
            // Building the default store must create the folder for the settings file.
            Assert.True(Directory.Exists(Path.GetDirectoryName(store.FilePath)));
        }

        [Fact]
        public void ConfigurationBuilder_UsesOnlyTheChosenSourcesWithoutExpansion()
        {
            SetVariable("Order.JsonKey", "environment");
            SetVariable("SETTINGS_TEST_FOLDER", "/srv/app");
            NewStore("{\"Order\":{\"JsonKey\":\"%SETTINGS_TEST_FOLDER%\"}}");

            // Only the JSON source is given, so the environment and App.config values are ignored,
            // and "%...%" is not expanded.
            var jsonOnly = new ConfigurationBuilder<ISample>().UseJsonFile(JsonFile).Build();
            Assert.Equal("%SETTINGS_TEST_FOLDER%", jsonOnly.FromJson);
            Assert.Equal("default", jsonOnly.FromAppConfig);

            var all = new ConfigurationBuilder<ISample>().UseJsonFile(JsonFile)
                .UseAppConfig().UseEnvironmentVariables().UseCommandLineArgs().Build();
            // Once the environment source is added, it beats the JSON value for the same key.
            Assert.Equal("environment", all.FromJson);
            Assert.Equal("appconfig", all.FromAppConfig);
        }
    }
}
