/*
 * Tests the web server program both as a child process through Running and in-process by
 * reflection. The program's assembly is reached through OptionSet, which it contains. The tests
 * cover help and error text, options files and their precedence, serving files until Ctrl-C or an
 * exit event, environment variables passed to the web service, failed starts, the Windows service
 * and its installer, and the option parsing rules. The in-process tests redirect Console.Out and
 * set process environment variables, which are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using NDesk.Options;
using Xunit;

namespace JetBrains.Tests
{
  public class WebServerTests
  {
    private static readonly Assembly ourAssembly = typeof(OptionSet).Assembly;
    /// <summary>
    /// Program is not public, so it is looked up by its full name.
    /// </summary>
    private static readonly Type ourProgram = ourAssembly.GetType("JetBrains.Profiler.Agent.Remote.WebServer.Program");

    /// <summary>
    /// Creates a fresh temporary folder holding a.txt with "hello", to serve as the application
    /// path; each call makes a new folder.
    /// </summary>
    private static string Site()
    {
      var dir = Running.TempDir();
      File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
      return dir;
    }

    /// <summary>
    /// The status and body of a GET, trying again while the server does not answer yet.
    /// </summary>
    private static string Get(string url, int tries = 100)
    {
      // Any response returns its status and body, and an error status returns only its code. A
      // connection failure retries every 100 ms until try number "tries"; after that the filter is
      // false, so the exception propagates.
      for (var i = 1;; i++)
      {
        var request = WebRequest.Create(url);
        request.Proxy = null;
        try
        {
          using (var response = (HttpWebResponse) request.GetResponse())
          using (var reader = new StreamReader(response.GetResponseStream()))
            return (int) response.StatusCode + " " + reader.ReadToEnd();
        }
        catch (WebException e) when (e.Response != null)
        {
          // Returns only the code with no body, so a missing file gives "404".
          return (int) ((HttpWebResponse) e.Response).StatusCode + "";
        }
        catch (WebException) when (i < tries)
        {
          Thread.Sleep(100);
        }
      }
    }

    private static void Main(params string[] args)
    {
      // Invoking the static, non-public Main runs the server on the calling thread, with this
      // process's console and environment.
      ourProgram.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] {args});
    }

    [Fact]
    public void HelpPrintsUsageAndStartsNothing()
    {
      // /h prints the greeting and usage and exits with 0 without starting a server.
      var output = Running.Run(Running.WebServer, "/h");
      Assert.Contains("JetBrains Profiler Remote Agent (v5.5.9.636)", output);
      Assert.Contains("Copyright (C) 2004-", output);
      Assert.Contains("[options] [@<options file>]", output);
      Assert.Contains("/p=<value>, /port=<value>        Set port to listen (default 9000)", output);
      Assert.Contains("Note: command line options have priority over options file", output);
      Assert.DoesNotContain("started at", output);
    }

    [Fact]
    public void BadCommandLinePrintsErrorThenHelp()
    {
      // Each bad part prints its error, a blank line and then the usage, and these runs still exit
      // with code 0.
      Assert.Contains("Unrecognized command line part: \"/zz\"\n\nUsage:", Running.Run(Running.WebServer, "/zz"));
      Assert.Contains("Unrecognized command line part: \"stray\"\n\nUsage:", Running.Run(Running.WebServer, "stray"));
      Assert.Contains("Could not convert \"abc\" to Int32 for option \"p=|port=\"\n\nUsage:", Running.Run(Running.WebServer, "/p=abc"));
    }

    [Fact]
    public void CommandLineWinsOverOptionsFile()
    {
      var file = Path.Combine(Running.TempDir(), "options");
      // The file sets the interface, port 1 and the root. The command line's /p replaces port 1,
      // so the port is the free one while the file's root and interface still apply.
      File.WriteAllText(file, "/i=127.0.0.1 /p=1\n/r=/fromfile");
      var port = Running.FreePort();
      using (var running = new Running(Running.WebServer, string.Format("@{0} /p={1} /a={2}", file, port, Site())))
      {
        running.WaitFor("Press Ctrl-C");
        // The root /fromfile is shown with a trailing slash added.
        Assert.Contains(string.Format("address: 127.0.0.1, port: {0}, root: /fromfile/,", port), running.Output);
        // Ctrl-C ends this run; its exit code is not checked here.
        running.CtrlC();
        running.Exit();
      }

      var site = Path.Combine(Site(), "my site");
      Directory.CreateDirectory(site);
      File.WriteAllText(Path.Combine(site, "a.txt"), "spaced");
      port = Running.FreePort();
      // The second form reads a value given as a separate quoted argument (/r "/x") and a quoted
      // app path containing a space, both from the file.
      File.WriteAllText(file, string.Format("/i=127.0.0.1 /p={0} /r \"/x\" /a=\"{1}\"", port, site));
      using (var running = new Running(Running.WebServer, "@" + file))
      {
        running.WaitFor("Press Ctrl-C");
        // The quoted path keeps its space, so /x/a.txt maps to "my site/a.txt".
        Assert.Equal("200 spaced", Get(string.Format("http://127.0.0.1:{0}/x/a.txt", port)));
      }
    }

    [Fact]
    public void ServesFilesUntilCtrlC()
    {
      var port = Running.FreePort();
      using (var running = new Running(Running.WebServer, string.Format("/i=127.0.0.1 /p={0} /r=/x /a={1}", port, Site())))
      {
        running.WaitFor("Press Ctrl-C");
        Assert.Contains(string.Format("Configuration: address: 127.0.0.1, port: {0}, root: /x/, app path: ", port), running.Output);
        // The listening line names AgentService.asmx under the root.
        Assert.Contains(string.Format(" - Listening locally: http://127.0.0.1:{0}/x/AgentService.asmx", port), running.Output);
        Assert.Equal("200 hello", Get(string.Format("http://127.0.0.1:{0}/x/a.txt", port)));
        // A missing file under the root gives 404 with no body.
        Assert.Equal("404", Get(string.Format("http://127.0.0.1:{0}/x/b.txt", port)));
        // CtrlC waits until the program has asked for the cursor position; the server then stops
        // and exits with 0.
        running.CtrlC();
        Assert.Equal(0, running.Exit());
        Assert.Contains("finished at", running.Output);
      }

      port = Running.FreePort();
      using (var running = new Running(Running.WebServer, string.Format("/p={0} /a={1}", port, Site())))
      {
        // This run gets no Ctrl-C; leaving the using block kills the process.
        running.WaitFor("Press Ctrl-C");
        Assert.Contains("address: 0.0.0.0, port: " + port, running.Output);
        Assert.Contains("address: [::], port: " + port, running.Output);
        Assert.Equal("200 hello", Get(string.Format("http://127.0.0.1:{0}/RemoteAgent/a.txt", port)));
        Assert.Equal("200 hello", Get(string.Format("http://[::1]:{0}/RemoteAgent/a.txt", port)));
      }
    }

    [Fact]
    public void ExitEventStopsTheServers()
    {
      var output = new StringWriter();
      var console = Console.Out;
      Console.SetOut(output);
      try
      {
        // Main runs on its own thread because it blocks until the event named by /w is set.
        var main = new Thread(() => Main("/w=ExitEventStopsTheServers", "/i=127.0.0.1", "/p=" + Running.FreePort(), "/a=" + Site()));
        main.Start();
        // Polls for up to 300 × 100 ms = 30 s, so the event is normally set only once Main is
        // waiting on it.
        for (var i = 0; i < 300 && !output.ToString().Contains("Waiting for exit event"); i++)
          Thread.Sleep(100);
        // Opens or creates the named event and sets it; Main must then return within 10 s.
        new EventWaitHandle(false, EventResetMode.AutoReset, "ExitEventStopsTheServers").Set();
        Assert.True(main.Join(10000));
      }
      finally
      {
        // The console is restored even when the join fails, so later tests print to the real
        // console.
        Console.SetOut(console);
      }
      Assert.Contains("Waiting for exit event 'ExitEventStopsTheServers'...", output.ToString());
      Assert.Contains("finished at", output.ToString());
    }

    [Fact]
    public void OptionsReachTheWebService()
    {
      var temp = Running.TempDir();
      // /4- and /6- turn off both address families, so no server starts, yet Main still exports
      // /auth and /t into this process's environment.
      Main("/auth", "/t=" + temp, "/4-", "/6-");
      Assert.Equal("true", Environment.GetEnvironmentVariable("JETBRAINS_PROFILER_AGENT_CHECK_AUTHENTICATION"));
      Assert.Equal(temp, Environment.GetEnvironmentVariable("JETBRAINS_PROFILER_AGENT_TEMP"));
      Main("/auth-", "/4-", "/6-");
      // Trimmed before the comparison, so whitespace around the exported value does not matter.
      Assert.Equal("false", Environment.GetEnvironmentVariable("JETBRAINS_PROFILER_AGENT_CHECK_AUTHENTICATION").Trim());

      var log = Path.Combine(temp, "web.log");
      // The runtime's Temporary ASP.NET Files folder is deleted first, so the run below has to
      // create it again.
      var aspTemp = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "Temporary ASP.NET Files");
      if (Directory.Exists(aspTemp))
        Directory.Delete(aspTemp, true);
      var port = Running.FreePort();
      using (var running = new Running(Running.WebServer, string.Format("/auth /f /l={0} /i=127.0.0.1 /p={1} /a={2}", log, port, Site())))
      {
        running.WaitFor("Press Ctrl-C");
        // With /auth, every request gets 401.
        Assert.Equal("401", Get(string.Format("http://127.0.0.1:{0}/RemoteAgent/a.txt", port)));
      }
      Assert.True(Directory.Exists(aspTemp));
      // The log named by /l records the authentication setting.
      Assert.Contains("auth: on", File.ReadAllText(log));
    }

    [Fact]
    public void ErrorsStopTheStart()
    {
      // With both address families off, the start stops with a message, and the exit code is still
      // 0.
      Assert.Contains("No addresses to listen", Running.Run(Running.WebServer, "/4- /6-"));

      var port = Running.FreePort();
      var busy = new TcpListener(IPAddress.IPv6Loopback, port);
      busy.Start();
      try
      {
        var output = Running.Run(Running.WebServer, string.Format("/i=127.0.0.1,::1 /p={0} /a={1}", port, Site()));
        Assert.Contains("address: 127.0.0.1, port: " + port, output);
        Assert.Contains("Address already in use", output);
        // The busy port is reported as an error, not as a warning, and the program still reaches
        // its finish line.
        Assert.DoesNotContain("Warning", output);
        Assert.Contains("finished at", output);
      }
      finally
      {
        busy.Stop();
      }
    }

    [Fact]
    public void ServiceStartsAndStopsTheServers()
    {
      // RemoteInstaller is created by reflection and must hold exactly one service installer and
      // one process installer.
      var installer = (Installer) Activator.CreateInstance(ourAssembly.GetType("JetBrains.Profiler.Agent.Remote.WebServer.RemoteInstaller"));
      var serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();
      Assert.Equal("JBPRA", serviceInstaller.ServiceName);
      Assert.Equal("JetBrains Profiler Remote Agent", serviceInstaller.DisplayName);
      Assert.Equal(ServiceStartMode.Manual, serviceInstaller.StartType);
      Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);

      var service = Activator.CreateInstance(ourProgram.GetNestedType("WinService", BindingFlags.NonPublic));
      var flags = BindingFlags.Instance | BindingFlags.NonPublic;
      var port = Running.FreePort();
      var url = string.Format("http://127.0.0.1:{0}/RemoteAgent/a.txt", port);
      // OnStart takes the same options as the command line and starts the server, which Get
      // reaches by retrying until it answers.
      service.GetType().GetMethod("OnStart", flags).Invoke(service, new object[] {new[] {"/i=127.0.0.1", "/p=" + port, "/a=" + Site()}});
      Assert.Equal("200 hello", Get(url));
      service.GetType().GetMethod("OnStop", flags).Invoke(service, null);
      // After OnStop the connection fails, and with a single try Get rethrows the WebException
      // instead of retrying.
      Assert.Throws<WebException>(() => Get(url, 1));
    }

    [Fact]
    public void OptionRules()
    {
      string flag = null, optional = null, required = null;
      var number = 0;
      IEnumerable<string> list = null;
      // In these specs no suffix is a flag, ':' an optional value and '=' a required one. A typed
      // action converts the value, and the IEnumerable<string> action gets the value split on
      // commas.
      var options = new OptionSet
      {
        {"s|switch", "", v => flag = v},
        {"o:|opt:", "", v => optional = v},
        {"r=|req=", "", v => required = v},
        {"n=", "", (int v) => number = v},
        {"i=", "", (IEnumerable<string> v) => list = v}
      };

      // The '/', '-' and '--' prefixes all work: a bare flag passes a non-null value, -o with no
      // value passes null, and --req takes the next argument, "a".
      Assert.Empty(options.Parse(new[] {"/s", "-o", "--req", "a"}));
      Assert.NotNull(flag);
      Assert.Null(optional);
      Assert.Equal("a", required);

      // "/switch-" passes null to the flag, and both '=' and ':' separate a name from its value.
      Assert.Empty(options.Parse(new[] {"/switch-", "/opt=b", "-r:c", "/n=9", "/i=127.0.0.1,::1"}));
      Assert.Null(flag);
      Assert.Equal("b", optional);
      Assert.Equal("c", required);
      Assert.Equal(9, number);
      Assert.Equal(new[] {"127.0.0.1", "::1"}, list);

      // "-s+" sets the flag again, and "/o:d" gives the optional value.
      Assert.Empty(options.Parse(new[] {"-s+", "/o:d"}));
      Assert.NotNull(flag);
      Assert.Equal("d", optional);

      // Unknown options, plain words, a flag given "=1" and a required option given '+' are not
      // consumed; they come back in order.
      Assert.Equal(new[] {"/u", "word", "/s=1", "/r+"}, options.Parse(new[] {"/u", "word", "/s=1", "/r+"}));
      // A required option with no following argument throws, and so does a value that does not
      // convert to int.
      Assert.Throws<OptionException>(() => options.Parse(new[] {"/r"}));
      Assert.Throws<OptionException>(() => options.Parse(new[] {"/n=x"}));
    }
  }
}
