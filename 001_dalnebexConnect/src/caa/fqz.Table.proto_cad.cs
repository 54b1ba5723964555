namespace caa
{
    internal partial class fqz
    {
        // --- SolidCraft source: source name, identity store keys, control commands ---
        public static string ZG() => "solidcraft";
        public static string bpB() => "unsaved:";
        public static string CNl() => "status";
        public static string CNM() => "documentId";
        public static string CNP() => "metadata.set";
        public static string CNo() => "metadata.remove";
        public static string aAu() => "key";
        public static string ajZ() => "value";
        public static string zD() => "io.dalnebex";
        public static string CNm() => "SolidCraft {Session}: document id not available ({Message})";
        public static string CNp() => "SolidCraft {Session}: writing the {Key} metadata failed: {Message}";

        // --- SolidCraftLiveEndpoint.ToString (the token stays out) ---
        public static string aaF() => "SolidCraftLiveEndpoint { Port = ";
        public static string aaf() => " }";
    }
}
