/*
 * Runs a Modbus TCP server that exposes configured signals to Modbus clients and keeps them in
 * step with the SignalStore. ConnectAsync validates the settings and compiles signals into two
 * groups. Write tags are pushed from the store into the server's registers under the server lock,
 * and only when ShouldWriteToPlc holds. Read tags are indexed by register kind and start offset
 * and are filled from client writes. The RegistersChanged and CoilsChanged handlers decode changed
 * values into name/value batches on an unbounded channel, which ProcessAsync drains into the
 * store. DisconnectAsync unsubscribes from the store and tears down the server and relay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using FluentModbus;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Modbus;

namespace dalnebex.Connect.Workers
{
  public sealed class ModbusServerWorker : WorkerBase
  {
    /// <summary>
    /// Every register-space lookup in this class uses this unit id.
    /// </summary>
    private const byte UnitId = 0;
    private ModbusUnitRelay _relay;

    private readonly InterfaceConfig      _config;
    private readonly SignalStore          _store;
    private readonly ILogger<ModbusServerWorker> _logger;
    private ModbusTcpServer _server;
    /// <summary>
    /// Created at construction so the change handlers always have a writer, and replaced on each
    /// connect so batches left over from an earlier session are not carried over.
    /// </summary>
    private Channel<Dictionary<string, object>> _inbound = NewInbound();
    private int _port;
    private ModbusWordOrder _wordOrder;

    /// <summary>
    /// Tags whose resolved direction contains "Write"; their store values are copied into the
    /// server's address space.
    /// </summary>
    private readonly List<CompiledTag> _writeItems = new();
    /// <summary>
    /// Keyed by the tag's first register, so several tags sharing a start address all receive the
    /// decoded value.
    /// </summary>
    private readonly Dictionary<(ModbusRegisterKind kind, int offset), List<CompiledTag>> _readItemsByAddress = new();

    /// <summary>
    /// Set once and never reset here, so the disabled-forwarding warning is logged at most once per
    /// worker instance.
    /// </summary>
    private bool _writeGateWarned;

    public ModbusServerWorker(InterfaceConfig config, SignalStore store, ILogger<ModbusServerWorker> logger) : base(logger)
    {
      _config = config;
      _store  = store;
      _logger = logger;
    }

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    public override string WorkerName => "Modbus-" + _config.Id;

    internal ModbusTcpServer ServerForTest => _server;

    /// <summary>
    /// Needs both the configuration flag and the write seat; either one missing blocks every
    /// store-to-server write.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    /// <summary>
    /// Null while no server exists, i.e. before connect and after disconnect.
    /// </summary>
    public override object StatusDetails => _server == null ? null : new { _port, conns = _relay?.ConnectionCount ?? 0 };

    protected override Task ConnectAsync(CancellationToken ct)
    {
      var mb = _config.Modbus ?? throw new Exception(WorkerName + ": Modbus-Settings fehlen!");
      if (mb.Transport == ModbusTransport.Rtu)
        throw new Exception(WorkerName + ": RTU (Programming-Port) noch nicht unterstuetzt - nutzen Sie TCP.");

      _wordOrder = mb.WordOrder;
      // Any port of zero or below falls back to 502.
      _port = mb.Port > 0 ? mb.Port : 502;
      CompileSignals();

      System.Net.IPEndPoint ep;
      if (string.IsNullOrWhiteSpace(mb.Host) || mb.Host == "0.0.0.0") ep = new System.Net.IPEndPoint(System.Net.IPAddress.Any, _port);
      else if (System.Net.IPAddress.TryParse(mb.Host, out var ip)) ep = new System.Net.IPEndPoint(ip, _port);
      else throw new Exception($"{WorkerName}: Modbus-Host muss eine IP-Adresse sein (nicht {mb.Host}) - kein DNS-Aufloesen waehrend des Start-Worker-Threads.");
      _inbound = NewInbound();

      _server = CreateServer();
      _server.RegistersChanged += OnRegistersChanged;
      _server.CoilsChanged     += OnCoilsChanged;
      ep = new System.Net.IPEndPoint(dalnebex.Connect.Core.ListenerBinding.Apply(ep.Address), ep.Port);
      _relay = new ModbusUnitRelay(ep, _logger);
      _relay.Start();
      // Eigener Accept-Pfad statt StartListener: FluentModbus zeigt dabei immer den
      // rohen Loopback-Peer als Gegenstelle (Status-Anzeige), Unit-Topologie + Berechtigung im Relay.
      _server.Start(_relay, useEvents: true);

      // Initial values are written under the server lock; tags with no stored initial value, or a
      // null one, keep the register defaults.
      lock (_server.Lock)
        foreach (var ct_ in _writeItems)
          if (ShouldWriteToPlc && _store.TryGetInitialWrite(ct_.Name, out var iv) && iv != null)
            WriteTagToServer(ct_, iv);

      _logger.LogInformation("{M}: Modbus-Server {E} bereit, {N} Write- / {R} Read-Tags.", WorkerName, ep, _writeItems.Count, _readItemsByAddress.Values.Sum(l => l.Count));
      return Task.CompletedTask;
    }

    internal void CompileSignalsForTest()
    {
      _server ??= CreateServer();
      CompileSignals();
    }

    private ModbusTcpServer CreateServer()
    {
      // EnableRaisingEvents must be on, otherwise RegistersChanged and CoilsChanged would not
      // fire.
      var s = new ModbusTcpServer(_logger, exposeMetrics: true);
      s.EnableRaisingEvents = true;
      return s;
    }

    /// <summary>
    /// SingleReader fits because ProcessAsync is the only consumer.
    /// </summary>
    private static Channel<Dictionary<string, object>> NewInbound()
      => Channel.CreateUnbounded<Dictionary<string, object>>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// Clears earlier tags and store subscriptions first, so compiling again on reconnect does not
    /// duplicate them.
    /// </summary>
    private void CompileSignals()
    {
      _writeItems.Clear();
      _readItemsByAddress.Clear();
      ClearStoreSubscriptions();
      var issues = new List<SignalIssue>();

      foreach (var sig in _config.Signals)
      {
        string dir = SignalDirection.Resolve(sig.Type, sig.ProtocolAddress, sig.DataType);
        // Registered before address validation, so signals with bad addresses still exist in the
        // store with their default value.
        _store.Register(sig.Name, dir, SignalValues.Default(dir), false);

        if (!ModbusAddress.TryParse(sig.ProtocolAddress, out var addr, out var err))
        {
          _logger.LogWarning("{M}: Signal {S} - ungueltige Modbus-Adresse '{A}' ({E}) - Signal wird ignoriert.", WorkerName, sig.Name, sig.ProtocolAddress, err);
          issues.Add(new SignalIssue(sig.Name, SignalIssueKind.AddressInvalid, err));
          continue;
        }

        // Example: a coil with no DataType becomes "Bool", and an analog holding register with no
        // DataType becomes "Float".
        string dt = string.IsNullOrWhiteSpace(sig.DataType) ? DefaultDataType(addr, dir) : sig.DataType.Trim();
        var tag = new CompiledTag { Name = sig.Name, DataType = dt, Address = addr };

        if (dir.Contains("Write", StringComparison.OrdinalIgnoreCase))
        {
          _writeItems.Add(tag);
          StoreUnsubscribes.Add(_store.Subscribe(sig.Name, v => OnPlcInputChanged(tag, v)));
        }
        else if (addr.Kind == ModbusRegisterKind.Holding || addr.Kind == ModbusRegisterKind.Coil)
        {
          if (!_readItemsByAddress.TryGetValue((addr.Kind, addr.Offset), out var slot))
            _readItemsByAddress[(addr.Kind, addr.Offset)] = slot = new();
          slot.Add(tag);
        }
        else
        {
          _logger.LogWarning("{M}: Signal {S} Adresse {A} ({K}) ist ReadOnly-Bereich - nur HoldingRegister/Coil1 sind vom Modbus-Server aus schreibbar. Signal wird ignoriert.",
                             WorkerName, sig.Name, sig.ProtocolAddress, addr.Kind);
          issues.Add(new SignalIssue(sig.Name, SignalIssueKind.ConfigConflict, $"{addr.Kind} is read-only for Modbus clients; only holding registers and coils can be written."));
        }
      }
      SetSignalIssues(issues);
    }

    /// <summary>
    /// Runs on store changes; it reads _server once into a local so a disconnect that nulls the
    /// field mid-call does not matter.
    /// </summary>
    private void OnPlcInputChanged(CompiledTag tag, object value)
    {
      var s = _server;
      if (s == null) return;
      if (!ShouldWriteToPlc)
      {
        if (!_writeGateWarned) { _writeGateWarned = true; _logger.LogWarning("{M}: WebInputs sind gemappt, aber Option \"WebInputs an PLC leiten\" ist aus - Werte werden NICHT zum PLC geschrieben.", WorkerName); }
        return;
      }
      try { lock (s.Lock) WriteTagToServer(tag, value); }
      catch (Exception ex) { _logger.LogWarning(ex, "{M}: WebInput {T} konnte nicht in den Modbus-Adressraum geschrieben werden.", WorkerName, tag.Name); }
    }

    private void WriteTagToServer(CompiledTag tag, object value)
    {
      var s = _server;
      var ad = tag.Address;
      // Coils and discrete inputs take a single bit, converted through ToBool.
      if (ad.Kind == ModbusRegisterKind.Coil) { s.GetCoils(UnitId).Set(ad.Offset, ToBool(value)); return; }
      if (ad.Kind == ModbusRegisterKind.DiscreteInput) { s.GetDiscreteInputs(UnitId).Set(ad.Offset, ToBool(value)); return; }

      var span = ad.Kind == ModbusRegisterKind.Holding ? s.GetHoldingRegisters(UnitId) : s.GetInputRegisters(UnitId);
      // For a bit inside a word, the codec gets the current register contents rather than zeros,
      // and the result is written back as one register.
      bool bitInWord = string.Equals(tag.DataType, "Bool", StringComparison.OrdinalIgnoreCase) && ad.Bit.HasValue;
      if (bitInWord)
      {
        var rb = new ushort[] { (ushort)span.GetBigEndian(ad.Offset) };
        if (!ModbusValueCodec.TryWriteValue(rb, tag.DataType, _wordOrder, ad.Bit, value, out var e0)) { _logger.LogWarning("{M}: WebInput {T} write: {E}", WorkerName, tag.Name, e0); return; }
        span.SetBigEndian(ad.Offset, (short)rb[0]);
        return;
      }

      // Multi-register values are written to consecutive offsets; with a span of 2 at offset 10,
      // registers 10 and 11 are set. The cast to short keeps the same 16 bits for SetBigEndian.
      int regSpan = ModbusValueCodec.RegisterSpan(tag.DataType);
      ushort[] buf = new ushort[regSpan];
      if (!ModbusValueCodec.TryWriteValue(buf, tag.DataType, _wordOrder, ad.Bit, value, out var err)) { _logger.LogWarning("{M}: WebInput {T} write: {E}", WorkerName, tag.Name, err); return; }
      for (int i = 0; i < regSpan; i++) span.SetBigEndian(ad.Offset + i, (short)buf[i]);
    }

    private void OnRegistersChanged(object sender, RegistersChangedEventArgs e)
    {
      try
      {
        if (_server == null) return;
        if (_readItemsByAddress.Count == 0) return;
        var span = _server.GetHoldingRegisters(UnitId);
        Dictionary<string, object> batch = new();

        // For each changed register r, tags starting at r or r-1 are checked so that a
        // two-register value whose second word changed is decoded too.
        foreach (int r in e.Registers)
        {
          for (int addr = r; addr >= r - 1 && addr >= 0; addr--)
          {
            if (!_readItemsByAddress.TryGetValue((ModbusRegisterKind.Holding, addr), out var list))
              continue;

            foreach (var tag in list)
            {
              int span2 = ModbusValueCodec.RegisterSpan(tag.DataType);
              // Skips tags that end before r. Example: r = 11, tag at 10 with span 2 covers 10–11
              // and is decoded; tag at 10 with span 1 ends at 10 and is skipped.
              if ((addr + span2 - 1) < r) continue;

              ushort[] raw = new ushort[span2];
              for (int i = 0; i < span2; i++) raw[i] = (ushort)span.GetBigEndian(addr + i);

              // Keyed by name, so a tag touched by several changed registers appears once in the
              // batch.
              batch[tag.Name] = ModbusValueCodec.ReadValue(raw, 0, tag.DataType, _wordOrder, tag.Address.Bit);
            }
          }
        }

        if (batch.Count > 0)
        {
          // The channel is unbounded, so TryWrite does not drop the batch for lack of space.
          _inbound.Writer.TryWrite(batch);
        }
      }
      catch (Exception ex)
      {
        // Decode failures are logged instead of being thrown out of the server's event handler.
        _logger.LogWarning(ex, "{M}: ModbusServerWorker -  RegisterChanged update", WorkerName)
        ;
      }
    }

    private void OnCoilsChanged(object sender, CoilsChangedEventArgs e)
    {
      try
      {
        if (_server == null) return;
        if ( _readItemsByAddress.Count == 0) return;
        var span = _server.GetCoils(UnitId);
        Dictionary<string, object> batch = new();

        // Only coils that have read tags at exactly that offset produce values.
        foreach (int coil in e.Coils)
        {
          if (!_readItemsByAddress.TryGetValue((ModbusRegisterKind.Coil, coil), out var list))
            continue;

          foreach (var tag in list)
          {
            batch[tag.Name] = span.Get(coil);
          }
        }

        if (batch.Count > 0)
        {
          _inbound.Writer.TryWrite(batch);
        }
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "{W}: Modbus-Server coil update", WorkerName);
      }
    }


    protected override async Task ProcessAsync(CancellationToken ct)
    {
      // Waits for one batch, then merges everything already queued so the store gets a single
      // SetMany; later values overwrite earlier ones for the same name.
      var batch = await _inbound.Reader.ReadAsync(ct);
      while (_inbound.Reader.TryRead(out var more))
        foreach (var kv in more) batch[kv.Key] = kv.Value;
      _store.SetMany(batch);
    }

    protected override Task DisconnectAsync()
    {
      // Unsubscribing first stops store changes from reaching a server that is being stopped.
      ClearStoreSubscriptions();
      if (_server != null)
      {
        // Handlers are detached before Stop so no decode runs during teardown.
        _server.RegistersChanged -= OnRegistersChanged;
        _server.CoilsChanged     -= OnCoilsChanged;
        // Each step is wrapped separately so that one failure does not prevent the remaining
        // cleanup.
        try { _server.Stop(); } catch { /* best effort */ }
        try { _relay?.Dispose(); } catch { /* best effort */ }
        _relay = null;
        try { _server.Dispose(); } catch { /* best effort */ }
        // Nulling the field lets the handlers and StatusDetails see that the server is stopped.
        _server = null;
      }
      return Task.CompletedTask;
    }

    /// <summary>
    /// Coils and discrete inputs are always Bool; otherwise the direction text decides, with
    /// "Output" checked before "Analog" and Int as the fallback.
    /// </summary>
    private static string DefaultDataType(ModbusAddress addr, string wireType)
    {
      if (addr.Kind == ModbusRegisterKind.Coil || addr.Kind == ModbusRegisterKind.DiscreteInput) return "Bool";
      if (wireType.Contains("Output", StringComparison.OrdinalIgnoreCase)) return "Bool";
      if (wireType.Contains("Analog", StringComparison.OrdinalIgnoreCase)) return "Float";
      return "Int";
    }

    private static object DefaultValueForDataType(string dataType)
    {
      if (dataType.Equals("Bool", StringComparison.OrdinalIgnoreCase)) return false;
      if (dataType.Equals("Float", StringComparison.OrdinalIgnoreCase)) return 0f;
      return 0;
    }

    /// <summary>
    /// Numeric values are true when non-zero; any other type goes through Convert.ToBoolean, which
    /// may throw, and that exception is caught by the calling write path.
    /// </summary>
    private static bool ToBool(object v) => v switch { bool b => b, int i => i != 0, long l => l != 0, float f => f != 0, double d => d != 0, _ => Convert.ToBoolean(v) };

    /// <summary>
    /// A signal reduced to what the read and write paths need: store name, effective data type and
    /// parsed address.
    /// </summary>
    internal sealed class CompiledTag { public string Name = ""; public string DataType = ""; public ModbusAddress Address; }
  }
}
