using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.System.Nm.Services.Internal
{
    /// <summary>
    /// INotificationDispatcherService is an RSC Service providing a method DispatchNotification for dispatching notification.
    /// <remarks>
    /// INotificationDispatcherService is not a fully IAF compliant RSC Service because it is created by a <see cref="INotificationDispatcherManagerService"/>,
    /// but only a single instance is created and shared between all instances of <see cref="INotificationDispatcherManagerService"/>.
    /// </remarks>
    /// </summary>
    [RscService("")]
    public interface INotificationDispatcherService
    {
        /// <summary>
        /// Dispatches the given notification to the notification dispatch handlers (internally resolves the notification to its encoded format and payload and dispatches it to the handlers)
        /// </summary>
        /// <param name="notification"> Notification to forward </param>
        /// <param name="notificationNameIds"> NotificationNames, which are to be handled together with the given notification </param>
        [RscMethod(1)]
        void Dispatch(Notification notification, uint[] notificationNameIds);
    }
}
