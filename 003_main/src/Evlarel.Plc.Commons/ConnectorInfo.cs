/*
 * Describes one connection between two named ports. It records its copy kind, both port types,
 * swap timing, and the system, optional and isRplc flags.
 */
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Commons.Internal.Gds.Connections {
	[Ignore]
	public struct ConnectorInfo {
		[MaxStringSize(512)]
		public string StartPortName;

		[MaxStringSize(512)]
		public string EndPortName;

		public ConnectorKind ConnectorKind;

		public PortType StartPortType;
		public PortType EndPortType;

		public SwapKind SwapKind;

		public bool isSystem;
		public bool isOptional;
		public bool isRplc;
	}
}
