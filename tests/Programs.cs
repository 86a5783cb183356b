using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JetBrains.Tests
{
  /// <summary>
  /// A built program run under mono in a terminal, as a user runs it, so that Ctrl-C reaches it.
  /// </summary>
  internal sealed class Running : IDisposable
  {
    public const string WebServer = "JetBrains.Profiler.Agent.Remote.WebServer.exe";
    public const string Agent = "JetBrains.Common.RemoteAgent.exe";

    private readonly Process myProcess;
    private readonly StringBuilder myOutput = new StringBuilder();

    public Running(string program, string args, string dataHome = null)
    {
      var command = string.Format("mono {0} {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), args);
      var info = new ProcessStartInfo("script", "-qefc '" + command + "' /dev/null")
      {
        UseShellExecute = false,
        RedirectStandardInput = true,
        RedirectStandardOutput = true
      };
      if (dataHome != null)
        info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
      myProcess = new Process {StartInfo = info};
      myProcess.OutputDataReceived += (sender, e) =>
      {
        lock (myOutput)
          myOutput.AppendLine(e.Data);
      };
      myProcess.Start();
      myProcess.BeginOutputReadLine();
    }

    public string Output
    {
      get
      {
        lock (myOutput)
          return myOutput.ToString();
      }
    }

    public void WaitFor(string text)
    {
      for (var i = 0; i < 300 && !Output.Contains(text); i++)
        Thread.Sleep(100);
      Assert.Contains(text, Output);
    }

    /// <summary>
    /// Presses Ctrl-C a second after the prompt, as a user does: the program takes it only once it
    /// waits.
    /// </summary>
    public void CtrlC()
    {
      Thread.Sleep(1000);
      myProcess.StandardInput.Write('\x03');
      myProcess.StandardInput.Flush();
    }

    public int Exit()
    {
      Assert.True(myProcess.WaitForExit(30000));
      myProcess.WaitForExit();
      return myProcess.ExitCode;
    }

    /// <summary>
    /// Runs the program to its end and returns what it printed.
    /// </summary>
    public static string Run(string program, string args, int exitCode = 0, string dataHome = null)
    {
      using (var running = new Running(program, args, dataHome))
      {
        Assert.Equal(exitCode, running.Exit());
        return running.Output;
      }
    }

    public void Dispose()
    {
      if (!myProcess.HasExited)
        myProcess.Kill();
      myProcess.Dispose();
    }

    public static int FreePort()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint) listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    public static string TempDir()
    {
      var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }
  }
}
