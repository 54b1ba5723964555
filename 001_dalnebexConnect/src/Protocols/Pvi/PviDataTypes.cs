using System;

namespace dalnebex.Connect.Protocols.Pvi
{
	/// <summary>Access scope: if <see cref="Task"/> is set, a task (<c>Module/Task</c>), otherwise a module (prefix with <see cref="Module"/>); <see cref="Global"/> is data with no module (global keyspace).</summary>
	public sealed record PviScope(string Module = null, string Task = null)
	{
		/// <summary>Global (module-free) keyspace.</summary>
		public static readonly PviScope Global = new(Module: null);

		/// <summary>Task address for a task scope, otherwise <c>null</c>.</summary>
		public string TaskAddress => Task is null ? null : Module is null ? Task : $"{Module}{PviClient.Separator}{Task}";

		/// <summary>Full variable name/path in this scope for a (possibly dotted) relative name; global without module.</summary>
		public string VariableAddress(string nameOrPath) => Task is null && Module is not null ? $"{Module}{PviClient.Separator}{nameOrPath}" : nameOrPath;

		/// <summary>
		/// This is the prefix a variable name is appended to: module "M" with task "T" gives
		/// "M/T:", module only "M/", task only "T:", Global "".
		/// </summary>
		public override string ToString() => (Module is not null ? Module + PviClient.Separator : string.Empty) + (Task is not null ? Task + ":" : string.Empty);
	}

	/// <summary>One value: data type plus CLR value.</summary>
	public readonly record struct PviValue(PviDataType Type, object Raw)
	{
		public static PviValue FromBool(bool v) => new(PviDataType.Boolean, v);
		/// <summary>
		/// The value is always stored as long, whatever type tag is passed; the tag defaults to
		/// Int32.
		/// </summary>
		public static PviValue FromInt(long v, PviDataType type = PviDataType.Int32) => new(type, v);
		public static PviValue FromUInt(ulong v, PviDataType type = PviDataType.UInt32) => new(type, v);
		public static PviValue FromDouble(double v, PviDataType type = PviDataType.Double) => new(type, v);
		public static PviValue FromString(string v) => new(PviDataType.String, v);
		public static PviValue FromTimeSpan(TimeSpan v) => new(PviDataType.TimeSpan, v);

		/// <summary>Value from a CLR value: signed integers widen to <see cref="long"/>, unsigned ones to <see cref="ulong"/>, floating point to <see cref="double"/>, a char to a string; other types give <c>null</c>.</summary>
		public static PviValue FromClr(PviDataType type, object value) => new(type, value switch
		{
			bool b => b,
			sbyte or short or int or long => Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture),
			byte or ushort or uint or ulong => Convert.ToUInt64(value, System.Globalization.CultureInfo.InvariantCulture),
			float f => (double)f,
			double d => d,
			decimal m => (double)m,
			string s => s,
			char c => c.ToString(),
			TimeSpan t => t,
			DateTime dt => dt,
			_ => null
		});

		/// <summary>
		/// A null Raw prints as "∅", e.g. "String:∅"; numbers format invariantly.
		/// </summary>
		public override string ToString() => $"{Type}:{Convert.ToString(Raw, System.Globalization.CultureInfo.InvariantCulture) ?? "∅"}";
	}
}
