/*
 * Holds the current tool catalog as an array, with a generation number and the last accepted
 * publication sequence, all guarded by one lock. Replace and Publish swap in a new array and then
 * raise Changed. Snapshot projects the listed entries into SDK Tool objects; the lookup methods
 * search by exact name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModelContextProtocol.Protocol;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api.Mcp
{
    /// <summary>
    /// Thread-safe copy of the published MCP tool catalog.
    /// It stores definitions only.
    /// </summary>
    public sealed partial class WebToolRegistry
    {
        private readonly object _gate = new object();
        private WebToolDefinition[] _definitions = Array.Empty<WebToolDefinition>();
        private long _generation;
        private long _sequence;

        public event Action Changed;

        public long Generation
        {
            get { lock (_gate) return _generation; }
        }

        /// <summary>
        /// Installs the catalog unconditionally; the publication sequence is neither checked nor
        /// advanced.
        /// </summary>
        public void Replace(long generation, IReadOnlyList<WebToolDefinition> definitions)
        {
            lock (_gate)
            {
                _generation = generation;
                // ToArray copies the list, so later changes to the caller's list do not reach the
                // registry.
                _definitions = definitions.ToArray();
            }
            // Raised after the lock is released, so handlers do not run while it is held.
            Changed?.Invoke();
        }

        public bool Publish(CatalogPublication publication)
        {
            lock (_gate)
            {
                // Stale or repeated publications are refused. With a stored sequence of 5,
                // sequence 5 returns false and 6 is accepted. The sequence starts at 0, so the
                // first accepted sequence must be at least 1.
                if (publication.Sequence <= _sequence) return false;
                _sequence = publication.Sequence;
                _generation = publication.Generation;
                _definitions = publication.Tools.ToArray();
            }
            Changed?.Invoke();
            return true;
        }

        public IList<Tool> Snapshot()
        {
            lock (_gate)
            {
                return _definitions
                    .Where(definition => definition.Listed)
                    .Select(Project)
                    .ToList();
            }
        }

        public IReadOnlyList<WebToolDefinition> DefinitionSnapshot()
        {
            // Returns the current array itself; later updates assign a new array instead of
            // changing this one.
            lock (_gate) return _definitions;
        }

        public bool TryGetDefinition(string name, out WebToolDefinition definition)
        {
            return TryGetDefinition(name, out definition, out _);
        }

        public bool TryGetDefinition(string name, out WebToolDefinition definition, out long generation)
        {
            lock (_gate)
            {
                // Both values are read under one lock, so the generation matches the catalog the
                // definition came from. With duplicate names, the first match wins.
                generation = _generation;
                definition = _definitions.FirstOrDefault(candidate => candidate.Name == name);
                return definition != null;
            }
        }

        public bool Contains(string name)
        {
            lock (_gate) return _definitions.Any(definition => definition.Name == name);
        }

        private static Tool Project(WebToolDefinition definition)
        {
            // Annotations are created only when ReadOnlyHint has a value; otherwise they stay
            // null.
            return new Tool
            {
                Name = definition.Name,
                Description = definition.Description,
                InputSchema = definition.InputSchema.Clone(),
                Annotations = definition.ReadOnlyHint is { } readOnly
                    ? new ToolAnnotations { ReadOnlyHint = readOnly }
                    : null
            };
        }
    }
}
