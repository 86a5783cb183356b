/*
 * A WCF service behavior, put on the service class as an attribute, that registers itself as the
 * error handler of each channel dispatcher the host holds when dispatch behaviors are applied.
 * Each exception that reaches a dispatcher is then written to this type's logger, and the fault
 * sent back is left as WCF built it, because ProvideFault changes nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using JetBrains.Util.Logging;

namespace JetBrains.Common.Remotable.Agent
{
  /// <summary>
  /// Gives each channel dispatcher of the service an error handler that logs the exception.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ErrorHandlingBehaviorAttribute : Attribute, IServiceBehavior, IErrorHandler
  {
    public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
    {
    }

    public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
      Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
    {
    }

    public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
    {
      // One instance serves every dispatcher, and it keeps no state of its own beyond the static
      // logger.
      foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
        dispatcher.ErrorHandlers.Add(this);
    }

    public bool HandleError(Exception error)
    {
      ourLogger.Error(error);
      // Returning false tells WCF the error was not handled, so its default handling still follows
      // the log entry.
      return false;
    }

    public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
    {
    }

    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(ErrorHandlingBehaviorAttribute));
  }
}
