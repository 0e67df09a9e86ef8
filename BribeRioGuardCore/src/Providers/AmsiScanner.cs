using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BribeRio.Guard.Core.Providers;

/// <summary>
/// The antivirus registered in Windows, asked through the Antimalware Scan Interface (amsi.dll).
/// One AMSI session lives as long as the instance. Available only when AMSI initialised and a
/// provider is registered; otherwise every Scan answers Unavailable. It never throws where
/// amsi.dll is missing.
/// </summary>
public sealed unsafe partial class AmsiScanner : IContentScanner
{
    private IntPtr _context, _session;

    public AmsiScanner(string appName)
    {
        ProviderNames = RegisteredProviders();
        if (!OperatingSystem.IsWindows()) { return; }
        try
        {
            if (AmsiInitialize(appName, out _context) != 0) { _context = IntPtr.Zero; return; }
            if (AmsiOpenSession(_context, out _session) != 0) { _session = IntPtr.Zero; }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { _context = IntPtr.Zero; }
    }

    public bool Available => _context != IntPtr.Zero && ProviderNames.Count > 0;

    public IReadOnlyList<string> ProviderNames { get; }

    public ProviderResult Scan(ReadOnlySpan<byte> content, string contentName)
    {
        if (!Available) { return new ProviderResult(ProviderVerdict.Unavailable, 0, "AMSI_UNAVAILABLE"); }
        int hr, result;
        fixed (byte* p = content)
        {
            hr = AmsiScanBuffer(_context, p, (uint)content.Length, contentName, _session, out result);
        }
        if (hr != 0) { return new ProviderResult(ProviderVerdict.Failed, 0, "0x" + hr.ToString("X8")); }
        // AMSI_RESULT: 0 clean, 1 not detected, 0x4000-0x4FFF blocked by admin, 32768 and up detected.
        return new ProviderResult(result switch
        {
            >= 32768 => ProviderVerdict.Detected,
            >= 0x4000 and <= 0x4FFF => ProviderVerdict.BlockedByAdmin,
            _ => ProviderVerdict.NotDetected,
        }, result);
    }

    /// <summary>Names of the AMSI providers registered in HKLM\SOFTWARE\Microsoft\AMSI\Providers; empty off Windows.</summary>
    public static IReadOnlyList<string> RegisteredProviders()
    {
        var names = new List<string>();
        if (!OperatingSystem.IsWindows()) { return names; }
        try
        {
            using var providers = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\AMSI\Providers");
            foreach (var clsid in providers?.GetSubKeyNames() ?? [])
            {
                // The provider's own key or its COM class names it; the CLSID stands in for a nameless one.
                using var own = providers!.OpenSubKey(clsid);
                using var cls = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid);
                names.Add(own?.GetValue(null) as string is { Length: > 0 } name ? name
                    : cls?.GetValue(null) as string is { Length: > 0 } com ? com : clsid);
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return names;
    }

    public void Dispose()
    {
        if (_context == IntPtr.Zero) { return; }
        if (_session != IntPtr.Zero) { AmsiCloseSession(_context, _session); }
        AmsiUninitialize(_context);
        _session = _context = IntPtr.Zero;
    }

    [LibraryImport("amsi.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int AmsiInitialize(string appName, out IntPtr context);

    [LibraryImport("amsi.dll")]
    private static partial void AmsiUninitialize(IntPtr context);

    [LibraryImport("amsi.dll")]
    private static partial int AmsiOpenSession(IntPtr context, out IntPtr session);

    [LibraryImport("amsi.dll")]
    private static partial void AmsiCloseSession(IntPtr context, IntPtr session);

    [LibraryImport("amsi.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int AmsiScanBuffer(IntPtr context, byte* buffer, uint length, string contentName,
        IntPtr session, out int result);
}
