using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.System.Nm.Services.Internal
{
    /// <summary>
    /// <para>
    /// Create/Delete DispatchNotification service instances
    /// </para>
    /// <remarks>
    /// <para>
    /// Component with assigned RemoteTransportAgent
    /// </para>
    /// </remarks>
    /// </summary>
    [RscService("Evlarel")]
    public interface INotificationDispatcherManagerService
    {
        /// <summary>
        /// Registers a new Dispatcher
        /// </summary>
        /// <param name="dispatcherName"> unique name of the dispatcher. Typically this is the handlerName in C++ </param>
        /// <returns> dispatcherId </returns>
        [RscMethod(1)]
        ushort RegisterDispatcher([MaxStringSize(512)] string dispatcherName);

        /// <summary>
        /// Remove a dispatcher
        /// </summary>
        /// <param name="dispatcherId"> Id of the dispatcher </param>
        [RscMethod(2)]
        void UnregisterDispatcher(ushort dispatcherId);

        /// <summary>
        /// Register a dispatcher to dispatch a specific notification
        /// </summary>
        /// <param name="notificationNameId"></param>
        /// <param name="dispatcherId"></param>
        [RscMethod(3)]
        void RegisterNotificationDispatch(uint notificationNameId, ushort dispatcherId);

        /// <summary>
        /// Unregister a dispatcher for a specific notification
        /// </summary>
        /// <param name="notificationNameId"></param>
        /// <param name="dispatcherId"></param>
        [RscMethod(4)]
        void UnregisterNotificationDispatch(uint notificationNameId, ushort dispatcherId);

        /// <summary>
        /// Check if a given dispatcher is registered for a given notification
        /// </summary>
        /// <param name="notificationNameId"></param>
        /// <param name="dispatcherId"></param>
        [RscMethod(5)]
        bool ContainsNotificationDispatch(uint notificationNameId, ushort dispatcherId);
    }
}
