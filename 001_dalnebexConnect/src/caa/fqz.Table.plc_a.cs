namespace caa
{
    internal partial class fqz
    {
        // --- Modbus value codec: canonical data type tokens and messages ---
        public static string XA() => "BOOL";
        public static string VL() => "BYTE";
        public static string aGx() => "SINT";
        public static string aGY() => "INT";
        public static string aGy() => "UINT";
        public static string Xa() => "DINT";
        public static string Yl() => "UDINT";
        public static string vE() => "REAL";
        public static string aGZ() => "Bit index ";
        public static string aGz() => " is out of range 0..15.";
        public static string agA() => "Unsupported data type '";
        public static string si() => "'.";
        public static string aga() => "1";
        public static string aFQ() => "true";

        // --- CODESYS 4 project signals: directions and Modbus address prefixes ---
        public static string agB() => "Output";
        public static string Vb() => "Input";
        public static string VB() => "Output";
        public static string aGS() => "I:";
        public static string aGr() => "H:";
        public static string agb() => "D6";
        public static string vD() => "D";

        // --- OPC UA worker ---
        public static string BWG() => "opc.tcp://localhost:4840";
        public static string bvY() => "opcua:";
        public static string aqM() => "periodic_refresh";
        public static string bvx() => "{Worker}: write resync ({Reason})";
        public static string pd() => "dalnebex Connect";
        public static string bvy() => "{Worker}: output {Signal} has no valid node id '{Address}' - not written";
        public static string bvZ() => "{Worker}: input {Signal} ({Address}) has neither a poll cycle nor subscribeValue - not read";
        public static string bvz() => "{Worker}: input {Signal} has no valid node id '{Address}' - polled instead";
        public static string bWA() => "{Worker}: CreateSubscription failed for {Count} signals - polling them instead";
        public static string bWa() => "{Worker}: CreateSubscription returned {Status} for {Count} signals - polling them instead";
        public static string bWB() => "{Worker}: CreateMonitoredItems returned {Status} for {Count} signals - polling them instead";
        public static string bWb() => "{Worker}: CreateMonitoredItems failed for {Count} signals - polling them instead";
        public static string VJ() => "Int";
        public static string vN() => "String";
        public static string bWC() => "OPC UA session lost: ";
        public static string bWc() => ".";
        public static string akA() => " failed: ";
        public static string bWD() => "{Worker}: {Service} disabled after repeated failures (last status {Status})";
        public static string bWd() => "Session health poll";
        public static string bWE() => "Subscription health poll";
        public static string bWe() => "OPC UA poll read failed: ";
        public static string bWF() => "read_failed";
        public static string bWf() => "Node '";
        public static string bWG() => "' returned no value";
        public static string bWg() => "{Worker}: outputs are mapped, but \"WebInputs to PLC\" is off - values are NOT written to the PLC.";
        public static string bWH() => "OPC UA write failed: ";
        public static string bWh() => " (session lost)";
        public static string bWI() => "Value conversion failed: ";
        public static string bWi() => "{Worker}: write of {Signal} failed: {Error} ({Retry})";
        public static string bWj() => "will retry";
        public static string bWJ() => "not retried";
        public static string brK() => "write_failed";
        public static string bWK() => "{Worker}: {Signal}: value {Value} does not convert to OPC UA built-in type {Type}";
        public static string bWk() => "OPC UA DataType read failed: ";
        public static string bWL() => "{Worker}: reading the DataType of {Node} failed";

        // Discovery: directions, symbol-key path escaping (like JSON pointer: "~" -> "~0", "/" -> "~1")
        public static string vl() => "Output";
        public static string vM() => "Input";
        public static string QD() => ":";
        public static string RJ() => "/";
        public static string aYq() => "~";
        public static string aYR() => "~0";
        public static string bWl() => "~1";

        // OPC UA built-in data type names by id (Part 6): 1..13, 14..23, 24..29
        public static string fb() => "Boolean";
        public static string fc() => "SByte";
        public static string fe() => "Int16";
        public static string ff() => "UInt16";
        public static string fg() => "Int32";
        public static string fh() => "UInt32";
        public static string fi() => "Int64";
        public static string fj() => "UInt64";
        public static string fk() => "Float";
        public static string fl() => "Double";
        public static string fm() => "String";
        public static string fn() => "DateTime";
        public static string fo() => "Guid";
        public static string fp() => "ByteString";
        public static string fq() => "XmlElement";
        public static string fr() => "NodeId";
        public static string fs() => "ExpandedNodeId";
        public static string ft() => "StatusCode";
        public static string fu() => "QualifiedName";
        public static string fv() => "LocalizedText";
        public static string fw() => "ExtensionObject";
        public static string fx() => "DataValue";
        public static string Fw() => "BaseDataType";
        public static string fy() => "DiagnosticInfo";
        public static string Fx() => "Number";
        public static string Fy() => "Integer";
        public static string Fz() => "UInteger";
        public static string fa() => "Enumeration";
    }
}
