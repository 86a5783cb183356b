using System.Threading;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// A controller that started the agent with an event name waits on the event "name.Ready" and sets
  /// "name.Stop" to stop it. A null name signals nothing and asks for no stop.
  /// </summary>
  public static class ExternalStopRequestUtil
  {
    public static void SetExternalReadySignal(string name)
    {
      if (name != null)
        using (var ready = OpenEvent(name + ".Ready"))
          ready.Set();
    }

    public static bool HasExternalStopRequest(string name)
    {
      if (name == null)
        return false;
      using (var stop = OpenEvent(name + ".Stop"))
        return stop.WaitOne(0);
    }

    [NotNull]
    private static EventWaitHandle OpenEvent([NotNull] string name)
    {
      return new EventWaitHandle(false, EventResetMode.ManualReset, name);
    }
  }
}
