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
  /// The shell execs mono, so that the exit code is the program's and not that of a shell hit by Ctrl-C too.
  /// </summary>
  internal sealed class Running : IDisposable
  {
    public const string WebServer = "JetBrains.Profiler.Agent.Remote.WebServer.exe";
    public const string Agent = "JetBrains.Common.RemoteAgent.exe";

    private const string CursorQuestion = "\x1b[6n";
    private readonly Process myProcess;
    private readonly Thread myReader;
    private bool myAnswered;
    private readonly StringBuilder myOutput = new StringBuilder();

    public Running(string program, string args, string dataHome = null)
    {
      var command = string.Format("exec mono {0} {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), args);
      var info = new ProcessStartInfo("script", "-qefc '" + command + "' /dev/null")
      {
        UseShellExecute = false,
        RedirectStandardInput = true,
        RedirectStandardOutput = true
      };
      if (dataHome != null)
        info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
      myProcess = Process.Start(info);
      myReader = new Thread(Read) {IsBackground = true};
      myReader.Start();
    }

    /// <summary>
    /// Collects the output without its carriage returns, and answers the program's question for the
    /// cursor position as a terminal does: Mono's console asks it when Ctrl-C is first handled.
    /// </summary>
    private void Read()
    {
      var buffer = new char[4096];
      int count;
      while ((count = myProcess.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
      {
        lock (myOutput)
          myOutput.Append(new string(buffer, 0, count).Replace("\r", ""));
        if (!myAnswered && Output.Contains(CursorQuestion))
        {
          myAnswered = true;
          myProcess.StandardInput.Write("\x1b[1;1R");
          myProcess.StandardInput.Flush();
        }
      }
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
    /// Presses Ctrl-C once the program waits for it.
    /// </summary>
    public void CtrlC()
    {
      WaitFor(CursorQuestion);
      Thread.Sleep(300);
      myProcess.StandardInput.Write('\x03');
      myProcess.StandardInput.Flush();
    }

    public int Exit()
    {
      Assert.True(myProcess.WaitForExit(30000));
      myReader.Join();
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
