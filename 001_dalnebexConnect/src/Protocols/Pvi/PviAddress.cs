using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// A dalnebex Controls name split into its PVI browse segments.
///
/// The grammar is <c>[module/][task:]TopLevel[.member.path[i]...]</c>, e.g.
/// <c>PLC_PRG.vars[3].x</c>, <c>Task_01:gvl_robot</c>, or the fully scoped
/// <c>MODULE/Task_01:fbSafety.Obj_Out.OLLA</c>. Identifiers are
/// case-sensitive 7-bit ASCII (PviMan rule). The dalnebex name *is* the
/// PVI path - there is no translation dictionary.
///
/// Numeric indices in the member path are normalized (<c>[003]</c> and
/// <c>[3]</c> are the same signal).
/// </summary>
public sealed record PviAddress(string? Module, string? Task, string TopLevel, string MemberPath)
{
	/// <summary>The PviMan scope of this address (<see cref="PviScope.Global"/> when unscoped).</summary>
	public PviScope Scope
		=> (Module == null && Task == null) ? PviScope.Global : new PviScope(Module, Task);

	/// <summary>Whether the name carries an explicit <c>module/</c> prefix.</summary>
	public bool HasModule => Module != null;

	/// <summary>Top-level + member path joined without the scope prefix.</summary>
	public string LeafPath => JoinPath(TopLevel, MemberPath);

	/// <summary>The normalized, case-sensitive dalnebex name.</summary>
	public string Normalized =>
		(Module != null ? Module + PviScopes.Separator : "") +
		(Task != null ? Task + ":" : "") +
		LeafPath;

	public override string ToString() => Normalized;

	/// <summary>Joins a top-level name with a member path, honoring the dotless <c>[i]</c> form.</summary>
	public static string JoinPath(string name, string memberPath)
		=> memberPath.Length == 0 ? name : (memberPath[0] == '[' ? name + memberPath : name + "." + memberPath);

	/// <summary>
	/// Parses a dalnebex name. Returns <c>false</c> with <paramref name="error"/>
	/// set for an empty name, an empty segment, a non-ASCII identifier, or a
	/// malformed index - the PVI edge rejects such names rather than guessing.
	/// </summary>
	public static bool TryParse(string? text, out PviAddress? address, out string? error)
	{
		address = null;
		// A null input is handled like an empty one.
		string s = (text ?? "").Trim();
		if (s.Length == 0)
		{
			error = "PVI address: empty name.";
			return false;
		}

		string? module = null, task = null;
		string rest = s;

		// [module/] prefix - '/' is illegal inside identifiers, so the first one splits
		int slash = rest.IndexOf(PviScopes.Separator, StringComparison.Ordinal);
		if (slash >= 0)
		{
			module = rest[..slash].Trim();
			rest = rest[(slash + PviScopes.Separator.Length)..];
			if (!IsIdentifier(module))
			{
				error = "PVI address '" + s + "': invalid 'module/' prefix.";
				return false;
			}
			if (rest.Contains(PviScopes.Separator, StringComparison.Ordinal))
			{
				error = "PVI address '" + s + "': more than one '/' separator.";
				return false;
			}
		}

		// [task:] prefix
		int colon = rest.IndexOf(':');
		if (colon >= 0)
		{
			task = rest[..colon].Trim();
			rest = rest[(colon + 1)..];
			if (!IsIdentifier(task))
			{
				error = "PVI address '" + s + "': invalid ':task' prefix.";
				return false;
			}
			// The task is split only after the module, so "T:M/x" fails as an invalid module
			// rather than as a task.
			if (rest.IndexOf(':') >= 0)
			{
				error = "PVI address '" + s + "': more than one ':' task separator.";
				return false;
			}
		}

		rest = rest.Trim();
		int i = 0;
		string? top = ReadIdentifier(rest, ref i);
		if (top == null)
		{
			error = "PVI address '" + s + "': name must start with a variable name"
				+ (rest.Length == 0 ? "." : " at '" + rest + "'.");
			return false;
		}

		// tail = ( [.identifier] | [[index{,index}]] )*
		var member = new System.Text.StringBuilder();
		while (i < rest.Length)
		{
			char c = rest[i];
			if (c == '.')
			{
				i++;
				string? member0 = ReadIdentifier(rest, ref i);
				if (member0 == null)
				{
					error = "PVI address '" + s + "': '.' must be followed by a member name.";
					return false;
				}
				// The member path never starts with '.'; JoinPath adds it. An index follows with
				// no dot, so "a[1].b" is stored as member "[1].b".
				if (member.Length > 0) member.Append('.');
				member.Append(member0);
				continue;
			}

			if (c == '[')
			{
				// The first ']' closes the index, so a nested '[' makes the body fail the integer
				// parse.
				int close = rest.IndexOf(']', i);
				if (close < 0)
				{
					error = "PVI address '" + s + "': index '[' without closing ']'.";
					return false;
				}
				string body = rest[(i + 1)..close];
				string[] parts = body.Split(',');
				var normalized = new List<string>(parts.Length);
				foreach (string part in parts)
				{
					string trimmed = part.Trim();
					// Empty parts ("[]", "[1,]"), inner spaces and values outside the int range
					// all fail here; negative indices are accepted.
					if (!int.TryParse(trimmed, System.Globalization.NumberStyles.AllowLeadingSign,
						System.Globalization.CultureInfo.InvariantCulture, out int index))
					{
						error = "PVI address '" + s + "': invalid array index '" + body
							+ "' (decimal integers only).";
						return false;
					}
					// Reformatting the parsed value is what merges spellings: "003", "+3" and "3"
					// all become "3", so "[ 1, 02 ]" is stored as "[1,2]".
					normalized.Add(index.ToString(System.Globalization.CultureInfo.InvariantCulture));
				}
				member.Append('[').Append(string.Join(",", normalized)).Append(']');
				i = close + 1;
				continue;
			}

			if (c == ']')
			{
				error = "PVI address '" + s + "': stray ']'.";
				return false;
			}

			error = "PVI address '" + s + "': unexpected character '" + c +
				"' at position " + (s.Length - rest.Length + i + 1) + ".";
			return false;
		}

		address = new PviAddress(module, task, top, member.ToString());
		error = null;
		return true;
	}

	private static bool IsIdentifier(string s)
	{
		int i = 0;
		return ReadIdentifier(s, ref i) is { } && i == s.Length;
	}

	private static string? ReadIdentifier(string s, ref int i)
	{
		// A leading digit or any non-ASCII character ends the identifier, and the caller then
		// rejects the name.
		if (i >= s.Length || !(char.IsAsciiLetter(s[i]) || s[i] == '_')) return null;
		int start = i;
		i++;
		while (i < s.Length && (char.IsAsciiLetterOrDigit(s[i]) || s[i] == '_')) i++;
		return s[start..i];
	}
}
