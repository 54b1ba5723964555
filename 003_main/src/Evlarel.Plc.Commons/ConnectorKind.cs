namespace Evlarel.Plc.Commons.Internal.Gds.Connections {
	/// <summary>
	/// None is zero, so an unresolved kind and a default value are the same.
	/// </summary>
	public enum ConnectorKind {
		None,                //Kind can not be resolved
		VariableToVariable,  //Copy data from variable to variable
		VariableToBuffer,    //Copy data from variable to buffer
		BufferToVariable,    //Copy data from buffer to variable
		BufferToBuffer,      //Copy data from buffer to buffer
	}
}
