/*
 * Encodes the arguments and decodes the confirmations of the RSC services the gateway calls, each
 * public method being one invocation through the private InvokeAsync. That helper picks a normal
 * provider/service invoke or, for an instance built with browse set, an exchange under the browse
 * transaction's held lock. Results arrive as tagged values in the frame; small helpers pick a
 * value by index, require a list, convert to CLR values, and throw RscProtocolException when a
 * count or shape does not match the request. Per-item data-access codes are returned to callers,
 * while a single nonzero code is raised as RscRemoteException. BrowseAllAsync builds on
 * GetRootsAsync and GetChildrenAsync to flatten the tree into a sorted leaf list.
 */
using System.Globalization;

namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>
/// Typed wrappers over the RSC services the gateway uses: password authentication, data access,
/// subscriptions and variable browse. Each call is one <see cref="RscConnection.InvokeAsync{T}"/>
/// (or, inside a browse transaction, one exchange under the already-held connection gate).
/// Arguments and results are tagged values; string lists travel as <c>Array&lt;Utf8String&gt;</c>,
/// per-item results as <c>Array&lt;Uint8&gt;</c> data-access error codes (0 = success).
/// </summary>
internal sealed class RscServices
{
    /// <summary>Budget of one whole browse transaction (the wire receive of one browse frame is 120 s).</summary>
    public static TimeSpan BrowseTimeout { get; } = TimeSpan.FromMinutes(10);

    /// <summary>Deepest browse level followed below a root.</summary>
    internal const int MaxBrowseDepth = 16;

    /// <summary>
    /// Element descriptor for Strings lists, so a string list argument is typed
    /// Array&lt;Utf8String&gt; even when it is empty.
    /// </summary>
    private static readonly RscDescriptor StringElement = new(RscType.Utf8String);
    /// <summary>
    /// Write items are two-field structs: the address string, then the value wrapped by Boxed.
    /// </summary>
    private static readonly RscDescriptor WriteItemElement = new(RscType.Struct, null, 2);

    private readonly RscConnection connection;
    /// <summary>
    /// Fixed at construction; InvokeAsync reads it to choose the invoke path.
    /// </summary>
    private readonly bool browse;

    public RscServices(RscConnection connection, bool browse)
    {
        this.connection = connection;
        this.browse = browse;
    }

    // ------------------------------------------------------------------ encoding helpers

    /// <summary>A string list argument.</summary>
    public static RscVariant Strings(string[] values)
        => RscVariant.Sequence(StringElement, values.Select(v => new RscVariant(RscType.Utf8String, v ?? "")).ToArray());

    /// <summary>Decodes a DataAccess.Read confirmation: an array of <c>{error, value}</c> structs, one per requested
    /// address. <paramref name="expected"/> is the number of addresses asked for.</summary>
    public static RscReadItem[] DecodeRead(RscFrame frame, int expected)
    {
        // Only the first result value is the list; a missing value throws in Result before the
        // count check.
        var items = DecodeReadItems(Result(frame, 0));
        // A count mismatch would put values on the wrong addresses, so it is rejected: reading 3
        // addresses and getting 2 items throws.
        if (items.Length != expected)
            throw new RscProtocolException($"RSC: read returned {items.Length} values for {expected} addresses.");
        return items;
    }

    private static RscReadItem[] DecodeReadItems(RscVariant list)
    {
        var entries = Items(list);
        var result = new RscReadItem[entries.Count];
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // A two-field struct is taken as {error, value}; any other entry counts as a value
            // with error code 0.
            if (entry.Type == RscType.Struct && entry.Items is { Count: 2 } fields)
                result[i] = new RscReadItem(Convert.ToByte(fields[0].ToClrValue(), CultureInfo.InvariantCulture), fields[1].ToClrValue());
            else
                result[i] = new RscReadItem(0, entry.ToClrValue());
        }
        return result;
    }

    private static RscVariant Result(RscFrame frame, int index)
        => index < frame.Values.Count
            ? frame.Values[index]
            : throw new RscProtocolException($"RSC: the confirmation carries no result value {index}.");

    /// <summary>
    /// Array and Enumerator variants both carry their elements in Items; any other type, or a null
    /// Items, is a protocol error.
    /// </summary>
    private static IReadOnlyList<RscVariant> Items(RscVariant value)
        => value.Type is RscType.Array or RscType.Enumerator && value.Items is { } items
            ? items
            : throw new RscProtocolException($"RSC: expected a list, got {value}.");

    /// <summary>
    /// Each element is converted to a byte, so an element above 255 makes Convert throw an
    /// OverflowException instead of being truncated.
    /// </summary>
    private static byte[] ErrorCodes(RscFrame frame)
        => Items(Result(frame, 0)).Select(v => Convert.ToByte(v.ToClrValue(), CultureInfo.InvariantCulture)).ToArray();

    private static uint UInt(RscFrame frame, int index)
        => Convert.ToUInt32(Result(frame, index).ToClrValue(), CultureInfo.InvariantCulture);

    /// <summary>Throws the data-access error a single-code confirmation reports.</summary>
    private static bool CheckCode(RscFrame frame, string operation)
    {
        // A confirmation with no values counts as success; otherwise the first value is the single
        // data-access code.
        if (frame.Values.Count == 0) return true;
        var code = Convert.ToByte(frame.Values[0].ToClrValue(), CultureInfo.InvariantCulture);
        if (code == 0) return true;
        // The byte is cast to RscDataAccessError for the message text; the raw code is kept on the
        // exception as well.
        var error = (RscDataAccessError)code;
        throw new RscRemoteException(code, $"{operation}: {error}", error);
    }

    /// <summary>
    /// Wraps a value as an Object variant holding one converted item, the shape the write struct's
    /// second field takes.
    /// </summary>
    private static RscVariant Boxed(object? value) => new(RscType.Object, Items: [RscVariant.From(value)]);

    /// <summary>
    /// In browse mode the provider and service name are not passed; only the method handle goes
    /// through InvokeBrowseUnderLockAsync under the lock the transaction already holds.
    /// </summary>
    private Task<T> InvokeAsync<T>(string service, ushort method, Action<RscWriter> arguments,
        Func<RscFrame, T> result, CancellationToken ct)
        => browse
            ? connection.InvokeBrowseUnderLockAsync(method, arguments, result, ct)
            : connection.InvokeAsync(RscServiceNames.Provider, service, method, arguments, result, ct);

    // ------------------------------------------------------------------ password authentication

    /// <summary>Logs in; returns the session's security token.</summary>
    public Task<uint> CreateSessionAsync(string user, string password, CancellationToken ct)
        => InvokeAsync(RscServiceNames.PasswordAuthentication, RscMethodHandles.PasswordAuthentication.CreateSession,
            w =>
            {
                w.WriteString(user);
                // The password is written with WriteSecureString, unlike the user name's plain
                // WriteString.
                w.WriteSecureString(password);
            },
            f =>
            {
                // Result 0 is the authentication status; anything other than None throws with
                // AuthenticationFailure and the status name, before the token at result 1 is read.
                var error = (RscAuthenticationError)Convert.ToInt32(Result(f, 0).ToClrValue(), CultureInfo.InvariantCulture);
                if (error != RscAuthenticationError.None)
                    throw new RscRemoteException((uint)RscError.AuthenticationFailure, $"Login failed: {error}");
                return UInt(f, 1);
            }, ct);

    /// <summary>
    /// The confirmation content is not examined; the task yields true once the invoke completes.
    /// </summary>
    public Task<bool> CloseSessionAsync(uint token, CancellationToken ct)
        => InvokeAsync(RscServiceNames.PasswordAuthentication, RscMethodHandles.PasswordAuthentication.CloseSession,
            w => w.Write(new RscVariant(RscType.Uint32, token)), _ => true, ct);

    // ------------------------------------------------------------------ data access

    public Task<RscReadItem[]> ReadAsync(string[] addresses, CancellationToken ct)
        => InvokeAsync(RscServiceNames.DataAccess, RscMethodHandles.DataAccess.Read,
            w => w.Write(Strings(addresses)), f => DecodeRead(f, addresses.Length), ct);

    /// <summary>Writes <c>{address, value}</c> pairs in one request; returns one error code per item.</summary>
    public Task<byte[]> WriteAsync(IReadOnlyList<RscWriteItem> items, CancellationToken ct)
        => InvokeAsync(RscServiceNames.DataAccess, RscMethodHandles.DataAccess.Write,
            w => w.Write(RscVariant.Sequence(WriteItemElement, items
                .Select(i => RscVariant.Struct(new RscVariant(RscType.Utf8String, i.Address), Boxed(i.Value)))
                .ToArray())),
            f =>
            {
                // One code per written item, in item order, so index i of the result belongs to
                // items[i]; a length mismatch throws.
                var codes = ErrorCodes(f);
                if (codes.Length != items.Count)
                    throw new RscProtocolException($"RSC: write returned {codes.Length} results for {items.Count} items.");
                return codes;
            }, ct);

    // ------------------------------------------------------------------ subscription

    public Task<uint> CreateSubscriptionAsync(int kind, CancellationToken ct)
        => InvokeAsync(RscServiceNames.Subscription, RscMethodHandles.Subscription.Create,
            w => w.Write(new RscVariant(RscType.Uint8, checked((byte)kind))), f => UInt(f, 0), ct);

    /// <summary>
    /// Adds the addresses to an existing subscription and returns one code per address in request
    /// order; a count mismatch throws as in WriteAsync.
    /// </summary>
    public Task<byte[]> AddVariablesAsync(uint id, string[] addresses, CancellationToken ct)
        => InvokeAsync(RscServiceNames.Subscription, RscMethodHandles.Subscription.AddVariables,
            w =>
            {
                w.Write(new RscVariant(RscType.Uint32, id));
                w.Write(Strings(addresses));
            },
            f =>
            {
                var codes = ErrorCodes(f);
                if (codes.Length != addresses.Length)
                    throw new RscProtocolException($"RSC: add-variables returned {codes.Length} results for {addresses.Length} addresses.");
                return codes;
            }, ct);

    /// <summary>Starts sampling at <paramref name="sampleRateMicroseconds"/>.</summary>
    public Task<bool> SubscribeAsync(uint id, ulong sampleRateMicroseconds, CancellationToken ct)
        => InvokeAsync(RscServiceNames.Subscription, RscMethodHandles.Subscription.Subscribe,
            w =>
            {
                w.Write(new RscVariant(RscType.Uint32, id));
                // The rate goes out as Uint64 microseconds, so 100 ms is 100000.
                w.Write(new RscVariant(RscType.Uint64, sampleRateMicroseconds));
            },
            f => CheckCode(f, "subscribe"), ct);

    /// <summary>Names and types of the subscribed variables, in the order <see cref="ReadValuesAsync"/> returns them.</summary>
    public Task<IReadOnlyList<RscVariableInfo>> GetVariableInfosAsync(uint id, CancellationToken ct)
        => InvokeAsync<IReadOnlyList<RscVariableInfo>>(RscServiceNames.Subscription, RscMethodHandles.Subscription.GetVariableInfos,
            w => w.Write(new RscVariant(RscType.Uint32, id)),
            f => Items(Result(f, 0)).Select(ToVariableInfo).ToList(), ct);

    public Task<RscReadItem[]> ReadValuesAsync(uint id, CancellationToken ct)
        => InvokeAsync(RscServiceNames.Subscription, RscMethodHandles.Subscription.ReadValues,
            w => w.Write(new RscVariant(RscType.Uint32, id)), f => DecodeReadItems(Result(f, 0)), ct);

    public Task<bool> DeleteSubscriptionAsync(uint id, CancellationToken ct)
        => InvokeAsync(RscServiceNames.Subscription, RscMethodHandles.Subscription.Delete,
            w => w.Write(new RscVariant(RscType.Uint32, id)), f => CheckCode(f, "delete subscription"), ct);

    private static RscVariableInfo ToVariableInfo(RscVariant entry)
    {
        // Entries need at least two fields; any further fields are ignored.
        if (entry.Type != RscType.Struct || entry.Items is not { Count: >= 2 } fields)
            throw new RscProtocolException("RSC: a variable info must be a {name, type} struct.");
        var name = Convert.ToString(fields[0].ToClrValue(), CultureInfo.InvariantCulture) ?? "";
        var type = fields[1].ToClrValue();
        // The type field may arrive as text or as a number; a number is named through RscDataType,
        // and one with no named member falls back to its decimal text.
        var typeName = type is string text
            ? text
            : Enum.GetName(typeof(RscDataType), Convert.ToUInt32(type, CultureInfo.InvariantCulture))
              ?? Convert.ToString(type, CultureInfo.InvariantCulture) ?? "";
        return new RscVariableInfo(name, typeName);
    }

    // ------------------------------------------------------------------ variable browse

    /// <summary>The root paths of the variable tree.</summary>
    public Task<string[]> GetRootsAsync(CancellationToken ct)
        => InvokeAsync(RscServiceNames.VariableBrowse, RscMethodHandles.VariableBrowse.GetRoots,
            _ => { }, f => Items(Result(f, 0)).Select(v => Convert.ToString(v.ToClrValue(), CultureInfo.InvariantCulture) ?? "").ToArray(), ct);

    /// <summary>The children of <paramref name="path"/>: <c>{name, typeName, hasChildren}</c> structs.</summary>
    public Task<IReadOnlyList<RscBrowseNode>> GetChildrenAsync(string path, CancellationToken ct)
        => InvokeAsync<IReadOnlyList<RscBrowseNode>>(RscServiceNames.VariableBrowse, RscMethodHandles.VariableBrowse.GetChildren,
            w => w.WriteString(path),
            f => Items(Result(f, 0)).Select(v =>
            {
                if (v.Type != RscType.Struct || v.Items is not { Count: >= 2 } fields)
                    throw new RscProtocolException("RSC: a browse node must be a {name, type, hasChildren} struct.");
                var name = Convert.ToString(fields[0].ToClrValue(), CultureInfo.InvariantCulture) ?? "";
                var typeName = Convert.ToString(fields[1].ToClrValue(), CultureInfo.InvariantCulture) ?? "";
                // HasChildren is true only when a third field exists and holds boolean true;
                // otherwise BrowseAllAsync records the node as a leaf.
                var hasChildren = fields.Count > 2 && fields[2].ToClrValue() is true;
                return new RscBrowseNode(name, typeName, hasChildren);
            }).ToList(), ct);

    /// <summary>Walks the whole tree depth-first and returns every leaf variable with its full path.</summary>
    public async Task<List<RscBrowseItem>> BrowseAllAsync(CancellationToken ct)
    {
        var result = new List<RscBrowseItem>();
        // A stack of (path, depth) drives the depth-first walk; each pop costs one GetChildren
        // exchange.
        var pending = new Stack<(string Path, int Depth)>();
        // Roots are pushed in reverse so the first root is popped and walked first.
        foreach (var root in (await GetRootsAsync(ct).ConfigureAwait(false)).Reverse())
            pending.Push((root, 0));
        while (pending.Count > 0)
        {
            // Cancellation is checked once per node, between exchanges.
            ct.ThrowIfCancellationRequested();
            var (path, depth) = pending.Pop();
            var children = await GetChildrenAsync(path, ct).ConfigureAwait(false);
            // Children are scanned last to first so containers pop in their listed order; leaves
            // are added in reverse, which the final sort evens out.
            for (var i = children.Count - 1; i >= 0; i--)
            {
                var child = children[i];
                // An empty parent yields the bare child name; a parent ending in '/' such as
                // "Arp.Plc.Eclr/" appends directly, giving "Arp.Plc.Eclr/Main", and below that
                // members join with '.', giving "Arp.Plc.Eclr/Main.x".
                var full = JoinPath(path, child.Name);
                if (child.HasChildren)
                {
                    // Roots have depth 0, so containers up to depth 15 are followed; a container
                    // at depth 16 is never pushed and its whole subtree, leaves included, is
                    // absent from the result.
                    if (depth + 1 < MaxBrowseDepth) pending.Push((full, depth + 1));
                }
                else
                {
                    // Only nodes without children become items; containers themselves are never
                    // returned.
                    result.Add(new RscBrowseItem(full, child.TypeName));
                }
            }
        }
        // The ordinal sort makes the output independent of traversal order and culture.
        result.Sort((a, b) => string.CompareOrdinal(a.FullPath, b.FullPath));
        return result;
    }

    /// <summary>Component roots end in '/' ("Arp.Plc.Eclr/"); below them members are joined with '.'.</summary>
    private static string JoinPath(string parent, string child)
        => parent.Length == 0 ? child : parent.EndsWith('/') ? parent + child : parent + "." + child;
}

/// <summary>One child returned by VariableBrowse.GetChildren.</summary>
internal sealed record RscBrowseNode(string Name, string TypeName, bool HasChildren);

/// <summary>One browsed leaf variable: its full instance path and its type name.</summary>
internal sealed record RscBrowseItem(string FullPath, string TypeName);
