namespace dalnebex.Connect.Protocols.WandelbotsNova;

/// <summary>
/// The Wandelbots NOVA texts: address spellings, wire types, the cell API (v2) JSON member names and
/// the parser messages.
/// </summary>
internal static class ByteVerbs
{
    public static string cg() => "";

    // --- addresses: axisN, io:NAME, prog:run / prog:stop / prog:loop ---
    public static string vf() => "axis";
    public static string vg() => "io:";
    public static string wu() => "prog:run";
    public static string wv() => "prog:stop";
    public static string ww() => "prog:loop";
    public static string wa() => "run";
    public static string wb() => "stop";
    /// <summary>The program command family (feedback {id}.prog.busy/.ok/.error).</summary>
    public static string bnq() => WandelbotsNovaAutoSignals.ProgramFamily;

    // --- wire types ---
    /// <summary>An axis: a joint angle in degrees the robot reports.</summary>
    public static string uz() => "PLCOutputFloat";
    /// <summary>A program command (run/stop/loop): a bool Connect writes.</summary>
    public static string va() => "PLCInputBool";
    /// <summary>An I/O whose signal declares no direction.</summary>
    public static string vaa() => NovaAddressParser.DefaultIoType;
    /// <summary>The value families a NOVA I/O carries.</summary>
    public static string vi() => "Bool";
    public static string wc() => "Int";
    public static string wd() => "Float";

    // --- motion groups: GET motion-groups ---
    public static string cz_() => "motion_groups";
    public static string cza() => "motion_group";
    public static string czb() => "controller";
    public static string czc() => "name";
    public static string czd() => "model";
    public static string cz() => "Nova motion-groups response has no motion_groups list";

    // --- I/O descriptions: GET controllers/{controller}/ios ---
    public static string cze() => "io_descriptions";
    public static string czg() => "io";
    public static string czh() => "name";
    public static string czi() => "direction";
    public static string czj() => "value_type";
    public static string czf() => "Nova ios response has no io_descriptions list";

    // --- state stream / io stream / io writes ---
    public static string qm() => "result";
    public static string cd() => "state";
    public static string czk() => "joint_position";
    public static string czl() => "joints";
    public static string czm() => "io_values";
    public static string czn() => "io";
    public static string czo() => "boolean_value";
    public static string czp() => "integer_value";
    public static string czq() => "floating_value";
    public static string czr() => "Nova I/O value must be a bool, int, long, float or double, not ";

    // --- wandelscript execute ---
    public static string czs() => "code";
    public static string wt() => "\r\n";
    public static string tm() => "\n";

    // --- error bodies (problem details) ---
    public static string se_() => "detail";
    public static string czt() => "title";
    public static string dd() => ": ";
    public static string dod() => "…";
}

/// <summary>Signal kinds of a NOVA I/O by its value type.</summary>
internal static class NovaIoKind
{
    public const string Bool = "bool";
    public const string Int = "int";
    public const string Number = "float";
}

internal static partial class NovaJson
{
    /// <summary>Media type of every NOVA request and response body.</summary>
    public const string ContentType = "application/json";
}
