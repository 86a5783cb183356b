/*
 * Builds endpoint URIs for the agent's three transports: net.tcp and HTTP from a host, port and
 * path, and named pipes on localhost from a path alone.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Common.Remotable.Agent
{
  public static class RemoteAgentUtil
  {
    [NotNull]
    public static Uri MakeNetTcp([NotNull] string host, int port, [NotNull] string path)
    {
      return Make("net.tcp", host, port, path);
    }

    [NotNull]
    public static Uri MakeWSHttp([NotNull] string host, int port, [NotNull] string path)
    {
      return Make("http", host, port, path);
    }

    [NotNull]
    public static Uri MakeNetNamedPipe([NotNull] string path)
    {
      return new Uri("net.pipe://localhost/" + path);
    }

    /// <summary>
    /// An IPv6 host goes in brackets.
    /// </summary>
    [NotNull]
    private static Uri Make([NotNull] string scheme, [NotNull] string host, int port, [NotNull] string path)
    {
      return new Uri(string.Format(host.Contains(":") ? "{0}://[{1}]:{2}/{3}" : "{0}://{1}:{2}/{3}", scheme, host, port, path));
    }
  }
}
