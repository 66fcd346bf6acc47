using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Newtonsoft.Json.Linq;

namespace Lleap.Common.ConfigsStore.Core
{
	/// <summary> Contains the operations called by the proxy instance
	/// </summary>
	public class ConfigProxy<T> : RealProxy
	where T : class
	{
		/// <summary>
		/// Property accessors reach the proxy as methods with these compiler-generated prefixes;
		/// the rest of the method name is the property name.
		/// </summary>
		private const string GETTER = "get_";
		private const string SETTER = "set_";

		private readonly ConfigurationBuilder<T> build;

		private ConfigProxy(ConfigurationBuilder<T> aBuild)
		: base(typeof(T))
		{
			build = aBuild;
		}

		public static T Create(ConfigurationBuilder<T> aBuild)
		{
			// The returned object is the transparent proxy, so every member call on the T instance
			// goes through Invoke.
			var instance = new ConfigProxy<T>(aBuild);
			return (T)instance.GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage msg)
		{
			var methodCall = msg as IMethodCallMessage;
			var method = methodCall.MethodBase as MethodInfo;
			try
			{
				// GetType is answered here so callers see T; otherwise it would reach the
				// NotSupportedException below.
				if (method.Name == "GetType")
				{
					return new ReturnMessage(typeof(T), null, 0, methodCall.LogicalCallContext, methodCall);
				}
				if (method.Name.StartsWith(GETTER)) // Ok, the prop is read...
				{
					// Getter lookups go through every source in GetValue, so each read sees
					// current command line, environment and file values.
					var getValue = build.GetValue(method.ReturnType, method.Name.Substring(GETTER.Length));
					return new ReturnMessage(getValue, null, 0, methodCall.LogicalCallContext, methodCall);
				}
				if (method.Name.StartsWith(SETTER)) // Ahh... the prop is set...
				{
					// InArgs holds one element for a property setter; SetValue only stores
					// inArgs[0].
					build.SetValue(method.Name.Substring(SETTER.Length), methodCall.InArgs);
					return new ReturnMessage(null, null, 0, methodCall.LogicalCallContext, methodCall);
				}
				throw new NotSupportedException();
			}
			catch (Exception e)
			{
				Console.WriteLine("Exception: " + e);
				// Exceptions thrown through reflection are unwrapped so the caller sees the inner
				// exception, not TargetInvocationException.
				return e is TargetInvocationException && e.InnerException != null ? new ReturnMessage(e.InnerException, methodCall) : new ReturnMessage(e, methodCall);
			}
		}
	}

	/// <summary> ConfigurationBuilder class for config parsing using command line, environment variables, config file and json files
	/// </summary>
	public class ConfigurationBuilder<T>
	where T : class
	{
		private JObject jsonObject = null;
		private bool useAppConfig = false;
		private bool useEnvVars = false;
		private bool useCommandLineArgs = false;
		private string jsonPath = null;

		public ConfigurationBuilder<T> UseJsonFile(string path)
		{
			jsonPath = path;

			// make sure the directory exist.
			var dir = Path.GetDirectoryName(jsonPath);
			// Path.GetDirectoryName gives only the folder part, so the folder exists before the
			// first save writes the file.
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}

			return this;
		}

		public ConfigurationBuilder<T> UseAppConfig(bool useIt = true)
		{
			useAppConfig = useIt;
			return this;
		}

		public ConfigurationBuilder<T> UseEnvironmentVariables(bool useIt = true)
		{
			useEnvVars = useIt;
			return this;
		}

		public ConfigurationBuilder<T> UseCommandLineArgs(bool useIt = true)
		{
			useCommandLineArgs = useIt;
			return this;
		}

		public T Build()
		{
			return ConfigProxy<T>.Create(this);
		}

		internal object ConvertFromString(Type valueType, string str)
		{
			var converter = TypeDescriptor.GetConverter(valueType);
			// Invariant culture keeps numbers and dates parsing the same on every machine locale.
			return converter.ConvertFromString(null, System.Globalization.CultureInfo.InvariantCulture, str);
		}

		internal string ConvertToString(object obj)
		{
			if (obj == null)
			{
				return null;
			}

			var converter = TypeDescriptor.GetConverter(obj.GetType());
			// The value is formatted with invariant culture so ConvertFromString can read it back
			// on any locale.
			return converter.ConvertToInvariantString(null, obj);
		}

		/// <summary>Finds a value throug all sources
		/// </summary>
		internal object GetValue(Type valueType, string name)
		{
			// A property without OptionAttribute keeps its own name as the key and has a null
			// default.
			var attribute = typeof(T).GetProperty(name)?.GetCustomAttributes(typeof(OptionAttribute), true).FirstOrDefault() as OptionAttribute;
			if (attribute?.Alias != null)
			{
				name = attribute.Alias;
			}

			// Sources are checked in a fixed priority: command line, then environment, then app
			// config, then JSON, then the default. The first hit wins.
			if (useCommandLineArgs)
			{
				var args = Environment.GetCommandLineArgs();
				foreach (var arg in args)
				{
					// Arguments match the form "key=value"; with key "Timeouts.X",
					// "Timeouts.X=500" yields "500". Only the first match counts.
					if (arg.StartsWith(name + "="))
					{
						return ConvertFromString(valueType, arg.Substring(arg.IndexOf("=") + 1));
					}
				}
			}

			if (useEnvVars)
			{
				var envValue = Environment.GetEnvironmentVariable(name);
				if (envValue != null)
				{
					return ConvertFromString(valueType, envValue);
				}
			}

			if (useAppConfig)
			{
				var configValue = System.Configuration.ConfigurationManager.AppSettings[name];
				if (configValue != null)
				{
					return ConvertFromString(valueType, configValue);
				}
			}

			if (jsonPath != null)
			{
				LoadJsonIfNeeded();

				// Get values from JSON
				string lastKey;
				var owner = FindOwner(jsonObject, name, false, out lastKey);
				if (owner != null)
				{
					// The JSON token is turned into text and parsed again, so JSON numbers and
					// strings both convert to the declared property type.
					var jsonvalue = ConvertToString(owner.Value<object>(lastKey));
					if (jsonvalue != null)
					{
						return ConvertFromString(valueType, jsonvalue);
					}
				}
			}

			// Returns null when no source has the value and there is no default.
			return attribute?.DefaultValue;
		}

		/// <summary>
		/// Walks a dotted key: "Folders.LogFolder" returns the "Folders" object with lastKey
		/// "LogFolder". When createOwners is false a missing segment gives null.
		/// </summary>
		private JToken FindOwner(JToken obj, string name, bool createOwners, out string lastKey)
		{
			var key = name;
			var index = name.IndexOf(".");
			if (index >= 0)
			{
				key = name.Substring(0, index);
				name = name.Substring(index + 1);
				var another = obj[key];

				// Missing segment created if needed
				if (another == null && createOwners)
				{
					// Missing intermediate objects are created only on write, so reads never
					// change the loaded JSON.
					another = new JObject();
					obj[key] = another;
				}

				if (another == null)
				{
					lastKey = key;
					return null;
				}

				return FindOwner(another, name, createOwners, out lastKey);
			}

			lastKey = key;
			return obj;
		}

		internal void SetValue(string name, object[] inArgs)
		{
			var attribute = typeof(T).GetProperty(name)?.GetCustomAttributes(typeof(OptionAttribute), true).FirstOrDefault() as OptionAttribute;
			if (attribute?.Alias != null)
			{
				name = attribute.Alias;
			}

			if (jsonPath != null)
			{
				// The file is read again, so values saved by other builders since the last load stay.
				jsonObject = null;
				LoadJsonIfNeeded();

				string lastKey;
				var owner = FindOwner(jsonObject, name, true, out lastKey);
				if (owner != null)
				{
					// Only the JSON file is written; a command line, environment or app config
					// value with the same key still wins on the next read.
					owner[lastKey] = new JValue(inArgs[0]);
				}

				// The whole document is rewritten on every set, including values loaded earlier.
				System.IO.File.WriteAllText(jsonPath, jsonObject.ToString());
			}
		}

		private void LoadJsonIfNeeded()
		{
			// Reads use the file as last loaded; later changes to it by other builders or processes
			// are seen only after this builder's next set.
			if (jsonObject == null)
			{
				if (File.Exists(jsonPath))
				{
					jsonObject = JObject.Parse(File.ReadAllText(jsonPath));
				}

				if (jsonObject == null)
				{
					jsonObject = new JObject();
				}
			}
		}
	}

	/// <summary>Adds extended configuration support for a property
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class OptionAttribute : System.Attribute
	{
		// How to locate the value in other sources (json, commandline, etc...)
		public virtual string Alias { get; set; }

		// default value for this property, if not found in other sources
		public virtual object DefaultValue { get; set; } = null; // set to null to allow NO default.
	}
}
