namespace dalnebex.Connect.Plc.Codesys4;

/// <summary>Resolved Build Id integration of a CODESYS 4 project: where the registers live.</summary>
internal sealed record C4BuildLayout(int BuildIdRegister, int CounterRegister, int Port, int UnitId);
