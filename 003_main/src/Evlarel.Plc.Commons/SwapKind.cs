namespace Evlarel.Plc.Commons.Internal.Gds.Connections {
	public enum SwapKind {
		/// <summary>
		/// Zero puts the configuration neither before nor after the source tasks, and it is also
		/// the default value.
		/// </summary>
		None = 0,

		/// <summary>
		/// The configuration has to be executed before the source tasks
		/// </summary>
		Start = 1,

		/// <summary>
		/// The configuration has to be executed after the source tasks
		/// </summary>
		End = 2,
	}
}
