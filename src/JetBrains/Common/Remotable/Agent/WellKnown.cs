namespace JetBrains.Common.Remotable.Agent
{
  /// <summary>
  /// Names of variables that the agent hands on through the process environment.
  /// </summary>
  public static class WellKnown
  {
    public const string SingleProcessCommunicationEnvironmentVariableName = "JETBRAINS_REMOTE_AGENT_SINGLE_PROCESS";
    public const string CachePathEnvironmentVariableName = "JETBRAINS_REMOTE_AGENT_CACHE_PATH";
  }
}
