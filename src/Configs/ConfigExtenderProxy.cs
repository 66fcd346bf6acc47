/*
 * Wraps an existing configuration object in a transparent proxy of interface T. Each member call
 * is forwarded to that object by reflection, and string results can have their %NAME% environment
 * tokens expanded before they reach the caller. ConfigStore.Build places this proxy around the
 * ConfigurationBuilder proxy.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Lleap.Common.Configs
{
	/// <summary> Contains the operations called by the proxy instance
	/// </summary>
	public class ConfigExtenderProxy<T>
		: RealProxy
		where T : class
	{
		private readonly bool expandEnvVars = true;

		private readonly object target = null;

		private ConfigExtenderProxy(object aTarget, bool aExpandEnvVars)
		: base(typeof(T))
		{
			target = aTarget;
			expandEnvVars = aExpandEnvVars;
		}

		public static T Create(object aTarget, bool expandEnvVars)
		{
			var instance = new ConfigExtenderProxy<T>(aTarget, expandEnvVars);
			return (T)instance.GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage msg)
		{
			var methodCall = msg as IMethodCallMessage;
			try
			{
				var result = methodCall.MethodBase.Invoke(target, methodCall.InArgs);
				// Only string results are expanded, so an int value such as a timeout passes
				// through unchanged.
				if (expandEnvVars && result is string)
				{
					result = Environment.ExpandEnvironmentVariables(result as string);
				}

				return new ReturnMessage(result, null, 0, methodCall.LogicalCallContext, methodCall);
			}
			catch (Exception e)
			{
				Console.WriteLine("Exception: " + e);
				// Reflection wraps a thrown exception in TargetInvocationException, so the inner
				// exception is returned to show the caller the original error.
				return e is System.Reflection.TargetInvocationException && e.InnerException != null ? new ReturnMessage(e.InnerException, methodCall) : new ReturnMessage(e, methodCall);
			}
		}
	}
}
