/*
 * Lists the newest files in the downloads folder, or in a given folder, without going into
 * subfolders. Each file gets a content kind, found from its first 64 KiB, and its Mark-of-the-Web
 * zone. A file that cannot be opened keeps FileKind.Unknown.
 */
using BribeRio.Guard.Core.Content;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Scanning;
using BribeRio.Guard.Core.Trust;

namespace BribeRio.Guard.Core.Browser;

/// <summary>Ten plik pobrany z sieci wraz z tym, co o nim wiemy.</summary>
public sealed record DownloadedFile(string Path, long Size, DateTime LastWriteUtc,
    ZoneInfo? Zone, FileKind Kind);

/// <summary>
/// Katalog, w którym lądują pliki z internetu.
/// </summary>
public static class DownloadFolder
{
    public static string Path => KnownFolders.Downloads;

    /// <summary>
    /// The files are sorted by last write time before Take, so max keeps the newest ones; max of
    /// zero or less gives an empty list.
    /// </summary>
    public static List<DownloadedFile> List(string? folder = null, int max = 2000)
    {
        var dir = folder ?? Path;
        var items = new List<DownloadedFile>();
        // A missing folder gives an empty list rather than an exception.
        if (!Directory.Exists(dir)) return items;

        try
        {
            var files = new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = false, IgnoreInaccessible = true,
            }).OrderByDescending(f => f.LastWriteTimeUtc).Take(max);

            // The sort reads the whole listing at the first step; a later IO or access error ends
            // the loop and returns the files added so far.
            foreach (var f in files)
            {
                var kind = FileKind.Unknown;
                try
                {
                    // The share flags let a file that a browser is still writing or renaming be
                    // opened without blocking it.
                    using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    // The buffer holds up to 64 KiB: a 10-byte file gives 10 bytes, an empty file
                    // an empty buffer; a file that shrinks before ReadExactly throws
                    // EndOfStreamException, an IOException, so its kind stays Unknown.
                    var head = new byte[Math.Min(fs.Length, 64 * 1024)];
                    fs.ReadExactly(head);
                    kind = FileSniffer.Detect(head, f.Name);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

                items.Add(new DownloadedFile(f.FullName, f.Length, f.LastWriteTimeUtc,
                    MarkOfTheWeb.Read(f.FullName), kind));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return items;
    }
}
