using System;

namespace Evlarel.System.Nm.Services.Internal
{
    /// <summary>
    /// A notification with its encoded payload
    /// </summary>
    public struct Notification
    {
        public uint NotificationNameId;

        public Severity Severity;

        public DateTime TimeStamp;

        public ushort PayloadTypeId;

        public byte[] Payload;
    }
}
