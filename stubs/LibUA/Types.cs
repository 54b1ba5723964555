// Stand-in for the LibUA OPC UA client library (not served by NuGet): the service data types the project's
// client interface names. Members are added as callers need them.
namespace LibUA.Core
{
    public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }

    public enum TimestampsToReturn { Source = 0, Server = 1, Both = 2, Neither = 3 }

    public class ApplicationDescription { }

    public class ReadValueId { }

    public class DataValue { }

    public class WriteValue { }

    public class MonitoredItemCreateRequest { }

    public class MonitoredItemCreateResult { }
}

namespace LibUA.Security.Cryptography
{
    public enum SecurityPolicy { Invalid, None, Basic256, Basic128Rsa15, Basic256Sha256, Aes128_Sha256_RsaOaep, Aes256_Sha256_RsaPss }
}
