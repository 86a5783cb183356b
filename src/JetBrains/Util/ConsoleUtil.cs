using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace JetBrains.Util
{
  public static class ConsoleUtil
  {
    /// <summary>
    /// Ctrl-C sets the returned handle instead of ending the process, until the lifetime ends.
    /// </summary>
    [NotNull]
    public static WaitHandle AddCancelHandler([NotNull] Lifetime lifetime)
    {
      var cancelled = new ManualResetEvent(false);
      lifetime.AddDispose(cancelled);
      ConsoleCancelEventHandler handler = (sender, e) =>
      {
        e.Cancel = true;
        cancelled.Set();
      };
      Console.CancelKeyPress += handler;
      lifetime.AddAction(() => Console.CancelKeyPress -= handler);
      return cancelled;
    }
  }
}
