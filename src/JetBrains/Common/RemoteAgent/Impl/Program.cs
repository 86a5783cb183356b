/*
 * Runs a console host that exposes AgentService over WCF endpoints chosen by command-line
 * switches. Main sets up logging and records environment facts, parses switches into an Options
 * object, then builds a ServiceHost, lets AddServicePoints add net.pipe, net.tcp and WS-HTTP
 * endpoints with matching metadata exchange endpoints, and opens it. The host is registered on a
 * lifetime, so it is aborted and disposed once the wait loop ends on Ctrl-C or an external stop
 * request. GetListenHost picks the bound interface, while GetAddressHost picks the host name put
 * into advertised addresses. An exception inside the try block ends the process with exit code 1.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Common.Remotable;
using JetBrains.Common.Remotable.Agent;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Uri = System.Uri;

namespace JetBrains.Common.RemoteAgent.Impl
{
  internal static class Program
  {
    #region Implementation
    private static int Main([NotNull] string[] args)
    {
      // Logging setup and the environment summary run outside the try block below, so a failure
      // here goes to CatchIgnore instead of the error exit path.
      ourLogger.CatchIgnore(() =>
      {
        var directory = FileSystemPath.Parse(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        // The log configuration is loaded only when the local application data folder resolves to
        // a non-empty path.
        if (!directory.IsNullOrEmpty())
          LogManager.Instance.Initialize(directory/@"JetBrains\RemoteAgent\LogConfiguration.xml");

        var assembly = typeof(Program).Assembly;
        ourLogger.Info("WaveMarketingName={0}", assembly.GetAssemblyCustomBuildProperty_WaveMarketingName());
        ourLogger.Info("SemanticVersion={0}", assembly.GetAssemblyCustomBuildProperty_SemanticVersion());
        ourLogger.Info("OsVersion={0}", Environment.OSVersion);
        ourLogger.Info("RuntimeVersion={0}", Environment.Version);
        ourLogger.Info("FrameworkVersion={0}", FrameworkUtil.DetectVersion());
        ourLogger.Info("UserName={0}", Environment.UserDomainName.IsNullOrEmpty()
          ? Environment.UserName
          : Environment.UserDomainName + "\\" + Environment.UserName);
        ourLogger.Info("CommandLine={0}", Environment.CommandLine);
        ourLogger.Info("ProcessorCount={0}", Environment.ProcessorCount);
      });
      try
      {
        Console.WriteLine(CommandLineMapper.CLI.GreetingOf("Profiler Remote Agent", 2015));

        // Actions registered on lifetime inside this lambda (cancel handler, host dispose, host
        // abort) run when the lambda exits, whether normally or by exception.
        Lifetime.Using(lifetime =>
        {
          // The handle is signaled on Ctrl-C and is polled by the wait loop at the end.
          WaitHandle cancelHandler = ConsoleUtil.AddCancelHandler(lifetime);

          var options = new Options();
          // Each switch goes to the callback; the returned array holds the remaining arguments,
          // and a non-empty one is rejected because the agent takes no positional parameters.
          if (CommandLineParseUtil.Parse(args, (o) =>
          {
            #region Parse options

            // Every branch returns once it matches, so a switch that matches none falls through to
            // the Unknown option exception.
            if (o.MatchIgnoreCase("?", "h", "help"))
            {
              options.ShowHelp = o.NoneValue;
              return;
            }

            if (o.MatchIgnoreCase("r", "root"))
            {
              options.VirtualRoot = RelativePath.Parse(o.StringValue);
              return;
            }

            // A boolean form such as /wh+ or /wh- only toggles the endpoint, while /wh=8080
            // enables it and sets the port; ushort.Parse throws on non-numeric text or on values
            // above 65535, such as /wh=70000.
            if (o.MatchIgnoreCase("wh", "wsHttp"))
            {
              if (o.IsBooleanValue)
                options.UseWsHttp = o.BooleanValue;
              else
              {
                options.UseWsHttp = true;
                options.WsHttpPort = ushort.Parse(o.StringValue);
              }
              return;
            }

            // Same scheme as wsHttp, so /nt- is the way to turn off the net.tcp endpoint that is
            // on by default.
            if (o.MatchIgnoreCase("nt", "netTcp"))
            {
              if (o.IsBooleanValue)
                options.UseNetTcp = o.BooleanValue;
              else
              {
                options.UseNetTcp = true;
                options.NetTcpPort = ushort.Parse(o.StringValue);
              }
              return;
            }

            if (o.MatchIgnoreCase("np", "netPipe"))
            {
              options.UseNetNamedPipe = o.BooleanValue;
              return;
            }

            if (o.MatchIgnoreCase("l", "local"))
            {
              options.UseLocal = o.BooleanValue;
              return;
            }

            if (o.MatchIgnoreCase("n", "name"))
            {
              // CheckHostName yields Unknown for text that is neither a valid DNS name nor an IP
              // literal; the accepted value goes into advertised endpoint addresses.
              if (Uri.CheckHostName(o.StringValue) == UriHostNameType.Unknown)
                throw new ApplicationException("Invalid host name");
              options.Host = o.StringValue;
              return;
            }

            if (o.MatchIgnoreCase("i", "interface"))
            {
              // IPAddress.Parse throws on text that is not an IP address, and the switch only
              // accepts an address family the OS supports; the address then becomes the listen
              // interface in GetListenHost.
              var address = IPAddress.Parse(o.StringValue);
              switch (address.AddressFamily)
              {
                case AddressFamily.InterNetwork:
                  if (!Socket.SupportsIPv4)
                    throw new Exception("IPv4 is not supported by the OS");
                  break;
                case AddressFamily.InterNetworkV6:
                  if (!Socket.OSSupportsIPv6)
                    throw new Exception("IPv6 is not supported by the OS");
                  break;
                default:
                  throw new ApplicationException("Only IPv4/IPv6 addresses are supported");
              }
              options.Address = address;
              return;
            }

            if (o.MatchIgnoreCase("c", "cache"))
            {
              options.Cache = FileSystemPath.Parse(o.StringValue);
              return;
            }

            if (o.MatchIgnoreCase("e", "event"))
            {
              options.EventName = o.StringValue;
              return;
            }

            // ReSharper disable once NotResolvedInText
            throw new ApplicationException("Unknown option");

            #endregion
          }).Length > 0)
          {
            // ReSharper disable once NotResolvedInText
            throw new ApplicationException("No parameters are required");
          }

          // Help returns from the lambda before any host is built, so the process still exits with
          // 0.
          if (options.ShowHelp)
          {
            Console.WriteLine(
              "Usage: {0} [options]\n" +
              "Available options:\n" +
              @"/?,/h,/help                           - Show help
/r=<vpath>,/root=<vpath>              - Set virtual root ('{1}' by default)
/nt[+/-/=<port>],/netTcp[+/-/=<port>] - Enable/disable listening net.tcp connections (enabled on {2} port by default)
/wh[+/-/=<port>],/wsHttp[+/-/=<port>] - Enable/disable listening web services HTTP connections (disabled on {3} port by default)
/np[+/-],/netPipe[+/-]                - Enable/disable listening net.pipe connections (disabled by default)
/l[+/-],/local[+/-]                   - Enable/disable using localhost for all entry points (disabled by default)
/n=<host>,/name=<host>                - Set host name for endpoints
/i=<ip>,/interface=<ip>               - Specify whether IPv4 or IPv6 should be used for listening endpoints
/c=<path>,/cache=<path>               - Set path to the cache directory
/e=<name>,/event=<name>               - Use control event",
              typeof(Program).Assembly.GetPath().Name, Constants.DefaultVirtualRoot, Constants.NetTcpDefaultPort, Constants.WsHttpDefaultPort);
            return;
          }

          // Passing null removes the variable from this process's environment.
          Environment.SetEnvironmentVariable(WellKnown.SingleProcessCommunicationEnvironmentVariableName, null);

          if (!options.Cache.IsNullOrEmpty())
            Environment.SetEnvironmentVariable(WellKnown.CachePathEnvironmentVariableName, options.Cache.FullPath);

          // Because of the service's single-instance mode, WCF creates one AgentService for this
          // host.
          var host = new ServiceHost(typeof(AgentService));
          // ReSharper disable once AccessToDisposedClosure
          lifetime.AddDispose(host);

          AddServicePoints(host, options);

          host.Open();
          // After a successful Open, ending the lifetime aborts the host instead of closing it
          // gracefully, dropping calls still in progress.
          lifetime.AddAction(() => host.Abort());

          // notify
          ExternalStopRequestUtil.SetExternalReadySignal(options.EventName);

          // interactive wait
          Console.WriteLine("Press Ctrl-C to terminate...");
          // WaitOne(100) returns true on Ctrl-C; otherwise the external stop request is checked,
          // so shutdown is noticed within about 100 ms.
          while (!cancelHandler.WaitOne(100) &&
            !ExternalStopRequestUtil.HasExternalStopRequest(options.EventName))
            ;
        });
        return 0;
      }
      catch (Exception e)
      {
        // Only the message goes to stderr; the full exception goes to the log.
        Console.Error.WriteLine("Error: {0}", e.Message);
        ourLogger.Error(e);
        return 1;
      }
    }

    /// <summary>
    /// Adds one service endpoint and one metadata exchange endpoint for each enabled transport,
    /// sharing the host's metadata and debug behaviors, and throws if all transports are off.
    /// </summary>
    private static void AddServicePoints([NotNull] ServiceHost host, [NotNull] Options options)
    {
      if (options == null)
        throw new ArgumentNullException("options");
      if (host == null)
        throw new ArgumentNullException("host");

      // With this behavior, generated metadata uses the host name the client requested rather than
      // the configured one.
      host.GetOrCreate<UseRequestHeadersForMetadataAddressBehavior>();
      var metadataBehavior = host.GetOrCreate<ServiceMetadataBehavior>();
      var debugBehavior = host.GetOrCreate<ServiceDebugBehavior>();

      if (options.UseNetNamedPipe)
      {
        // The pipe address is built from the virtual root, and the mex endpoint sits one segment
        // below it at "mex".
        var netPipeAddress = RemoteAgentUtil.MakeNetNamedPipe(options.VirtualRoot.FullPath);
        host.AddServiceEndpoint(typeof(IAgentService), new NetNamedPipeBinding(Constants.ServiceNetNamedPipeBindingName), netPipeAddress);
        host.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexNamedPipeBinding(), netPipeAddress.Combine("mex"));
        Console.WriteLine("Listening '{0}'", netPipeAddress);
      }

      if (options.UseNetTcp)
      {
        var listenHost = GetListenHost(options);

        var baseNetTcpAddress = RemoteAgentUtil.MakeNetTcp(listenHost.ToString(), options.NetTcpPort, options.VirtualRoot.FullPath);
        var netTcpAddress = RemoteAgentUtil.MakeNetTcp(GetAddressHost(options), options.NetTcpPort, options.VirtualRoot.FullPath);
        host.AddServiceEndpoint(typeof(IAgentService), new NetTcpBinding(Constants.ServiceNetTcpBindingName), netTcpAddress, baseNetTcpAddress);
        host.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexTcpBinding(), netTcpAddress.Combine("mex"), baseNetTcpAddress.Combine("mex"));

        // The two URIs match only when the advertised host and the listen IP produce the same URI,
        // for example when /n names the same literal address as /i.
        if (netTcpAddress == baseNetTcpAddress)
          Console.WriteLine("Listening '{0}'", netTcpAddress.ToShortString());
        else
          Console.WriteLine("Listening '{0}' on interface {1}", netTcpAddress.ToShortString(), listenHost);
      }

      if (options.UseWsHttp)
      {
        var listenHost = GetListenHost(options);

        var baseWsHttpAddress = RemoteAgentUtil.MakeWSHttp(listenHost.ToString(), options.WsHttpPort, options.VirtualRoot.FullPath);
        var wsHttpAddress = RemoteAgentUtil.MakeWSHttp(GetAddressHost(options), options.WsHttpPort, options.VirtualRoot.FullPath);
        // The WSDL HTTP GET and the help page are served at the listen base address, not the
        // advertised one.
        metadataBehavior.HttpGetUrl = baseWsHttpAddress;
        debugBehavior.HttpHelpPageUrl = baseWsHttpAddress;
        host.AddServiceEndpoint(typeof(IAgentService), new WSHttpBinding(Constants.ServiceWsHttpBindingName), wsHttpAddress, baseWsHttpAddress);
        host.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexHttpBinding(), wsHttpAddress.Combine("mex"), baseWsHttpAddress.Combine("mex"));

        if (wsHttpAddress == baseWsHttpAddress)
          Console.WriteLine("Listening '{0}'", wsHttpAddress.ToShortString());
        else
          Console.WriteLine("Listening '{0}' on interface {1}", wsHttpAddress.ToShortString(), listenHost);
      }

      // Without a WS-HTTP endpoint nothing sets these URLs, so HTTP metadata and the help page are
      // switched off.
      if (metadataBehavior.HttpGetUrl == null)
        metadataBehavior.HttpGetEnabled = false;

      if (debugBehavior.HttpHelpPageUrl == null)
        debugBehavior.HttpHelpPageEnabled = false;

      // Checked after endpoint setup, so /nt- on its own, with no other transport, fails here.
      if (!options.UseNetNamedPipe && !options.UseNetTcp && !options.UseWsHttp)
        throw new ApplicationException("No endpoints");
    }

    [NotNull]
    private static Uri Combine([NotNull] this Uri uri, [NotNull] string path)
    {
      if (uri == null)
        throw new ArgumentNullException("uri");
      if (path.IsNullOrEmpty())
        throw new ArgumentNullException("path");

      var uriBuilder = new UriBuilder(uri);
      if (!uriBuilder.Path.EndsWith("/"))
        uriBuilder.Path += "/";
      uriBuilder.Path += path;
      return uriBuilder.Uri;
    }

    /// <summary>
    /// Rewrites the IPv6 literal in the URI text using IPAddress's own formatting of it; for other
    /// host types, or when the literal isn't found, Uri.ToString is returned unchanged.
    /// </summary>
    [NotNull]
    private static string ToShortString([NotNull] this Uri uri)
    {
      if (uri == null)
        throw new ArgumentNullException("uri");

      var result = uri.ToString();

      if (uri.HostNameType == UriHostNameType.IPv6)
      {
        var ipv6Literal = uri.Host.TrimStart('[').TrimEnd(']');
        var index = result.IndexOf(ipv6Literal, StringComparison.InvariantCulture);
        if (index >= 0)
          return result.Substring(0, index) + IPAddress.Parse(ipv6Literal) + result.Substring(index + ipv6Literal.Length);
      }
      return result;
    }

    [NotNull]
    private static IPAddress GetListenHost([NotNull] Options options)
    {
      if (options == null)
        throw new ArgumentNullException("options");
      if (options.Address != null)
        return options.Address;
      if (options.UseLocal)
      {
        if (Socket.SupportsIPv4)
          return IPAddress.Loopback;
        if (Socket.OSSupportsIPv6)
          return IPAddress.IPv6Loopback;
        throw new ApplicationException("Neither IPv4 nor IPv6 is supported");
      }
      if (Socket.SupportsIPv4)
        return IPAddress.Any;
      if (Socket.OSSupportsIPv6)
        return IPAddress.IPv6Any;
      throw new ApplicationException("Neither IPv4 nor IPv6 is supported");
    }

    [NotNull]
    private static string GetAddressHost([NotNull] Options options)
    {
      if (options == null)
        throw new ArgumentNullException("options");
      if (options.Host != null)
        return options.Host;
      if (options.UseLocal)
        return "localhost";
      return Dns.GetHostName();
    }

    /// <summary>
    /// Holds parsed switches; the field defaults are the values used when a switch is absent.
    /// </summary>
    private sealed class Options
    {
      /// <summary>
      /// Stays null unless /i is given, which makes GetListenHost fall back to loopback or the
      /// any-address.
      /// </summary>
      public IPAddress Address;

      public FileSystemPath Cache;

      public string EventName;

      public string Host;

      public ushort NetTcpPort = Common.Remotable.Constants.NetTcpDefaultPort;

      public bool ShowHelp;

      public bool UseLocal;

      public bool UseNetNamedPipe;

      /// <summary>
      /// Net.tcp is the only transport enabled by default; named pipe and WS-HTTP must be turned
      /// on.
      /// </summary>
      public bool UseNetTcp = true;

      public bool UseWsHttp;

      /// <summary>
      /// Supplies the path part of every endpoint address; /r replaces it.
      /// </summary>
      public RelativePath VirtualRoot = (RelativePath) Common.Remotable.Constants.DefaultVirtualRoot;

      public ushort WsHttpPort = Common.Remotable.Constants.WsHttpDefaultPort;
    }
    #endregion

    #region Data
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(Program));
    #endregion
  }
}
