namespace dalnebex.Connect.Protocols.KukaRsi;

/// <summary>A parsed KUKA RSI address.</summary>
internal readonly record struct KukaRsiAddress(KukaRsiAddressKind Kind, int Number)
{
    /// <summary>0-based index (the 1-based <see cref="Number"/> minus one).</summary>
    public int Index => Number - 1;

    /// <summary>True for the controller-to-Connect kinds (digital and analog inputs), false for the others.</summary>
    public bool IsInput => Kind is KukaRsiAddressKind.DigIn or KukaRsiAddressKind.AnaIn;

    /// <summary>TCS type a connector-side register for this signal uses — and the one its wire reading coerces to.</summary>
    public string WireType => Kind switch
    {
        KukaRsiAddressKind.DigIn  => "Bool",
        KukaRsiAddressKind.DigOut => "Bool",
        KukaRsiAddressKind.AnaIn  => "Float",
        _                         => "Float",
    };

    /// <summary>
    /// Canonical lower-case text of the address used in issue messages, e.g. AnaOut 3 gives
    /// "anaout3". Any kind not listed, which includes Axis, falls to the "axis" prefix.
    /// </summary>
    public string Normalized => Kind switch
    {
        KukaRsiAddressKind.DigIn  => "digin" + Number,
        KukaRsiAddressKind.DigOut => "digout" + Number,
        KukaRsiAddressKind.AnaIn  => "anain" + Number,
        KukaRsiAddressKind.AnaOut => "anaout" + Number,
        _                         => "axis" + Number,
    };
}
