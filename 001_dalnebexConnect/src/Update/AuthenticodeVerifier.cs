using System.Runtime.InteropServices;

namespace dalnebex.Connect.Update;

/// <summary>
/// Authenticode check through WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2, whole revocation chain).
/// Off Windows nothing can be verified and every file is untrusted.
/// </summary>
public sealed class AuthenticodeVerifier : IAuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public bool IsAvailable => OperatingSystem.IsWindows();

    public SignatureVerdict Verify(string filePath)
    {
        if (!IsAvailable)
            return SignatureVerdict.Untrusted(UpdateReasons.SignatureUnverifiable, "Authenticode verification is available on Windows only.");
        if (!File.Exists(filePath))
            return SignatureVerdict.Untrusted(UpdateReasons.SignatureInvalid, "The file does not exist.");

        var fileInfo = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath };
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        // Stays zero until allocated, so finally frees only what exists.
        var dataPointer = IntPtr.Zero;
        try
        {
            Marshal.StructureToPtr(fileInfo, filePointer, false);
            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,               // WTD_UI_NONE
                RevocationChecks = 1,       // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1,            // WTD_CHOICE_FILE
                FileInfo = filePointer,
                StateAction = 0,            // WTD_STATEACTION_IGNORE
                ProvFlags = 0x80,           // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            dataPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(data, dataPointer, false);
            // A readonly field can't be passed by ref, so the GUID is copied to a local.
            var action = GenericVerifyV2;
            // -1 is passed as the window handle, so no interactive window is used for the check.
            var result = WinVerifyTrust(new IntPtr(-1), ref action, dataPointer);
            // Only a zero result counts as trusted. Any other code becomes SignatureInvalid, shown
            // as eight hex digits, e.g. -1 as 0xFFFFFFFF.
            return result == 0
                ? SignatureVerdict.Trusted()
                : SignatureVerdict.Untrusted(UpdateReasons.SignatureInvalid, $"WinVerifyTrust returned 0x{result:X8}.");
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return SignatureVerdict.Untrusted(UpdateReasons.SignatureUnverifiable, exception.Message);
        }
        finally
        {
            if (dataPointer != IntPtr.Zero) Marshal.FreeHGlobal(dataPointer);
            // DestroyStructure releases the unmanaged copy of FilePath that StructureToPtr
            // allocated. It must run before FreeHGlobal, which frees only the struct block.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, IntPtr data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Field order and sizes must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }
}
