namespace dalnebex.Connect.Protocols.WinmodY200;

/// <summary>Wire types of WINMOD Y200 signals without a direction ("Winmod" + cell kind).</summary>
public static class Y200Wire
{
    /// <summary>
    /// These use the same "Winmod" prefix that EffectiveWireType puts in front of a cell kind.
    /// </summary>
    public const string Bool = "WinmodBool";
    public const string Numeric = "WinmodNumeric";
    public const string Real = "WinmodReal";
}

public static partial class Y200Layout
{
    /// <summary>Appended to the shared-memory name when no mutex name is configured.</summary>
    public const string DefaultMutexSuffix = "_Mutex";
}
