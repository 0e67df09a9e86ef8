using System.Runtime.InteropServices;

using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Trust;

/// <summary>
/// Authenticode check through WinVerifyTrust: the embedded signature first, then the signed
/// catalogs of Windows. Offline only (no revocation fetch). Where wintrust is not there the
/// answer is NotChecked with the code WINTRUST_UNAVAILABLE; it never throws.
/// </summary>
public static unsafe partial class Authenticode
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    private const int TrustENoSignature = unchecked((int)0x800B0100);
    private const int TrustEBadDigest = unchecked((int)0x80096010);

    public static SignatureInfo Verify(string path)
    {
        if (!OperatingSystem.IsWindows()) { return new SignatureInfo(SignatureState.NotChecked, null, false, "WINTRUST_UNAVAILABLE"); }
        try
        {
            using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var handle = file.DangerousGetHandle();
            fixed (char* p = path)
            {
                var info = new FileInfoData { cbStruct = (uint)sizeof(FileInfoData), pcwszFilePath = p, hFile = handle };
                var (hr, signer) = Check(1, &info);
                if (hr == TrustENoSignature && FromCatalog(p, handle) is { } catalog) { return catalog; }
                return Map(hr, signer, false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SignatureInfo(SignatureState.Error, null, false, "0x" + ex.HResult.ToString("X8"));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return new SignatureInfo(SignatureState.NotChecked, null, false, "WINTRUST_UNAVAILABLE");
        }
    }

    /// <summary>Looks the file hash up in the catalogs (SHA-256 first, then SHA-1); null when no catalog holds it.</summary>
    private static SignatureInfo? FromCatalog(char* path, IntPtr file)
    {
        foreach (var algorithm in new[] { "SHA256", null })
        {
            if (!CryptCATAdminAcquireContext2(out var admin, IntPtr.Zero, algorithm, IntPtr.Zero, 0)) { continue; }
            try
            {
                uint size = 0;
                CryptCATAdminCalcHashFromFileHandle2(admin, file, ref size, null, 0);
                var hash = new byte[size];
                fixed (byte* h = hash)
                {
                    if (size == 0 || !CryptCATAdminCalcHashFromFileHandle2(admin, file, ref size, h, 0)) { continue; }
                    var catalog = CryptCATAdminEnumCatalogFromHash(admin, h, size, 0, IntPtr.Zero);
                    if (catalog == IntPtr.Zero) { continue; }
                    try
                    {
                        var ci = new CatalogInfo { cbStruct = (uint)sizeof(CatalogInfo) };
                        if (!CryptCATCatalogInfoFromContext(catalog, &ci, 0)) { continue; }
                        fixed (char* tag = Convert.ToHexString(hash))
                        {
                            var info = new CatalogInfoData
                            {
                                cbStruct = (uint)sizeof(CatalogInfoData), pcwszCatalogFilePath = ci.wszCatalogFile,
                                pcwszMemberTag = tag, pcwszMemberFilePath = path, hMemberFile = file,
                                pbCalculatedFileHash = h, cbCalculatedFileHash = size, hCatAdmin = admin,
                            };
                            var (hr, signer) = Check(2, &info);
                            return Map(hr, signer, true);
                        }
                    }
                    finally { CryptCATAdminReleaseCatalogContext(admin, catalog, 0); }
                }
            }
            finally { CryptCATAdminReleaseContext(admin, 0); }
        }
        return null;
    }

    /// <summary>One WinVerifyTrust call (1 = file, 2 = catalog member) and the signer's name while the state is open.</summary>
    private static (int Result, string? Signer) Check(uint choice, void* info)
    {
        var data = new WinTrustData
        {
            cbStruct = (uint)sizeof(WinTrustData),
            dwUIChoice = 2,             // WTD_UI_NONE
            dwUnionChoice = choice,
            pInfo = info,
            dwStateAction = 1,          // WTD_STATEACTION_VERIFY
            dwProvFlags = 0x1000 | 0x10, // WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_NONE
        };
        var action = GenericVerifyV2;
        var hr = WinVerifyTrust(-1, &action, &data);
        string? signer = null;
        if (hr != TrustENoSignature && WTHelperProvDataFromStateData(data.hWVTStateData) is var prov && prov != IntPtr.Zero &&
            WTHelperGetProvSignerFromChain(prov, 0, false, 0) is var sgnr && sgnr != IntPtr.Zero &&
            WTHelperGetProvCertFromChain(sgnr, 0) is var cert && cert != IntPtr.Zero)
        {
            // CRYPT_PROVIDER_CERT: cbStruct, then pCert.
            var context = *(IntPtr*)((byte*)cert + IntPtr.Size);
            var name = stackalloc char[256];
            var length = CertGetNameStringW(context, 4 /* CERT_NAME_SIMPLE_DISPLAY_TYPE */, 0, IntPtr.Zero, name, 256);
            if (length > 1) { signer = new string(name, 0, (int)length - 1); }
        }
        data.dwStateAction = 2;         // WTD_STATEACTION_CLOSE
        WinVerifyTrust(-1, &action, &data);
        return (hr, signer);
    }

    private static SignatureInfo Map(int hr, string? signer, bool viaCatalog) => hr switch
    {
        0 => new SignatureInfo(SignatureState.Valid, signer, viaCatalog),
        TrustENoSignature => new SignatureInfo(SignatureState.NotSigned, null, viaCatalog),
        TrustEBadDigest => new SignatureInfo(SignatureState.BadDigest, signer, viaCatalog),
        _ when UntrustedCode(hr) is { } code => new SignatureInfo(SignatureState.Untrusted, signer, viaCatalog, code),
        _ => new SignatureInfo(SignatureState.Error, signer, viaCatalog, "0x" + hr.ToString("X8")),
    };

    /// <summary>Results that mean: signed, but the chain or the certificate is not trusted.</summary>
    private static string? UntrustedCode(int hr) => unchecked((uint)hr) switch
    {
        0x800B0101 => "CERT_E_EXPIRED",
        0x800B0109 => "CERT_E_UNTRUSTEDROOT",
        0x800B010A => "CERT_E_CHAINING",
        0x800B010C => "CERT_E_REVOKED",
        0x800B010D => "CERT_E_UNTRUSTEDTESTROOT",
        0x800B0110 => "CERT_E_WRONG_USAGE",
        0x800B0111 => "TRUST_E_EXPLICIT_DISTRUST",
        0x800B0112 => "CERT_E_UNTRUSTEDCA",
        0x800B0004 => "TRUST_E_SUBJECT_NOT_TRUSTED",
        0x80096004 => "TRUST_E_CERT_SIGNATURE",
        0x80092026 => "CRYPT_E_SECURITY_SETTINGS",
        _ => null,
    };

    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public void* pInfo;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public char* pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    private struct FileInfoData
    {
        public uint cbStruct;
        public char* pcwszFilePath;
        public IntPtr hFile;
        public Guid* pgKnownSubject;
    }

    private struct CatalogInfoData
    {
        public uint cbStruct, dwCatalogVersion;
        public char* pcwszCatalogFilePath, pcwszMemberTag, pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public byte* pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext, hCatAdmin;
    }

    private struct CatalogInfo
    {
        public uint cbStruct;
        public fixed char wszCatalogFile[260];
    }

    [LibraryImport("wintrust.dll")]
    private static partial int WinVerifyTrust(nint hwnd, Guid* action, WinTrustData* data);

    [LibraryImport("wintrust.dll")]
    private static partial IntPtr WTHelperProvDataFromStateData(IntPtr state);

    [LibraryImport("wintrust.dll")]
    private static partial IntPtr WTHelperGetProvSignerFromChain(IntPtr provData, uint signer,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    [LibraryImport("wintrust.dll")]
    private static partial IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint cert);

    [LibraryImport("crypt32.dll")]
    private static partial uint CertGetNameStringW(IntPtr cert, uint type, uint flags, IntPtr typePara, char* name, uint length);

    [LibraryImport("wintrust.dll", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr subsystem, string? hashAlgorithm,
        IntPtr strongHashPolicy, uint flags);

    [LibraryImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin, IntPtr file, ref uint size, byte* hash, uint flags);

    [LibraryImport("wintrust.dll")]
    private static partial IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr admin, byte* hash, uint size, uint flags, IntPtr previous);

    [LibraryImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATCatalogInfoFromContext(IntPtr catalog, CatalogInfo* info, uint flags);

    [LibraryImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATAdminReleaseCatalogContext(IntPtr admin, IntPtr catalog, uint flags);

    [LibraryImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATAdminReleaseContext(IntPtr admin, uint flags);
}
