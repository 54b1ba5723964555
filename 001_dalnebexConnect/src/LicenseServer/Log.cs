/*
 * Keeps recent log output in memory for later reading, and holds the server's ES256 signing key.
 * LicenseServerLog is a logging provider whose loggers append timestamped lines to one shared
 * queue kept near 500 entries. Read returns every line, or only lines newer than a period that
 * LicenseLogPeriod turns from text such as "15m" into a TimeSpan. ServerSigningKey loads or
 * creates a P-256 key file in a given directory and checks it. It then exposes the public half as
 * a JWK, matches it against a floating token's server key and signs three-part tokens carrying
 * that token's pool ID.
 */
namespace dalnebex.Connect.LicenseServer;

using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Extensions.Logging;

public sealed class LicenseServerLog : ILoggerProvider
{
  /// <summary>
  /// Shared by every Logger this provider creates; once it holds more than 500 lines, the oldest
  /// are dropped from the front.
  /// </summary>
  private readonly ConcurrentQueue<string> lines = new();
  public string[] Read(string since = null)
  {
    var snapshot = lines.ToArray();
    if (since == null) return snapshot;
    // A period of "15m" puts the floor 15 minutes before now; malformed text makes Parse throw
    // ArgumentException.
    var floor = DateTimeOffset.UtcNow - LicenseLogPeriod.Parse(since);
    return snapshot.Where(line =>
    {
      // The timestamp is everything before the first space; a line whose prefix does not parse is
      // left out of a filtered result.
      int space = line.IndexOf(' ');
      return space > 0 && DateTimeOffset.TryParse(line.Substring(0, space), out var when) && when >= floor;
    }).ToArray();
  }
  public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);
  public void Dispose() { }

  private sealed class Logger : ILogger
  {
    private readonly LicenseServerLog owner;
    private readonly string category;
    public Logger(LicenseServerLog owner, string category) { this.owner = owner; this.category = category; }
    public IDisposable BeginScope<TState>(TState state) => null;
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
      if (!IsEnabled(logLevel)) return;
      var queue = owner.lines;
      // The fixed UTC format with a trailing Z gives the timestamp prefix that Read parses back.
      queue.Enqueue($"{DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {logLevel} {category}: {formatter(state, null)}");
      while (owner.lines.Count > 500) owner.lines.TryDequeue(out _);
    }
  }
}

public static class LicenseLogPeriod
{
  public static TimeSpan Parse(string value)
  {
    int n;
    if (value.Length < 2 || !int.TryParse(value.Substring(0, value.Length - 1), out n) || n < 1) throw new ArgumentException("Invalid log period.");
    // The last character is the unit: "90s" gives 90, "2h" gives 7200, and any other unit gives 0,
    // which is rejected below.
    long seconds = value[value.Length - 1] switch { 's' => n, 'm' => (long)n * 60, 'h' => (long)n * 3600, 'd' => (long)n * 86400, _ => 0 };
    // 604800 seconds is seven days, so "7d" passes and "8d" (691200) throws.
    if (seconds <= 0 || seconds > 604800) throw new ArgumentException("Invalid log period.");
    return TimeSpan.FromSeconds(seconds);
  }
}

public sealed class ServerSigningKey : IDisposable
{
  private readonly System.Security.Cryptography.ECDsa key;
  public System.Text.Json.JsonElement PublicJwk { get; }
  public ServerSigningKey(string directory)
  {
    key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
    string path = System.IO.Path.Combine(directory, "server-signing-key");
    // An existing file is read as PEM; otherwise the new key is written there as PKCS#8 PEM, and
    // the temporary byte copy is zeroed even if the write fails.
    if (System.IO.File.Exists(path)) key.ImportFromPem(System.IO.File.ReadAllText(path));
    else
    {
      byte[] pem = System.Text.Encoding.UTF8.GetBytes(key.ExportPkcs8PrivateKeyPem());
      try { LicenseServerFiles.WritePrivate(path, pem); }
      finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(pem); }
    }
    var parameters = key.ExportParameters(includePrivateParameters: true);
    // An imported file can hold a key on another curve, so the size and curve OID are checked
    // whichever way the key was obtained.
    if (key.KeySize != 256 || parameters.Curve.Oid.Value != System.Security.Cryptography.ECCurve.NamedCurves.nistP256.Oid.Value) throw new System.Security.Cryptography.CryptographicException("Server signing key must be a P-256 key.");
    if (parameters.D?.Length != 32) throw new System.Security.Cryptography.CryptographicException("Server signing private key is invalid.");
    System.Security.Cryptography.CryptographicOperations.ZeroMemory(parameters.D);
    PublicJwk = System.Text.Json.JsonSerializer.SerializeToElement(new { kty = "EC", crv = "P-256", x = dalnebex.Connect.Licensing.Es256TokenVerifier.Encode(parameters.Q.X), y = dalnebex.Connect.Licensing.Es256TokenVerifier.Encode(parameters.Q.Y) });
  }
  internal bool Covers(dalnebex.Connect.Licensing.FloatingToken floating)
  {
    // True only when the token's server key converts to PEM and that text equals this key's
    // SubjectPublicKeyInfo PEM exactly.
    string pem; return dalnebex.Connect.Licensing.FloatingTokenValidator.TryPublicKey(floating.Claims.ServerKey.Value, out pem) && pem == key.ExportSubjectPublicKeyInfoPem();
  }
  internal string Sign(dalnebex.Connect.Licensing.FloatingToken floating, string type, System.Collections.Generic.Dictionary<string, object> claims)
  {
    var header = new { alg = "ES256", typ = type, pool_id = floating.PoolId };
    string unsigned = dalnebex.Connect.Licensing.Es256TokenVerifier.Encode(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(header)) + "." + dalnebex.Connect.Licensing.Es256TokenVerifier.Encode(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(claims, RawJsonOptions));
    // The IEEE P1363 format gives the fixed 64-byte r||s signature that ES256 uses, rather than
    // DER.
    byte[] raw = key.SignData(System.Text.Encoding.ASCII.GetBytes(unsigned), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    return unsigned + "." + dalnebex.Connect.Licensing.Es256TokenVerifier.Encode(raw);
  }
  static readonly System.Text.Json.JsonSerializerOptions RawJsonOptions = new()
  {
    Converters = { new RawProductConverter() },
  };
  public void Dispose() => key.Dispose();
  /// <summary>
  /// Writes JsonElement claim values verbatim, so their JSON text is signed exactly as given;
  /// reading is not supported.
  /// </summary>
  private sealed class RawProductConverter : System.Text.Json.Serialization.JsonConverter<System.Text.Json.JsonElement>
  {
    public override System.Text.Json.JsonElement Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options) =>
      throw new NotSupportedException();

    public override void Write(System.Text.Json.Utf8JsonWriter writer, System.Text.Json.JsonElement value, System.Text.Json.JsonSerializerOptions options) =>
      writer.WriteRawValue(value.GetRawText());
  }
}
