/*
 * Codes form three blocks with unused gaps between them: None, Void and fixed-width scalar types
 * at 0 to 15, Primitive and date, time and string kinds at 32 to 47, and Elementary, ArrayElement
 * and composite kinds up to Program at 64 to 70.
 */
namespace Evlarel.Plc.Meta.Commons
{

	#region DataType

	/// <summary>Data type of a variable, port or type in the meta information.</summary>
	public enum DataType : uint
	{
		None = 0,
		Void = 1,
		Bit = 2,
		Boolean = 3,
		UInt8 = 4,
		Int8 = 5,
		Char8 = 6,
		Char16 = 7,
		UInt16 = 8,
		Int16 = 9,
		UInt32 = 10,
		Int32 = 11,
		UInt64 = 12,
		Int64 = 13,
		Float32 = 14,
		Float64 = 15,

		Primitive = 32,
		DateTime = 33,
		IecTime = 34,
		IecTime64 = 35,
		IecDate = 36,
		IecDate64 = 37,
		IecDateTime = 38,
		IecDateTime64 = 39,
		IecTimeOfDay = 40,
		IecTimeOfDay64 = 41,
		StaticString = 42,
		IecString = 43,
		ClrString = 44,
		String = 45,
		StaticWString = 46,
		IecWString = 47,

		Elementary = 64,
		ArrayElement = 65,
		Struct = 66,
		Class = 67,
		FunctionBlock = 68,
		Subsystem = 69,
		Program = 70,
	}

	#endregion
}
