namespace caa
{
    internal partial class fqz
    {
        // --- igus Rebel CRI worker ---
        public static string bsZ() => "IgusRebelWorker_";
        public static string vF() => "[";
        public static string CNR() => "] invalid igus Rebel port ";
        public static string CmP() => " (1 to 65535)";
        public static string Vv() => "REAL";
        public static string Xg() => "INT";
        public static string Va() => "BOOL";
        public static string bsv() => "igus Rebel ";
        public static string afY() => "override";
        public static string aip() => "active";
        public static string bQJ() => "[{Worker}] write value {Value} is not valid for '{Type}'";
        public static string aiQ() => "Move_Joint";
        public static string Cli() => "Rejected ";
        public static string bTB() => "Malformed CRI message '";
        public static string bTb() => "STATUS";
        public static string bTC() => "EXECEND";
        public static string aia() => "VERSION";
        public static string bTc() => "[{Worker}] CRI protocol version {Version}";
        public static string bTD() => "[{Worker}] malformed CRI message (further ones are only counted): {Error}";
        public static string bTd() => "received_malformed";
        public static string bTE() => "The robot sent a malformed CRI message: ";
        public static string bTe() => " (see statusDetails.malformedLines for the count)";
        public static string VX() => "…";

        // --- Stäubli address types: joint/analog values and digital I/O, read from the controller ---
        public static string uZ() => "PLCOutputFloat";
        public static string VA() => "PLCOutputBool";
        public static string Zc() => "din";
        public static string ZD() => "dout";
        public static string Zd() => "ain";
        public static string ZE() => "aout";
    }
}
