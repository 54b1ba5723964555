/*
 * Caches one body identity per design name, matching names without regard to case, with every
 * access under one lock. Set replaces the earlier identity, so "Part" and then "PART" leave a
 * single entry.
 */
using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>
/// Runtime identity cache: one body identity per design name (case-insensitive), thread-safe.
/// </summary>
internal sealed class SolidCraftIdentityStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, SolidCraftBodyIdentity> _byDesign =
        new(StringComparer.OrdinalIgnoreCase);

    public SolidCraftBodyIdentity? Get(string design)
    {
        lock (_gate) return _byDesign.TryGetValue(design, out var id) ? id : null;
    }

    public void Set(string design, SolidCraftBodyIdentity identity)
    {
        lock (_gate) _byDesign[design] = identity;
    }

    public void Remove(string design)
    {
        lock (_gate) _byDesign.Remove(design);
    }
}
