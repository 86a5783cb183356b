/*
 * Tests the remote agent program, run as a child process through Running, and tests the command
 * line parser and Lifetime it uses. The program tests check printed text and exit codes: help
 * exits with 0, and start-up errors exit with 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Xunit;

namespace JetBrains.Tests
{
  public class AgentTests
  {
    [Fact]
    public void HelpPrintsGreetingAndUsage()
    {
      // Help prints and exits with code 0 without opening any endpoint, so no Listening line
      // appears.
      var output = Running.Run(Running.Agent, "/?");
      Assert.Contains("JetBrains Profiler Remote Agent (v5.5.9.636)\nCopyright (C) 2015-", output);
      Assert.Contains("Usage: JetBrains.Common.RemoteAgent.exe [options]", output);
      Assert.Contains("Set virtual root ('RemoteAgent' by default)", output);
      Assert.Contains("(enabled on 9100 port by default)", output);
      Assert.Contains("(disabled on 9101 port by default)", output);
      Assert.DoesNotContain("Listening", output);
    }

    /// <summary>
    /// Mono's net.tcp can't put the endpoint and its mex endpoint on one port, so Open fails there.
    /// </summary>
    [Fact]
    public void NetTcpEndpointsAreAdded()
    {
      var port = Running.FreePort();
      // The address line and the port error both appear in a run that exits with code 1.
      var output = Running.Run(Running.Agent, "/nt=" + port + " /l+", 1);
      Assert.Contains(string.Format("Listening 'net.tcp://localhost:{0}/RemoteAgent' on interface 127.0.0.1", port), output);
      Assert.Contains("Error: Address already in use", output);
    }

    [Fact]
    public void OptionsChangeAddressesOrStopWithAnError()
    {
      var port = Running.FreePort();
      // /n sets the host shown in the address and /i sets the interface, so myhost is printed
      // while the interface is 127.0.0.1.
      Assert.Contains(string.Format("Listening 'net.tcp://myhost:{0}/a/b' on interface 127.0.0.1", port),
        Running.Run(Running.Agent, string.Format("/netTcp={0} /root=a/b /n=myhost /i=127.0.0.1", port), 1));
      // An IPv6 host is put in brackets, and with an IPv6 interface no "on interface" suffix
      // follows, as the newline right after the quote shows.
      Assert.Contains(string.Format("Listening 'net.tcp://[::1]:{0}/RemoteAgent'\n", port),
        Running.Run(Running.Agent, string.Format("/nt={0} /n=::1 /interface=::1", port), 1));

      // Maps each bad command line to the text its run must print; every one of them exits with
      // code 1.
      var errors = new Dictionary<string, string>
      {
        {"/n=bad_host!", "Error: Invalid host name"},
        {"/i=nonsense", "Error: An invalid IP address was specified"},
        {"/zz", "Error: Unknown option"},
        {"stray", "Error: No parameters are required"},
        {"/nt- /wh- /np-", "Error: No endpoints"},
        {"/l=1", "Error: Option '/l' takes only '+' or '-'"}
      };
      foreach (var error in errors)
        Assert.Contains(error.Value, Running.Run(Running.Agent, error.Key, 1));
    }

    [Fact]
    public void LogConfigurationNamesTheLog()
    {
      var dataHome = Running.TempDir();
      var log = Path.Combine(dataHome, "agent.log");
      Directory.CreateDirectory(Path.Combine(dataHome, "JetBrains/RemoteAgent"));
      File.WriteAllText(Path.Combine(dataHome, "JetBrains/RemoteAgent/LogConfiguration.xml"),
        string.Format("<LogConfiguration file=\"{0}\" level=\"VERBOSE\" />", log));
      Running.Run(Running.Agent, "/?", 0, dataHome);
      var text = File.ReadAllText(log);
      Assert.Contains("INFO Program: OsVersion=", text);
      Assert.Contains("INFO Program: RuntimeVersion=", text);
      Assert.Contains("INFO Program: CommandLine=", text);
      Assert.Contains("JetBrains.Common.RemoteAgent.exe /?", text);
    }

    [Fact]
    public void CommandLineForms()
    {
      var seen = new List<string>();
      var rest = CommandLineParseUtil.Parse(new[] {"/a", "/B+", "/b-", "/b", "/c=x", "/C:y", "word"}, o =>
      {
        if (o.MatchIgnoreCase("a"))
          seen.Add("none " + o.NoneValue);
        else if (o.MatchIgnoreCase("b"))
          seen.Add(o.IsBooleanValue + " " + o.BooleanValue);
        else
          seen.Add(o.StringValue);
      });
      // /a gives "none True"; /B+ matches "b" ignoring case; /b- gives False; a bare /b counts as
      // true; /c=x and /C:y yield their values; and "word" matches no option form, so it is
      // returned.
      Assert.Equal(new[] {"none True", "True True", "True False", "True True", "x", "y"}, seen);
      Assert.Equal(new[] {"word"}, rest);

      Action<Action<CommandLineParseUtil.Option>> fails = handler =>
        Assert.Contains("'/o'", Assert.Throws<ApplicationException>(() => CommandLineParseUtil.Parse(new[] {"/o=1"}, handler)).Message);
      fails(o => Assert.True(o.NoneValue));
      fails(o => Assert.True(o.BooleanValue));
      // A sign is not a value, so StringValue on /o+ throws.
      Assert.Throws<ApplicationException>(() => CommandLineParseUtil.Parse(new[] {"/o+"}, o => Assert.NotNull(o.StringValue)));
    }

    [Fact]
    public void LifetimeEndsInReverseOrder()
    {
      var order = new List<string>();
      var component = new Component();
      component.Disposed += (sender, e) => order.Add("disposed");
      // The action's own exception leaves Lifetime.Using after all actions have run, while the
      // exception of the throwing action is logged and swallowed.
      Assert.Throws<InvalidOperationException>(() => Lifetime.Using(lifetime =>
      {
        lifetime.AddDispose(component);
        lifetime.AddAction(() => { throw new Exception("ignored"); });
        lifetime.AddAction(() => order.Add("aborted"));
        throw new InvalidOperationException();
      }));
      // Actions run last added first, and the throwing one runs between these two without stopping
      // the Dispose that was added first.
      Assert.Equal(new[] {"aborted", "disposed"}, order);
    }
  }
}
