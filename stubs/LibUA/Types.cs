// Stand-in for the LibUA OPC UA client library (not served by NuGet): the service data types the project's
// client interface names. Members are added as callers need them.
namespace LibUA.Core
{
    public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }

    public enum SecurityPolicy { Invalid, None, Basic256, Basic128Rsa15, Basic256Sha256, Aes128_Sha256_RsaOaep, Aes256_Sha256_RsaPss }

    public enum TimestampsToReturn { Source = 0, Server = 1, Both = 2, Neither = 3 }

    public enum ApplicationType { Server = 0, Client = 1, ClientAndServer = 2, DiscoveryServer = 3 }

    /// <summary>OPC UA attribute ids (Part 6).</summary>
    public enum NodeAttribute : uint
    {
        NodeId = 1, NodeClass = 2, BrowseName = 3, DisplayName = 4, Description = 5, WriteMask = 6, UserWriteMask = 7,
        IsAbstract = 8, Symmetric = 9, InverseName = 10, ContainsNoLoops = 11, EventNotifier = 12, Value = 13,
        DataType = 14, ValueRank = 15, ArrayDimensions = 16, AccessLevel = 17, UserAccessLevel = 18,
        MinimumSamplingInterval = 19, Historizing = 20, Executable = 21, UserExecutable = 22,
    }

    public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2, Method = 4, ObjectType = 8, VariableType = 16, ReferenceType = 32, DataType = 64, View = 128 }

    public enum NodeIdNetType { Numeric, String, Guid, ByteString }

    public enum MonitoringMode { Disabled = 0, Sampling = 1, Reporting = 2 }

    public enum BrowseDirection { Forward = 0, Inverse = 1, Both = 2 }

    [Flags]
    public enum BrowseResultMask : uint
    {
        None = 0, ReferenceTypeId = 1, IsForward = 2, NodeClass = 4, BrowseName = 8, DisplayName = 16, TypeDefinition = 32, All = 63,
    }

    /// <summary>Node identifier: namespace index plus a numeric or string identifier ("ns=2;s=Name", "i=85").</summary>
    public sealed class NodeId : IEquatable<NodeId>
    {
        public NodeId(ushort namespaceIndex, uint numericIdentifier)
        {
            NamespaceIndex = namespaceIndex;
            NumericIdentifier = numericIdentifier;
            IdType = NodeIdNetType.Numeric;
        }

        public NodeId(ushort namespaceIndex, string stringIdentifier)
        {
            NamespaceIndex = namespaceIndex;
            StringIdentifier = stringIdentifier ?? throw new ArgumentNullException(nameof(stringIdentifier));
            IdType = NodeIdNetType.String;
        }

        public static NodeId Zero { get; } = new(0, 0u);

        public ushort NamespaceIndex { get; }
        public NodeIdNetType IdType { get; }
        public uint NumericIdentifier { get; }
        public string? StringIdentifier { get; }

        /// <summary>Parses "ns=&lt;n&gt;;i=&lt;id&gt;", "ns=&lt;n&gt;;s=&lt;name&gt;" or the namespace-0 short forms; null when malformed.</summary>
        public static NodeId? TryParse(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var s = text.Trim();
            ushort ns = 0;
            if (s.StartsWith("ns=", StringComparison.Ordinal))
            {
                var semi = s.IndexOf(';');
                if (semi < 0 || !ushort.TryParse(s.AsSpan(3, semi - 3), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out ns))
                    return null;
                s = s[(semi + 1)..];
            }
            if (s.StartsWith("i=", StringComparison.Ordinal))
                return uint.TryParse(s.AsSpan(2), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var id) ? new NodeId(ns, id) : null;
            if (s.StartsWith("s=", StringComparison.Ordinal) && s.Length > 2)
                return new NodeId(ns, s[2..]);
            return null;
        }

        public bool Equals(NodeId? other) =>
            other is not null && NamespaceIndex == other.NamespaceIndex && IdType == other.IdType &&
            NumericIdentifier == other.NumericIdentifier && string.Equals(StringIdentifier, other.StringIdentifier, StringComparison.Ordinal);

        public override bool Equals(object? obj) => obj is NodeId other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(NamespaceIndex, IdType, NumericIdentifier, StringIdentifier);

        public static bool operator ==(NodeId? a, NodeId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NodeId? a, NodeId? b) => !(a == b);

        public override string ToString()
        {
            var id = IdType == NodeIdNetType.String ? "s=" + StringIdentifier : "i=" + NumericIdentifier.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return NamespaceIndex == 0 ? id : $"ns={NamespaceIndex};{id}";
        }
    }

    public sealed class QualifiedName
    {
        public QualifiedName(ushort namespaceIndex, string? name) { NamespaceIndex = namespaceIndex; Name = name; }
        public QualifiedName(string name) : this(0, name) { }
        public ushort NamespaceIndex { get; }
        public string? Name { get; }
        public override string ToString() => NamespaceIndex == 0 ? Name ?? "" : $"{NamespaceIndex}:{Name}";
    }

    public sealed class LocalizedText
    {
        public LocalizedText(string? text) : this(null, text) { }
        public LocalizedText(string? locale, string? text) { Locale = locale; Text = text; }
        public string? Locale { get; }
        public string? Text { get; }
        public override string ToString() => Text ?? "";
    }

    public class ApplicationDescription
    {
        public ApplicationDescription(string applicationUri, string productUri, LocalizedText applicationName,
            ApplicationType type, string? gatewayServerUri, string? discoveryProfileUri, string[]? discoveryUrls)
        {
            ApplicationUri = applicationUri;
            ProductUri = productUri;
            ApplicationName = applicationName;
            Type = type;
            GatewayServerUri = gatewayServerUri;
            DiscoveryProfileUri = discoveryProfileUri;
            DiscoveryUrls = discoveryUrls;
        }

        public string ApplicationUri { get; }
        public string ProductUri { get; }
        public LocalizedText ApplicationName { get; }
        public ApplicationType Type { get; }
        public string? GatewayServerUri { get; }
        public string? DiscoveryProfileUri { get; }
        public string[]? DiscoveryUrls { get; }
    }

    public sealed class UserIdentityAnonymousToken
    {
        public UserIdentityAnonymousToken(string policyId) { PolicyId = policyId; }
        public string PolicyId { get; }
    }

    public class ReadValueId
    {
        public ReadValueId(NodeId nodeId, NodeAttribute attributeId, string? indexRange, QualifiedName? dataEncoding)
        {
            NodeId = nodeId;
            AttributeId = (uint)attributeId;
            IndexRange = indexRange;
            DataEncoding = dataEncoding;
        }

        public NodeId NodeId { get; }
        public uint AttributeId { get; }
        public string? IndexRange { get; }
        public QualifiedName? DataEncoding { get; }
    }

    public class DataValue
    {
        public DataValue(object? value, StatusCode? statusCode = null, DateTime? sourceTimestamp = null, DateTime? serverTimestamp = null)
        {
            Value = value;
            StatusCode = statusCode.HasValue ? (uint)statusCode.Value : null;
            SourceTimestamp = sourceTimestamp;
            ServerTimestamp = serverTimestamp;
        }

        public object? Value { get; }

        /// <summary>Raw status code; null means Good.</summary>
        public uint? StatusCode { get; }

        public DateTime? SourceTimestamp { get; }
        public DateTime? ServerTimestamp { get; }
    }

    public class WriteValue
    {
        public WriteValue(NodeId nodeId, NodeAttribute attributeId, string? indexRange, DataValue value)
        {
            NodeId = nodeId;
            AttributeId = (uint)attributeId;
            IndexRange = indexRange;
            Value = value;
        }

        public NodeId NodeId { get; }
        public uint AttributeId { get; }
        public string? IndexRange { get; }
        public DataValue Value { get; }
    }

    public sealed class MonitoringParameters
    {
        public MonitoringParameters(uint clientHandle, double samplingInterval, object? filter, uint queueSize, bool discardOldest)
        {
            ClientHandle = clientHandle;
            SamplingInterval = samplingInterval;
            Filter = filter;
            QueueSize = queueSize;
            DiscardOldest = discardOldest;
        }

        public uint ClientHandle { get; }
        public double SamplingInterval { get; }
        public object? Filter { get; }
        public uint QueueSize { get; }
        public bool DiscardOldest { get; }
    }

    public class MonitoredItemCreateRequest
    {
        public MonitoredItemCreateRequest(ReadValueId itemToMonitor, MonitoringMode mode, MonitoringParameters requestedParameters)
        {
            ItemToMonitor = itemToMonitor;
            Mode = mode;
            RequestedParameters = requestedParameters;
        }

        public ReadValueId ItemToMonitor { get; }
        public MonitoringMode Mode { get; }
        public MonitoringParameters RequestedParameters { get; }
    }

    public class MonitoredItemCreateResult
    {
        public MonitoredItemCreateResult(StatusCode statusCode, uint monitoredItemId, double revisedSamplingInterval, uint revisedQueueSize)
        {
            StatusCode = statusCode;
            MonitoredItemId = monitoredItemId;
            RevisedSamplingInterval = revisedSamplingInterval;
            RevisedQueueSize = revisedQueueSize;
        }

        public StatusCode StatusCode { get; }
        public uint MonitoredItemId { get; }
        public double RevisedSamplingInterval { get; }
        public uint RevisedQueueSize { get; }
    }

    public sealed class BrowseDescription
    {
        public BrowseDescription(NodeId id, BrowseDirection direction, NodeId referenceType, bool includeSubtypes,
            uint nodeClassMask, BrowseResultMask resultMask)
        {
            Id = id;
            Direction = direction;
            ReferenceType = referenceType;
            IncludeSubtypes = includeSubtypes;
            NodeClassMask = nodeClassMask;
            ResultMask = resultMask;
        }

        public NodeId Id { get; }
        public BrowseDirection Direction { get; }
        public NodeId ReferenceType { get; }
        public bool IncludeSubtypes { get; }
        public uint NodeClassMask { get; }
        public BrowseResultMask ResultMask { get; }
    }

    public sealed class ReferenceDescription
    {
        public ReferenceDescription(NodeId referenceTypeId, bool isForward, NodeId targetId, QualifiedName browseName,
            LocalizedText displayName, NodeClass nodeClass, NodeId typeDefinition)
        {
            ReferenceTypeId = referenceTypeId;
            IsForward = isForward;
            TargetId = targetId;
            BrowseName = browseName;
            DisplayName = displayName;
            NodeClass = nodeClass;
            TypeDefinition = typeDefinition;
        }

        public NodeId ReferenceTypeId { get; }
        public bool IsForward { get; }
        public NodeId TargetId { get; }
        public QualifiedName BrowseName { get; }
        public LocalizedText DisplayName { get; }
        public NodeClass NodeClass { get; }
        public NodeId TypeDefinition { get; }
    }

    public sealed class BrowseResult
    {
        public BrowseResult(uint statusCode, byte[]? continuationPoint, ReferenceDescription[] refs)
        {
            StatusCode = statusCode;
            ContinuationPoint = continuationPoint;
            Refs = refs;
        }

        public uint StatusCode { get; }
        public byte[]? ContinuationPoint { get; }
        public ReferenceDescription[] Refs { get; }
    }
}

namespace LibUA.Security.Cryptography
{
}
