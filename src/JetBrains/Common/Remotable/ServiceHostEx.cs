using System.ServiceModel;
using System.ServiceModel.Description;
using JetBrains.Annotations;

namespace JetBrains.Common.Remotable
{
  public static class ServiceHostEx
  {
    /// <summary>
    /// The host's behavior of type T, added when it has none.
    /// </summary>
    [NotNull]
    public static T GetOrCreate<T>([NotNull] this ServiceHost host) where T : class, IServiceBehavior, new()
    {
      var behavior = host.Description.Behaviors.Find<T>();
      if (behavior == null)
        host.Description.Behaviors.Add(behavior = new T());
      return behavior;
    }
  }
}
