/*
 * Declares the agent's WCF contract in the shared namespace, and a base implementation that
 * answers the cache path query from the process environment.
 */
using System;
using System.ServiceModel;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace JetBrains.Common.Remotable.Agent
{
  [ServiceContract(Namespace = Constants.ProfilerNamespace)]
  public interface IAgentService
  {
    /// <summary>
    /// The cache directory the agent was given, or null.
    /// </summary>
    [OperationContract]
    string GetCachePath();
  }

  public class BaseAgentService : IAgentService
  {
    protected BaseAgentService([NotNull] Lifetime lifetime)
    {
    }

    public string GetCachePath()
    {
      // Null when the variable is not set in this process's environment.
      return Environment.GetEnvironmentVariable(WellKnown.CachePathEnvironmentVariableName);
    }
  }
}
