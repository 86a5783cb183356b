namespace JetBrains.Common.Remotable
{
  public static class Constants
  {
    public const string ProfilerNamespace = "urn:JetBrains.Common.Remotable";
    public const string ProfilerServiceConfigurationName = "JetBrains.Common.Remotable.AgentService";

    /// <summary>
    /// Both differ from the web server's port 9000.
    /// </summary>
    public const ushort NetTcpDefaultPort = 9100;
    public const ushort WsHttpDefaultPort = 9101;

    /// <summary>
    /// The same root as the web server's "/RemoteAgent/".
    /// </summary>
    public const string DefaultVirtualRoot = "RemoteAgent";

    /// <summary>
    /// Names of the bindings in the program's App.config.
    /// </summary>
    public const string ServiceNetTcpBindingName = "AgentNetTcp";
    public const string ServiceWsHttpBindingName = "AgentWsHttp";
    public const string ServiceNetNamedPipeBindingName = "AgentNetNamedPipe";
  }
}
