/*
 * Hosts the agent's service as one WCF object that serves every call, possibly concurrently, for
 * the life of the process.
 */
using System.ServiceModel;
using JetBrains.Annotations;
using JetBrains.Common.Remotable.Agent;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Common.RemoteAgent.Impl
{
  /// <summary>
  /// InstanceContextMode.Single with ConcurrencyMode.Multiple means one instance takes calls on
  /// parallel threads, and AddressFilterMode.Any accepts messages whatever their To address.
  /// </summary>
  [ServiceBehavior(Namespace = Common.Remotable.Constants.ProfilerNamespace, 
    ConfigurationName = Common.Remotable.Constants.ProfilerServiceConfigurationName,
    AddressFilterMode = AddressFilterMode.Any, 
    InstanceContextMode = InstanceContextMode.Single,
    ConcurrencyMode = ConcurrencyMode.Multiple)]
  [ErrorHandlingBehavior]
  internal sealed class AgentService : BaseAgentService
  {
    public AgentService()
      : base(Lifetime.Eternal)
    {
      ourLogger.Verbose("Constructed");
    }
    
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(AgentService));
  }
}
