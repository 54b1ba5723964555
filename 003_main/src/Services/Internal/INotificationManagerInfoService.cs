using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.System.Nm.Services.Internal
{
    /// <summary>
    /// Provides (read-only) general information about registered Notifications,
    /// NotificationType Strings and PayloadType Strings.
    /// whereas notification...(Name|Id)? operates on a (known) notification, the ...(Name|Id)? of notificationType and payloadType
    /// operates on its non-static part only, meaning unknown notificationTypes or payloadTypes may not be returned here.
    /// </summary>
    [RscService("Evlarel")]
    public interface INotificationManagerInfoService
    {
        /// <summary>
        /// Returns the name of the given notification name id
        /// </summary>
        /// <param name="notificationNameId"> Id of the notification </param>
        /// <returns> Name of the notification </returns>
        [RscMethod(1)]
        [return: MaxStringSize(512)]
        string GetNotificationName(uint notificationNameId);

        /// <summary>
        /// Returns the id of the given notification name
        /// </summary>
        /// <param name="notificationName"> Name of the notification </param>
        /// <returns> Id of the notification </returns>
        [RscMethod(2)]
        uint GetNotificationNameId([MaxStringSize(512)] string notificationName);

        /// <summary>
        /// Returns the notification name ids in the given registration status. (=possible REGISTERING, REGISTERED,...)
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        [RscMethod(3)]
        uint[] GetNotificationNameIdsByStatus(NotificationRegistrationStatus status);

        /// <summary>
        /// Returns all known notification name ids
        /// </summary>
        [RscMethod(4)]
        uint[] GetAllKnownNotificationNameIds();

        /// <summary>
        /// Returns the NotificationRegistrationInfo for the notification
        /// </summary>
        /// <param name="notificationNameId"></param>
        /// <returns>NotificationRegistrationInfo of the given notification</returns>
        [RscMethod(5)]
        NotificationRegistrationInfo GetNotificationRegistration(uint notificationNameId);

        /// <summary>
        /// Returns the id of the given payload type name
        /// </summary>
        /// <param name="payloadTypeName"> Name of the payload type </param>
        /// <returns> Id of the payload type </returns>
        [RscMethod(6)]
        ushort GetPayloadTypeId([MaxStringSize(512)] string payloadTypeName);

        /// <summary>
        /// Returns the name of the given payload type id
        /// </summary>
        /// <param name="payloadTypeId"> Id of the payload type </param>
        /// <returns> Name of the payload type </returns>
        [RscMethod(7)]
        [return: MaxStringSize(512)]
        string GetPayloadTypeName(ushort payloadTypeId);

        /// <summary>
        /// Returns the submitted notifications
        /// </summary>
        /// <returns>Count of submitted notifications</returns>
        [RscMethod(8)]
        ulong GetNumberOfSubmittedNotifications();
    }
}
