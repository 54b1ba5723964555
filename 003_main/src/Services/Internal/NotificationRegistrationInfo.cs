/*
 * Plain struct for one notification name's registration: the name and payload type name, each
 * marked MaxStringSize 512, plus severity and status.
 */
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.System.Nm.Services.Internal
{
    /// <summary>
    /// Registration of a notification name
    /// </summary>
    public struct NotificationRegistrationInfo
    {
        [MaxStringSize(512)]
        public string NotificationName;

        [MaxStringSize(512)]
        public string PayloadTypeName;

        public Severity Severity;

        public NotificationRegistrationStatus Status;
    }
}
