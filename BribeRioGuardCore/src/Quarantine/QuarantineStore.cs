using System.Security.Cryptography;
using System.Text.Json;

using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Providers;
using BribeRio.Guard.Core.Reports;
using BribeRio.Guard.Core.Trust;

namespace BribeRio.Guard.Core.Quarantine;

/// <summary>
/// Outcome of a quarantine action. Code is one of the q.code.* keys when Ok is false; Item is the
/// entry as it now stands (null on failure and after ForgetHistory).
/// </summary>
public sealed record QuarantineResult(bool Ok, string? Code, QuarantineItem? Item);

/// <summary>
/// The quarantine: each item lives in &lt;Root&gt;/&lt;Id&gt;/ with its manifest item.json and the
/// payload, AES-encrypted with the item's own random <see cref="QuarantineItem.Key"/> (the IV
/// leads the payload), so the stored copy can neither run nor be found again by a scan.
/// </summary>
public sealed class QuarantineStore(string root)
{
    private const long MaxSize = 512L * 1024 * 1024;

    public string Root { get; } = root;

    /// <summary>
    /// Moves a scanned file into the store. The copy is verified before the original is removed;
    /// nothing is left behind when a step fails.
    /// </summary>
    public QuarantineResult Isolate(string path, string sha256, ItemOutcome outcome, IReadOnlyList<Finding> findings)
    {
        path = Path.GetFullPath(path);
        // Where the machine has no Windows folder the path is empty, and no file lies in it.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (windows.Length > 0 && path.StartsWith(Path.TrimEndingDirectorySeparator(windows) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            return Fail("SYSTEM_FOLDER");
        if (Path.GetExtension(path).Equals(".sys", StringComparison.OrdinalIgnoreCase)) return Fail("DRIVER");
        var file = new FileInfo(path);
        if (!file.Exists) return Fail("VANISHED");
        if (file.Attributes.HasFlag(FileAttributes.ReparsePoint)) return Fail("REPARSE_POINT");
        if (file.Length > MaxSize) return Fail("TOO_LARGE");

        var item = new QuarantineItem
        {
            Id = Guid.NewGuid().ToString("N"),
            OriginalPath = path,
            Sha256 = sha256,
            Size = file.Length,
            OriginalCreationUtc = file.CreationTimeUtc,
            OriginalLastWriteUtc = file.LastWriteTimeUtc,
            IsolatedUtc = DateTimeOffset.UtcNow,
            Zone = MarkOfTheWeb.Read(path),
            Findings = [.. findings],
            Outcome = outcome,
            Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        };
        var dir = Path.Combine(Root, item.Id);
        try
        {
            Directory.CreateDirectory(dir);
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!Convert.ToHexString(SHA256.HashData(source)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    return Withdraw(dir, "CHANGED_SINCE_SCAN");
                source.Position = 0;
                using var aes = Aes.Create();
                aes.Key = Convert.FromBase64String(item.Key);
                using var target = new FileStream(PayloadPath(item), FileMode.CreateNew);
                target.Write(aes.IV);
                using var crypto = new CryptoStream(target, aes.CreateEncryptor(), CryptoStreamMode.Write);
                source.CopyTo(crypto);
            }
            if (!Intact(item)) return Withdraw(dir, "VERIFY_FAILED");
            Save(item);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Withdraw(dir, Code(ex));
        }
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Withdraw(dir, "DELETE_FAILED");
        }
        return new(true, null, item);
    }

    /// <summary>Every readable entry, newest first; entries whose manifest cannot be read are left out.</summary>
    public IEnumerable<QuarantineItem> List()
    {
        if (!Directory.Exists(Root)) return [];
        return Directory.EnumerateDirectories(Root)
            .Select(d => Load(Path.GetFileName(d)))
            .OfType<QuarantineItem>()
            .OrderByDescending(i => i.IsolatedUtc)
            .ToList();
    }

    /// <summary>
    /// Puts an isolated file back after the provider checked it again. An existing file is never
    /// overwritten: the copy then gets a free name such as "name (2).ext", kept in RestoredTo.
    /// </summary>
    public QuarantineResult Restore(string id, IContentScanner provider, bool force)
    {
        if (Load(id) is not { } item) return Fail("NOT_FOUND");
        if (item.State != QuarantineState.Isolated) return Fail("NOT_ISOLATED");
        byte[] content;
        try
        {
            using var payload = OpenPayload(item);
            using var buffer = new MemoryStream();
            payload.CopyTo(buffer);
            content = buffer.ToArray();
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or FormatException)
        {
            return Fail("DAMAGED");
        }
        if (!Convert.ToHexString(SHA256.HashData(content)).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
            return Fail("DAMAGED");
        if (!force && provider.Scan(content, item.OriginalPath).Verdict == ProviderVerdict.Detected)
            return Fail("STILL_DETECTED");

        try
        {
            var folder = Path.GetDirectoryName(item.OriginalPath)!;
            Directory.CreateDirectory(folder);
            var target = item.OriginalPath;
            for (int n = 2; File.Exists(target) || Directory.Exists(target); n++)
                target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(item.OriginalPath)} ({n}){Path.GetExtension(item.OriginalPath)}");
            using (var file = new FileStream(target, FileMode.CreateNew))
                file.Write(content);
            if (item.OriginalCreationUtc is { } created) File.SetCreationTimeUtc(target, created.UtcDateTime);
            if (item.OriginalLastWriteUtc is { } written) File.SetLastWriteTimeUtc(target, written.UtcDateTime);
            if (item.Zone is { } zone) MarkOfTheWeb.Write(target, zone);
            item.State = QuarantineState.Restored;
            item.RestoredUtc = DateTimeOffset.UtcNow;
            item.RestoredTo = target;
            Save(item);
            File.Delete(PayloadPath(item));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(Code(ex));
        }
        return new(true, null, item);
    }

    /// <summary>Removes the payload for good; the entry stays in the history as Deleted.</summary>
    public QuarantineResult DeleteForever(string id)
    {
        if (Load(id) is not { } item) return Fail("NOT_FOUND");
        if (item.State != QuarantineState.Isolated) return Fail("NOT_ISOLATED");
        try
        {
            File.Delete(PayloadPath(item));
            item.State = QuarantineState.Deleted;
            item.DeletedUtc = DateTimeOffset.UtcNow;
            Save(item);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(Code(ex));
        }
        return new(true, null, item);
    }

    /// <summary>Drops a restored or deleted entry from the history; an isolated one stays.</summary>
    public QuarantineResult ForgetHistory(string id)
    {
        if (Load(id) is not { } item) return Fail("NOT_FOUND");
        if (item.State == QuarantineState.Isolated) return Fail("STILL_ISOLATED");
        try { Directory.Delete(Path.Combine(Root, item.Id), true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(Code(ex));
        }
        return new(true, null, null);
    }

    private string PayloadPath(QuarantineItem item) => Path.Combine(Root, item.Id, "payload");

    private string ManifestPath(string id) => Path.Combine(Root, id, "item.json");

    private QuarantineItem? Load(string id)
    {
        try { return JsonSerializer.Deserialize<QuarantineItem>(File.ReadAllText(ManifestPath(id)), GuardJson.Options); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private void Save(QuarantineItem item)
        => File.WriteAllText(ManifestPath(item.Id), JsonSerializer.Serialize(item, GuardJson.Options));

    private CryptoStream OpenPayload(QuarantineItem item)
    {
        var file = File.OpenRead(PayloadPath(item));
        try
        {
            var iv = new byte[16];
            file.ReadExactly(iv);
            using var aes = Aes.Create();
            return new CryptoStream(file, aes.CreateDecryptor(Convert.FromBase64String(item.Key), iv), CryptoStreamMode.Read);
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>The payload decrypts to the bytes that were scanned.</summary>
    private bool Intact(QuarantineItem item)
    {
        try
        {
            using var payload = OpenPayload(item);
            return Convert.ToHexString(SHA256.HashData(payload)).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException) { return false; }
    }

    /// <summary>Takes back a half-made entry; the original is still in place.</summary>
    private static QuarantineResult Withdraw(string dir, string code)
    {
        try { Directory.Delete(dir, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return Fail(code);
    }

    private static QuarantineResult Fail(string code) => new(false, code, null);

    private static string Code(Exception ex) => ex switch
    {
        FileNotFoundException or DirectoryNotFoundException => "VANISHED",
        UnauthorizedAccessException => "ACCESS_DENIED",
        IOException when (ex.HResult & 0xFFFF) is 32 or 33 => "LOCKED",
        _ => "IO_ERROR",
    };
}
