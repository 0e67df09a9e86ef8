using System.Runtime.InteropServices;

namespace BribeRio.Guard.Core.Scanning;

/// <summary>Windows known folders that Environment.SpecialFolder does not name.</summary>
public static partial class KnownFolders
{
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>The user's Downloads folder, wherever it was moved; the profile's Downloads elsewhere.</summary>
    public static string Downloads
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    if (SHGetKnownFolderPath(DownloadsId, 0, IntPtr.Zero, out var ptr) == 0)
                    {
                        try { return Marshal.PtrToStringUni(ptr)!; }
                        finally { Marshal.FreeCoTaskMem(ptr); }
                    }
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }

    [LibraryImport("shell32.dll")]
    private static partial int SHGetKnownFolderPath(in Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);
}
