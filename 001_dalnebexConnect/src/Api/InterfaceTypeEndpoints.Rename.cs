namespace dalnebex.Connect.Api
{
    // Address-rule words the signal rename reads from the catalog.
    public static partial class InterfaceTypeEndpoints
    {
        /// <summary>A signal without an address is addressed by its name: a rename changes the wire address.</summary>
        public const string AddressInputOutput = AddressRuleNameFallback;

        /// <summary>A topic mode whose topic contains the signal name: a rename changes the topic.</summary>
        public const string AddressInput = AddressRuleContainerTopic;

        /// <summary>Mirror target type that publishes mirrored signals under TopicPrefix + name.</summary>
        public const string TypePViInstance = "mqtt";
    }
}
