/*
 * Validates a plug-in assembly by handing the parameters to a security policy resolved from the
 * service provider. The policy is looked up by the name given as the second parameter, or under
 * CustomPolicyKey when that name is empty. Any exception during lookup or validation is logged and
 * counts as a rejection.
 */
using Connectivity.Common;
using System;

namespace ConnectionExpert.Server
{
	public class CompositeSecurityPolicy : ExtensionSecurityPolicy
	{
		private const string CustomSecurityPolicyKey = "CustomPolicyKey";
		public override bool IsValid(params object[] parameters)
		{
			if (parameters == null)
			{
				return false;
			}

			// With fewer than two parameters there is no policy name to resolve, so the assembly
			// is rejected.
			if (parameters.Length < 2)
			{
				return false;
			}

			var assemblyContent = parameters[0].ToString();
			var policyName = parameters[1].ToString();
			policyName = string.IsNullOrEmpty(policyName) ? CustomSecurityPolicyKey : policyName;

			var result = false;

			try
			{
				var policy = ServiceProvider.GetService<ExtensionSecurityPolicy>(policyName);
				if (policy != null)
				{
					result = policy.IsValid(parameters);
				}
				else
				{
					policy = ServiceProvider.GetService<ExtensionSecurityPolicy>(CustomSecurityPolicyKey);
				}
			}
			catch (Exception ex)
			{
				var logger = ServiceProvider.GetService<ILoggerFactory>().CreateLogger(nameof(CompositeSecurityPolicy));
				logger.LogError(ex.Message.Combine("\n").Combine(ex.StackTrace));
				result = false;
			}

			return result;
		}
	}
}
