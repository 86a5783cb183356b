using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util.Logging;

namespace JetBrains.Lifetimes
{
  /// <summary>
  /// What is added to a lifetime runs when it ends, the last added first.
  /// </summary>
  public sealed class Lifetime
  {
    /// <summary>
    /// Never ends.
    /// </summary>
    public static readonly Lifetime Eternal = new Lifetime();

    private readonly Stack<Action> myActions = new Stack<Action>();

    /// <summary>
    /// Ends the lifetime when the action returns or throws.
    /// </summary>
    public static void Using([NotNull] Action<Lifetime> action)
    {
      var lifetime = new Lifetime();
      try
      {
        action(lifetime);
      }
      finally
      {
        lifetime.Terminate();
      }
    }

    public void AddAction([NotNull] Action action)
    {
      myActions.Push(action);
    }

    public void AddDispose([NotNull] IDisposable disposable)
    {
      AddAction(disposable.Dispose);
    }

    /// <summary>
    /// An action that throws is logged, and the ones added before it still run.
    /// </summary>
    private void Terminate()
    {
      while (myActions.Count > 0)
      {
        try
        {
          myActions.Pop()();
        }
        catch (Exception e)
        {
          ourLogger.Error(e);
        }
      }
    }

    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(Lifetime));
  }
}
