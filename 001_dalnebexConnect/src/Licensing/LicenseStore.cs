/*
 * Keeps a signed license token, an optional masked key suffix, a customer registration record and
 * a clock high-water mark in one directory, and exposes them through an immutable snapshot. Every
 * change goes through RunTransaction. It takes a cross-process mutation lock, then the in-process
 * lock, reloads all state from disk, runs the operation and publishes a new snapshot that readers
 * pick up with Volatile.Read. Validation checks an ES256 signature against the configured public
 * keys and parses the payload claims. When the token lists fingerprint components, it also
 * compares them with this machine's hardware fingerprint. The effective time never drops below the
 * last persisted time, so setting the system clock back does not move it backwards.
 */
using System;
using System.Buffers;
using System.IO;
using System.Collections.Immutable;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Licensing;

public sealed partial class LicenseStore
{
    private const string ExpectedIssuer = "portal.vendor.example";
    private const string ExpectedAudience = "rv-connect";
    private const string ExpectedType = "rv-connect-license+jws";
    private readonly ILogger<LicenseStore> logger; private readonly ILicenseClock clock;
    private readonly System.Collections.Generic.IReadOnlyDictionary<string,string> publicKeys;
    private readonly HardwareFingerprint hardwareFingerprint;
    /// <summary>
    /// The ThreadStatic inTransaction flag is set per thread by RunTransaction; it rejects nested
    /// transactions and lets the Locked writers insist on running inside one. claims, error,
    /// maskedKey and the registration fields are working state guarded by sync, snapshot is the
    /// copy that readers see, and persisted holds the clock high-water mark.
    /// </summary>
    private readonly string licensePath,statePath,maskedKeyPath,registrationPath; private readonly object sync=new(); [ThreadStatic] private static bool inTransaction; private LicenseRegistrationState? registration; private string? registrationError; private LicenseClaims? claims; private string? error; private string? maskedKey; private LicenseStoreSnapshot snapshot=new(null,null,null,null,null); private PersistentLicenseState persisted=new();
    /// <summary>
    /// TransactionSuccess wraps whatever claims are loaded at the moment it is read, so an
    /// operation returns it only after setting claims.
    /// </summary>
    public LicenseStoreSnapshot Snapshot => Volatile.Read(ref snapshot); internal Action<string>? TransactionHookForTest { get; set; } internal Action? WindowsTokenAclHookForTest { get; set; } internal LicenseRegistrationState? RegistrationLocked=>registration; internal LicenseClaims? TransactionClaims=>claims; internal LicenseValidationResult TransactionSuccess=>new(true,claims,null);
    /// <summary>
    /// All four files share one directory, and RunTransaction also uses that directory as the
    /// location of the cross-process mutation lock.
    /// </summary>
    public LicenseStore(ILogger<LicenseStore> logger, ILicenseClock? clock=null, string? directory=null, System.Collections.Generic.IReadOnlyDictionary<string,string>? publicKeys=null, HardwareFingerprint? hardwareFingerprint=null) { this.logger=logger; this.clock=clock??new SystemLicenseClock(); this.publicKeys=publicKeys??LicensePublicKeyPin.CompiledPublicKeys(); this.hardwareFingerprint=hardwareFingerprint??new HardwareFingerprint(HardwareInfoProviderFactory.CreateForOs()); var dir=directory??ResolveDefaultDirectory(); licensePath=Path.Combine(dir,LicensePathNames.License); statePath=Path.Combine(dir,LicensePathNames.ClockState); maskedKeyPath=Path.Combine(dir,LicensePathNames.MaskedKey); registrationPath=Path.Combine(dir,LicensePathNames.Registration); }
    public string LicensePath=>licensePath; public string? MaskedKey=>Snapshot.MaskedKey; public LicenseClaims? Claims=>Snapshot.Claims; public string? Error=>Snapshot.Error;

    /// <summary>
    /// Loads clock state and the stored files, advances the effective time using the loaded token's
    /// sign date, and publishes before any import. A null or whitespace importPath returns
    /// Unchanged. Otherwise a lock timeout maps to Busy and any other failed import maps to Failed.
    /// </summary>
    public LicenseStoreInitializationResult Initialize(string? importPath=null, CancellationToken cancellationToken=default, TimeSpan? mutationTimeout=null) { lock(sync) { LoadPersistedStateLocked(); ReloadLocked(); EffectiveNow(claims?.SignDate); PublishLocked(); } if(string.IsNullOrWhiteSpace(importPath))return new LicenseStoreInitializationResult(LicenseStoreInitializationKind.Unchanged,null); var imported=RunTransaction(()=>ImportTokenFileLocked(importPath),mutationTimeout,cancellationToken); if(!imported.IsValid){ if(imported.Error==LicenseValidationResult.MutationTimeoutError)return new LicenseStoreInitializationResult(LicenseStoreInitializationKind.Busy,imported.Error); return new LicenseStoreInitializationResult(LicenseStoreInitializationKind.Failed,imported.Error); } return new LicenseStoreInitializationResult(LicenseStoreInitializationKind.Imported,null); }
    /// <summary>
    /// The flag is set before the lock is acquired and cleared in finally, so a failed acquire
    /// cannot leave it set. The default wait is five seconds, and a null lock means timeout. The
    /// reload runs first so the operation sees what other processes wrote. If the mask did not
    /// match the loaded token, its file is deleted. On an IO or access failure the reload throws
    /// away half-applied in-memory changes. The effective time is advanced only after both locks
    /// are released, because GetEffectiveNow takes sync again.
    /// </summary>
    internal LicenseValidationResult RunTransaction(Func<LicenseValidationResult> operation, TimeSpan? timeout=null, CancellationToken cancellationToken=default) { if(inTransaction)throw new InvalidOperationException("License transactions must not be nested."); inTransaction=true; LicenseValidationResult result; try { using var mutation=LicenseStoreMutationLock.Acquire(Path.GetDirectoryName(licensePath)!,timeout??TimeSpan.FromSeconds(5),cancellationToken); if(mutation==null)return LicenseValidationResult.Invalid(LicenseValidationResult.MutationTimeoutError); lock(sync){ try{ ReloadLocked(); if(maskedKey==null) File.Delete(maskedKeyPath); TransactionHookForTest?.Invoke("after-reload"); result=operation(); TransactionHookForTest?.Invoke("before-publish"); PublishLocked(); } catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){ ReloadLocked(); error=JsonStoreError; PublishLocked(); logger.LogWarning(exception,"dalnebex.Connect license transaction failed; in-memory state was discarded and the persisted store was reloaded."); result=LicenseValidationResult.Invalid(error); } } } catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){ logger.LogWarning(exception,"dalnebex.Connect could not acquire the cross-process license transaction lock."); return LicenseValidationResult.Invalid(JsonStoreError); } finally { inTransaction=false; } if(result.IsValid&&result.Claims!=null)GetEffectiveNow(result.Claims.SignDate); return result; }
    /// <summary>
    /// All five fields go into one new snapshot object, so a reader never sees claims from one
    /// state paired with an error or mask from another.
    /// </summary>
    private void PublishLocked()=>Volatile.Write(ref snapshot,new LicenseStoreSnapshot(claims,maskedKey,error,registration,registrationError));
    /// <summary>
    /// LoadStateLocked must run before LoadMaskedKeyLocked, because the mask is accepted only for
    /// the token id just loaded. A missing registration file leaves registration null with no
    /// error. A RequestId shorter than 32 characters, an email that does not parse, or a default
    /// StartedAt is turned into a JsonException so it takes the same recovery path as unreadable
    /// JSON.
    /// </summary>
    private void ReloadLocked() { claims=null;error=null;maskedKey=null;registration=null;registrationError=null; LoadStateLocked(); LoadMaskedKeyLocked(); try { var raw=ReadSharedText(registrationPath); if(raw==null)return; registration=JsonSerializer.Deserialize<LicenseRegistrationState>(raw); if(registration==null||string.IsNullOrWhiteSpace(registration.RequestId)||registration.RequestId.Length<32||!System.Net.Mail.MailAddress.TryCreate(registration.Email,out _)||registration.StartedAt==default)throw new JsonException(); } catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or JsonException){ registration=null; registrationError="The local customer registration state is unavailable and will be retried from signed portal evidence."; logger.LogWarning(exception,"dalnebex.Connect customer registration state could not be loaded; automatic reconciliation remains enabled."); } }
    /// <summary>
    /// Passing null deletes the registration file instead of writing an empty record. The in-memory
    /// copy is set only after the file operation succeeds.
    /// </summary>
    internal void SaveRegistrationLocked(LicenseRegistrationState? value) { if(!inTransaction)throw new InvalidOperationException("Registration state requires a license transaction."); if(value==null)File.Delete(registrationPath); else AtomicWrite(registrationPath,JsonSerializer.Serialize(value)); registration=value;registrationError=null; }
    /// <summary>
    /// Removes whatever license is loaded, without checking its token id.
    /// </summary>
    public bool RemoveLicense()=>RemoveLicense(null).IsValid;
    /// <summary>
    /// With an expected id, removal proceeds only if it equals the loaded token id; no loaded token
    /// compares as an empty string. Registration state is left as it is.
    /// </summary>
    public LicenseValidationResult RemoveLicense(string? expectedTokenId) => RunTransaction(()=>{ if(expectedTokenId!=null && (claims?.TokenId??string.Empty)!=expectedTokenId)return LicenseValidationResult.Invalid("Only the active dalnebex.Connect license can be removed."); File.Delete(licensePath);File.Delete(maskedKeyPath);claims=null;error=null;maskedKey=null;return TransactionSuccess; });
    /// <summary>
    /// The stored format is "tid:" followed by the token id, a colon and the suffix, split at the
    /// last colon. For example, "tid:abc:1234" gives sep 7, token id "abc" and suffix "1234".
    /// sep&gt;4 requires a non-empty token id, and sep&lt;Length-1 requires a non-empty suffix.
    /// With no loaded claims the mask is always null.
    /// </summary>
    private void LoadMaskedKeyLocked() { try { var raw=ReadSharedText(maskedKeyPath)?.Trim(); var sep=raw?.LastIndexOf(':')??-1; maskedKey=claims!=null&&raw!=null&&raw.StartsWith("tid:",StringComparison.Ordinal)&&sep>4&&raw[4..sep]==claims.TokenId&&sep<raw.Length-1?raw[(sep+1)..]:null; } catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){ maskedKey=null; } }
    public LicenseValidationResult ImportToken(string token)=>ImportActivation(token,null);
    public LicenseValidationResult ImportActivation(string token,string? maskedKey=null)=>RunTransaction(()=>ImportTokenLocked(token,maskedKey));

    /// <summary>
    /// Runs the import only if, after the in-transaction reload, the loaded token id still equals
    /// expectedTokenId. This rejects completion when another process replaced the license in the
    /// meantime.
    /// </summary>
    internal LicenseValidationResult ImportCustomerActivation(string token,string mask,string expectedTokenId,Action<LicenseClaims>? beforePersist=null) => RunTransaction(()=>claims?.TokenId==expectedTokenId?ImportTokenLocked(token,mask,beforePersist):LicenseValidationResult.Invalid("License changed concurrently; registration was not completed."));
    /// <summary>
    /// A failed validation records the error but keeps the previously loaded claims and files.
    /// beforePersist runs after validation but before anything is written, so an exception from it
    /// leaves disk untouched. claims is assigned before WriteMaskLocked because the mask file
    /// embeds claims.TokenId. Each successful import clears the registration record.
    /// </summary>
    internal LicenseValidationResult ImportTokenLocked(string token,string? mask=null,Action<LicenseClaims>? beforePersist=null) { if(!inTransaction)throw new InvalidOperationException("License persistence requires RunTransaction and its mutation lock."); if(mask?.Contains(':') is true)throw new ArgumentException("Masked key suffix must not contain the storage separator.",nameof(mask)); var result=ValidateToken(token); if(!result.IsValid) { error=result.Error; return result; } beforePersist?.Invoke(result.Claims!); AtomicWrite(licensePath,NormalizeToken(token),restrictToken:true,warning:message=>logger.LogWarning("{Message}",message),windowsAclHook:WindowsTokenAclHookForTest); TransactionHookForTest?.Invoke("after-token-persist"); claims=result.Claims; error=null; WriteMaskLocked(mask); SaveRegistrationLocked(null); logger.LogInformation("Imported dalnebex.Connect license {KeyId}/{LicenseType}.",claims!.KeyId,claims.LicenseType); return result; }
    /// <summary>
    /// The colon check repeats the caller's because the suffix is stored after the last colon. A
    /// null or whitespace value deletes the mask file, and a non-empty value requires claims to be
    /// set.
    /// </summary>
    private void WriteMaskLocked(string? value) { if(value?.Contains(':') is true)throw new ArgumentException("Masked key suffix must not contain the storage separator.",nameof(value)); if(string.IsNullOrWhiteSpace(value))File.Delete(maskedKeyPath); else AtomicWrite(maskedKeyPath,"tid:"+claims!.TokenId+":"+value); maskedKey=string.IsNullOrWhiteSpace(value)?null:value; }
    public LicenseValidationResult ImportTokenFile(string path)=>RunTransaction(()=>ImportTokenFileLocked(path));
    /// <summary>
    /// Without an argument, the loaded token's sign date is used. The call may write the clock
    /// state file when the result moves forward.
    /// </summary>
    public DateTimeOffset GetEffectiveNow(DateTimeOffset? signDate=null) { lock(sync) { return EffectiveNow(signDate??claims?.SignDate); } }
    private static string NormalizeToken(string token)=>token.Trim().TrimStart('\uFEFF').Trim();

    /// <summary>
    /// Changes no fields of the store; it only reads the hardware fingerprint. Exceptions of the
    /// listed types become one generic error, and any other exception reaches the caller.
    /// </summary>
    public LicenseValidationResult ValidateToken(string token)
    {
        try
        {
            var verified=Es256TokenVerifier.Verify(token,LicensePublicKeyPin.ExpectedSenderConstraint,publicKeys,out var verificationError);
            if(verified==null)return LicenseValidationResult.Invalid(verificationError!);
            var payload=verified.Payload;
            // A missing sender_constraint passes. One that is present must be a string equal to
            // the required value.
            if(payload.TryGetProperty("sender_constraint",out var senderConstraint)&&(senderConstraint.ValueKind!=JsonValueKind.String||senderConstraint.GetString()!=ConnectLicenseContract.RequiredSenderConstraint))return LicenseValidationResult.Invalid("License sender constraint does not match.");
            var keyId=verified.KeyId; var result=ParsePayload(verified.Payload,keyId);
            // A token with no fingerprint components is not bound to a machine and is returned
            // without a hardware check.
            if(!result.IsValid || result.Claims!.FingerprintComponents.Count==0)return result;
            var current=hardwareFingerprint.GetFingerprint();
            if(!current.IsValid)return LicenseValidationResult.Invalid("hardware fingerprint unavailable");
            return HardwareFingerprint.Matches(current.Components,result.Claims.FingerprintComponents) ? result : LicenseValidationResult.Invalid("Hardware fingerprint does not match this machine.");
        }
        catch(Exception exception) when(exception is JsonException or CryptographicException or FormatException or ArgumentException or OverflowException) { return LicenseValidationResult.Invalid("License token could not be validated."); }
    }
    private LicenseValidationResult ImportTokenFileLocked(string path)
    {
        // A file deleted between the existence check and the read comes back as null. It is passed
        // on as an empty string, which then fails validation.
        try { if(!File.Exists(path))return LicenseValidationResult.Invalid(error="Die gewählte Lizenzdatei wurde nicht gefunden."); return ImportTokenLocked(ReadSharedText(path)??string.Empty); }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException) { error="Die gewählte Lizenzdatei konnte nicht gelesen werden.";logger.LogWarning(exception,"Could not read license file {Path}.",path); return LicenseValidationResult.Invalid(error); }
    }
    /// <summary>
    /// A missing license file leaves claims null and no error. An invalid persisted token copies
    /// the result's claims and error as they are and logs it, without deleting the file.
    /// </summary>
    private void LoadStateLocked() { try { if(!File.Exists(licensePath))return; var result=ValidateToken(ReadSharedText(licensePath)??string.Empty); claims=result.Claims;error=result.Error; if(!result.IsValid)logger.LogWarning("Persisted dalnebex.Connect license ignored: {Error}",result.Error); } catch(Exception exception) when(exception is IOException or UnauthorizedAccessException) { claims=null;error="Die gewählte Lizenzdatei konnte nicht gelesen werden.";logger.LogWarning(exception,"Could not read license file {Path}.",licensePath); } }
    /// <summary>
    /// Static and side-effect free apart from parsing. trialClockStateAllowed only lifts the
    /// requirement that schema 2 payloads carry a product claim.
    /// </summary>
    internal static LicenseValidationResult ParsePayload(JsonElement payload,string keyId,bool trialClockStateAllowed=false)
    {
        // Every listed claim must be present with the right JSON kind. The strings must not be
        // whitespace, schema_version must be 1 or 2, and contract_version must be positive.
        if(!TryGetString(payload,"iss",out var issuer) || issuer!=ConnectLicenseContract.Issuer || !TryGetString(payload,"aud",out var audience) || audience!=ConnectLicenseContract.Audience || !TryGetInt(payload,"schema_version",out var schema) || (schema!=1&&schema!=2) || !TryGetString(payload,"sub",out var subject) || !TryGetInt(payload,"contract_version",out var contractVersion) || contractVersion<=0 || !TryGetString(payload,"license_type",out var rawType) || !TryGetString(payload,"token_id",out var tokenId) || !TryGetString(payload,"license_id",out var licenseId) || !TryGetRequiredDate(payload,"issued_at",out var issuedAt))return LicenseValidationResult.Invalid("License payload is missing required claims.");
        var hasProduct=payload.TryGetProperty("product",out var productElement);
        if(schema==2 && !hasProduct && !trialClockStateAllowed)return LicenseValidationResult.Invalid("License payload is missing required claims.");
        // A missing product maps to Legacy. A non-string value or an unrecognised string maps to
        // Unknown, which does not by itself fail parsing.
        var product=!hasProduct ? ConnectLicenseProduct.Legacy : productElement.ValueKind==JsonValueKind.String ? productElement.GetString() switch { ConnectLicenseContract.ConnectInterfaceProduct=>ConnectLicenseProduct.ConnectInterface, ConnectLicenseContract.WebCommercialProduct=>ConnectLicenseProduct.WebCommercial, _=>ConnectLicenseProduct.Unknown } : ConnectLicenseProduct.Unknown;
        var rawProduct=hasProduct ? productElement.GetRawText() : null;
        // The raw JSON text of the product is kept for display, cut to its first 120 characters.
        if(rawProduct!=null&&rawProduct.Length>120)rawProduct=rawProduct[..120];
        var type=rawType switch{ConnectLicenseContract.CommunityType=>ConnectLicenseType.Community,ConnectLicenseContract.AnnualType=>ConnectLicenseType.Annual,ConnectLicenseContract.LifetimeType=>ConnectLicenseType.Lifetime,_=>(ConnectLicenseType?)null};
        if(type==null)return LicenseValidationResult.Invalid("Unknown dalnebex.Connect license type.");
        // A valid_until without an offset is read as UTC, so "2030-01-01" becomes
        // 2030-01-01T00:00Z.
        DateTimeOffset? expiresAt=null;if(payload.TryGetProperty("valid_until",out var validUntil))
            {if(validUntil.ValueKind!=JsonValueKind.String || !DateTimeOffset.TryParse(validUntil.GetString(),null,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out var expires))return LicenseValidationResult.Invalid("Annual license expiration could not be read.");expiresAt=expires;}
        if(type==ConnectLicenseType.Annual && expiresAt==null)return LicenseValidationResult.Invalid("Annual license expiration is required.");
        // Taken together with the line above, valid_until is present exactly when the license type
        // is Annual.
        if(type!=ConnectLicenseType.Annual && expiresAt!=null)return LicenseValidationResult.Invalid("Only annual licenses may contain an expiration.");
        var fingerprint=new List<string>();
        if(payload.TryGetProperty("fingerprint_components",out var components))
        {
            if(components.ValueKind!=JsonValueKind.Array)return LicenseValidationResult.Invalid("Invalid dalnebex.Connect fingerprint component.");
            // Each component must be a string of exactly 64 hex digits and is stored lowercased,
            // so later comparisons do not depend on case.
            foreach(var item in components.EnumerateArray()){ var hash=item.ValueKind==JsonValueKind.String?item.GetString():null; if(hash is not {Length:64}||hash.Any(character=>!char.IsAsciiHexDigit(character)))return LicenseValidationResult.Invalid("Invalid dalnebex.Connect fingerprint component.");fingerprint.Add(hash.ToLowerInvariant());}
            // Allowed counts are 0, 2 or 3, and duplicates are rejected. An empty array yields
            // zero components and therefore, in ValidateToken, no machine binding.
            var count=fingerprint.Count;if(count is > 3 or 1 || fingerprint.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=fingerprint.Count)return LicenseValidationResult.Invalid("Invalid dalnebex.Connect fingerprint component.");
        }
        // Both byte limits are optional; when present they must be non-negative integers that fit
        // in Int64.
        if(!TryGetOptionalByteLimit(payload,"max_bytes",out var maxBytes)||!TryGetOptionalByteLimit(payload,ConnectLicenseContract.SchemaPayloadLimitClaim,out var schemaPayloadLimit))return LicenseValidationResult.Invalid("License byte limit is invalid.");
        // The signal limit is required and must be a non-negative Int32.
        if(!TryGetInt(payload,ConnectLicenseContract.MaxSignalsClaim,out var maxSignals)||maxSignals<0)return LicenseValidationResult.Invalid("License signal limit is invalid.");
        // max_drives is optional; when present it must be a JSON number that fits in Int32.
        int? drives=null;if(payload.TryGetProperty("max_drives",out var driveElement)){if(driveElement.ValueKind!=JsonValueKind.Number || !driveElement.TryGetInt32(out var count))return LicenseValidationResult.Invalid("Drive limit is invalid.");drives=count;}
        return LicenseValidationResult.Valid(new LicenseClaims(issuer,audience,schema,tokenId,maxSignals,type.Value,subject,licenseId,issuedAt,expiresAt,fingerprint.AsReadOnly(),keyId,maxBytes,schemaPayloadLimit,product,rawProduct,drives));
    }
    private DateTimeOffset EffectiveNow(DateTimeOffset? signDate)
    {
        // Must run under sync. For example, with the clock at 10:00, last seen 12:00 and sign date
        // 11:00, the result is 12:00 and nothing is written. With the clock at 13:00, the result
        // is 13:00 and the state is persisted. A null sign date falls back to DateTimeOffset's
        // default, the smallest value.
        var effective=Max(clock.UtcNow,persisted.LastSeenUtc,signDate??default); if(effective>persisted.LastSeenUtc){persisted.LastSeenUtc=effective;PersistStateLocked(); }
        return effective;
    }
    /// <summary>
    /// The file holds "rv1." followed by Base64 of UTF-8 JSON. Any read, prefix, Base64 or JSON
    /// failure resets to a default LastSeenUtc, and the file is rewritten the next time the
    /// effective time advances.
    /// </summary>
    private void LoadPersistedStateLocked() { persisted=new PersistentLicenseState(); try { if(!File.Exists(statePath))return; var opaque=File.ReadAllText(statePath); if(!opaque.StartsWith("rv1.",StringComparison.Ordinal))throw new JsonException("Unsupported license clock state format."); var json=Encoding.UTF8.GetString(Convert.FromBase64String(opaque[4..])); persisted=JsonSerializer.Deserialize<PersistentLicenseState>(json)??new PersistentLicenseState(); } catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or JsonException or FormatException) { logger.LogWarning(exception,"dalnebex.Connect opaque license clock state could not be loaded; it will be replaced."); persisted=new PersistentLicenseState(); } }
    /// <summary>
    /// On failure the advanced value stays in memory, and the error is set only if no other error
    /// is pending. The snapshot is published here only outside a transaction, because
    /// RunTransaction publishes at its end.
    /// </summary>
    private void PersistStateLocked() { try{var payload=JsonSerializer.Serialize(persisted);AtomicWrite(statePath,"rv1."+Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)));}catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){error??="License clock state is temporarily unavailable; the current time will be re-observed on restart.";if(!inTransaction)PublishLocked();logger.LogWarning(exception,"Could not persist dalnebex.Connect license clock state.");} }

    /// <summary>
    /// CreateNew fails if the path already exists. Off Windows the file is created with owner read
    /// and write only. On Windows, if creating it with the protected ACL throws for any reason, a
    /// warning is raised and the file is created with default permissions.
    /// </summary>
    internal static FileStream CreateTokenTemporaryFile(string path,Action<string>? warning=null,Action? windowsAclHook=null)
    {
        if(!OperatingSystem.IsWindows())return new FileStream(path,new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.None,UnixCreateMode=UnixFileMode.UserRead|UnixFileMode.UserWrite});
        try{windowsAclHook?.Invoke();return new FileInfo(path).Create(FileMode.CreateNew,FileSystemRights.FullControl,FileShare.None,4096,FileOptions.None,TokenAcl());}catch(Exception){ warning?.Invoke("Windows token file could not be created with an isolated ACL; falling back to restricted file creation.");}
        return new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
    }
    /// <summary>
    /// Tightens an existing file: owner read and write off Windows, the protected ACL on Windows.
    /// Only the Windows branch catches failures, and it reports them through warning.
    /// </summary>
    private static void RestrictTokenFile(string path,Action<string>? warning,Action? windowsAclHook){ if(!OperatingSystem.IsWindows()){File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite);return;} try{windowsAclHook?.Invoke();new FileInfo(path).SetAccessControl(TokenAcl());}catch(Exception){ warning?.Invoke("Windows token ACL could not be applied; falling back to user-private file permissions.");} }
    /// <summary>
    /// Inheritance is switched off so only the listed rules apply: full control for the current
    /// user, Administrators and LocalSystem. Distinct drops the duplicate when the process runs as
    /// LocalSystem.
    /// </summary>
    [SupportedOSPlatform("windows")] private static FileSecurity TokenAcl(){ using var identity=WindowsIdentity.GetCurrent();var user=identity.User??throw new InvalidOperationException("The current Windows user SID is unavailable."); var security=new FileSecurity();security.SetAccessRuleProtection(isProtected:true,preserveInheritance:false);security.SetOwner(user);foreach(var principal in new[]{user,new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null)}.Distinct())security.AddAccessRule(new FileSystemAccessRule(principal,FileSystemRights.FullControl,AccessControlType.Allow));return security; }
    /// <summary>
    /// Other handles may write or delete the file while it is being read.
    /// </summary>
    internal static FileStream OpenSharedReader(string path)=>new(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
    /// <summary>
    /// A missing file or directory yields null. Other IO errors are retried after 20 ms sleeps for
    /// attempts 0 to 2, so the fourth failure reaches the caller.
    /// </summary>
    internal static string? ReadSharedText(string path) { for(var attempt=0;;attempt++){ try{using var stream=OpenSharedReader(path);using var reader=new StreamReader(stream);return reader.ReadToEnd();}catch(FileNotFoundException){ return null;}catch(DirectoryNotFoundException){ return null;}catch(IOException) when(attempt<3){ Thread.Sleep(20); } } }
    /// <summary>
    /// A whitespace-only string counts as absent.
    /// </summary>
    private static bool TryGetString(JsonElement element,string name,out string value) { value=string.Empty; return element.TryGetProperty(name,out var property) && property.ValueKind==JsonValueKind.String && !string.IsNullOrWhiteSpace(value=property.GetString()??string.Empty); }
    /// <summary>
    /// Non-integers and values outside the Int32 range, such as 1.5 or 3000000000, fail.
    /// </summary>
    private static bool TryGetInt(JsonElement element,string name,out int value) { value=0; return element.TryGetProperty(name,out var property) && property.ValueKind==JsonValueKind.Number && property.TryGetInt32(out value); }
    /// <summary>
    /// Returns true with null when the claim is absent. Returns false when it is present but not a
    /// non-negative Int64.
    /// </summary>
    private static bool TryGetOptionalByteLimit(JsonElement element,string name,out long? value){value=null;if(!element.TryGetProperty(name,out var property))return true;if(property.ValueKind!=JsonValueKind.Number||!property.TryGetInt64(out var parsed)||parsed<0)return false;value=parsed;return true;}
    /// <summary>
    /// Dates without an offset are read as UTC, as for valid_until.
    /// </summary>
    private static bool TryGetRequiredDate(JsonElement element,string name,out DateTimeOffset value) { value=default; return element.TryGetProperty(name,out var property) && property.ValueKind==JsonValueKind.String && DateTimeOffset.TryParse(property.GetString(),null,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out value); }
    /// <summary>
    /// Enumerable.Max throws on an empty array; EffectiveNow always passes three values.
    /// </summary>
    private static DateTimeOffset Max(params DateTimeOffset[] values)=>values.Max();
    private static string ResolveDefaultDirectory() => PlatformPaths.ResolveLicenseDirectory();
    /// <summary>
    /// Holds only the clock high-water mark, which starts at DateTimeOffset's default until a time
    /// is observed.
    /// </summary>
    private sealed class PersistentLicenseState { public DateTimeOffset LastSeenUtc { get; set; } }
}
