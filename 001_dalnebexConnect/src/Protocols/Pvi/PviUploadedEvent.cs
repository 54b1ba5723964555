using System.Collections.Generic;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// Announces that the plant's variable table was (re)uploaded.
/// </summary>
public sealed record PviUploadedEvent(
	string    ObjectName,
	long      CpuHandleId,
	PviUploadKind Kind,
	PviScope  Scope,
	int       ErrorCode,
	string    ErrorText,
	IReadOnlyList<PviUploadedItem> Items) : PviEvent(ObjectName);
