namespace JetBrains.Profiler.Agent.Remote.WebServer
{
  public static class RemoteAgentConstants
  {
    /// <summary>
    /// The web server's default port, which AppOptions.DefaultPort takes.
    /// </summary>
    public const int DefaultPort = 9000;
    public const string DefaultUserGroup = @"JetBrains Remote Profile Users";
    public const string RemoteAgent = "JetBrainsProfilerRemoteAgent.rem";
    /// <summary>
    /// Must match the name used when the service is installed or controlled.
    /// </summary>
    public const string ServiceName = @"JBPRA";
    public const string ServiceDisplayName = @"JetBrains Profiler Remote Agent";
  }
}
