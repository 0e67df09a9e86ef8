/*
 * Tests the QuarantineStore life cycle: Isolate moves a scanned file into an encrypted payload
 * under the store root, Restore brings it back after a fresh scan, DeleteForever removes the
 * payload but keeps its history entry, and ForgetHistory drops that entry. Each test builds its
 * own temp tree with a src folder holding a 3002-byte file that starts with MZ. The file is
 * isolated with the SHA-256 of those bytes, which Isolate checks against the file it finds.
 * Results carry Ok and a Code string, and the tests match the code exactly.
 */
using System.Security.Cryptography;

using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Providers;
using BribeRio.Guard.Core.Quarantine;
using BribeRio.Guard.Core.Rules;
using BribeRio.Guard.Core.Trust;

namespace BribeRio.Guard.Core.Tests;

public sealed class QuarantineTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "guard-q-" + Guid.NewGuid().ToString("N"));
    private readonly QuarantineStore _store;
    private readonly string _file;
    /// <summary>
    /// MZ followed by 3000 random bytes, so the plaintext has no repeating pattern and the check
    /// that no 64-byte run of it shows up in the payload means something.
    /// </summary>
    private readonly byte[] _bytes = [.. "MZ"u8, .. RandomNumberGenerator.GetBytes(3000)];

    public QuarantineTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "src"));
        _store = new QuarantineStore(Path.Combine(_dir, "store"));
        // A double extension; the restore-conflict test expects the copy number to go in front of
        // the last extension only.
        _file = Path.Combine(_dir, "src", "Rechnung.pdf.exe");
        File.WriteAllBytes(_file, _bytes);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A scanner stub whose verdict is fixed when it is built; Restore asks it whether the file is
    /// still detected.
    /// </summary>
    private sealed class FixedScanner(ProviderVerdict verdict) : IContentScanner
    {
        public bool Available => true;
        public IReadOnlyList<string> ProviderNames => ["Test"];
        public ProviderResult Scan(ReadOnlySpan<byte> content, string contentName) => new(verdict, verdict == ProviderVerdict.Detected ? 32768 : 1);
        public void Dispose() { }
    }

    private static readonly FixedScanner Clean = new(ProviderVerdict.NotDetected);

    private QuarantineItem Isolate()
    {
        // The hash is of the original bytes, so Isolate accepts the file; the finding goes with
        // the item and comes back in List.
        var result = _store.Isolate(_file, Convert.ToHexString(SHA256.HashData(_bytes)), ItemOutcome.Detected,
            [Classifier.Make("GA-001", _file, [new Evidence("amsi", "AMSI_DETECTED", "32768")])]);
        // Code is passed as the failure message, so a refusal shows its reason.
        Assert.True(result.Ok, result.Code);
        return result.Item!;
    }

    /// <summary>
    /// Each item has a folder named by its Id under the store root, with the encrypted content in a
    /// file called payload.
    /// </summary>
    private string Payload(QuarantineItem item) => Path.Combine(_store.Root, item.Id, "payload");

    [Fact]
    public void Isolate_moves_the_file_encrypted_and_restore_puts_it_back_with_its_times_and_zone()
    {
        // A fixed write time and a zone 3 mark are put on the file, and Restore has to bring both
        // back.
        var written = new DateTime(2025, 3, 1, 8, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(_file, written);
        MarkOfTheWeb.Write(_file, new ZoneInfo(3, "https://example.com/r.exe", null));

        var item = Isolate();

        Assert.False(File.Exists(_file));
        var listed = Assert.Single(_store.List());
        Assert.Equal((item.Id, QuarantineState.Isolated, _file), (listed.Id, listed.State, listed.OriginalPath));
        Assert.Equal("GA-001", Assert.Single(listed.Findings).RuleId);
        var stored = File.ReadAllBytes(Payload(item));
        // The payload differs from the plaintext and holds not even its first 64 bytes, so the
        // stored content cannot be read as is.
        Assert.NotEqual(_bytes, stored);
        Assert.Equal(-1, stored.AsSpan().IndexOf(_bytes.AsSpan(0, 64)));

        // The file has already been moved away, so this stream is gone from the source path; the
        // zone found after the restore has to come from what Isolate kept.
        File.Delete(_file + ":Zone.Identifier");
        var restored = _store.Restore(item.Id, Clean, force: false);

        Assert.True(restored.Ok, restored.Code);
        Assert.Equal((QuarantineState.Restored, _file), (restored.Item!.State, restored.Item.RestoredTo));
        Assert.NotNull(restored.Item.RestoredUtc);
        Assert.Equal(_bytes, File.ReadAllBytes(_file));
        Assert.Equal(written, File.GetLastWriteTimeUtc(_file));
        Assert.Equal(3, MarkOfTheWeb.Read(_file)?.ZoneId);
        Assert.Equal(QuarantineState.Restored, Assert.Single(_store.List()).State);
    }

    [Fact]
    public void Restore_never_overwrites_a_file_standing_at_the_original_place()
    {
        var item = Isolate();
        File.WriteAllText(_file, "new file");

        var result = _store.Restore(item.Id, Clean, force: false);

        Assert.True(result.Ok, result.Code);
        // A file already stands at the original path, so the copy is written as "Rechnung.pdf
        // (2).exe", with the number before the last extension, and the newer file keeps its
        // content.
        Assert.Equal(Path.Combine(_dir, "src", "Rechnung.pdf (2).exe"), result.Item!.RestoredTo);
        Assert.Equal("new file", File.ReadAllText(_file));
        Assert.Equal(_bytes, File.ReadAllBytes(result.Item.RestoredTo!));
    }

    [Fact]
    public void Restore_of_a_still_detected_file_needs_force()
    {
        var item = Isolate();
        var detected = new FixedScanner(ProviderVerdict.Detected);

        // A detected verdict without force is refused with STILL_DETECTED; nothing is written and
        // the item stays Isolated.
        var refused = _store.Restore(item.Id, detected, force: false);
        Assert.Equal((false, "STILL_DETECTED"), (refused.Ok, refused.Code));
        Assert.False(File.Exists(_file));
        Assert.Equal(QuarantineState.Isolated, Assert.Single(_store.List()).State);

        // With force the same verdict no longer blocks the restore.
        Assert.True(_store.Restore(item.Id, detected, force: true).Ok);
        Assert.Equal(_bytes, File.ReadAllBytes(_file));
    }

    [Fact]
    public void Delete_for_good_keeps_the_history_until_it_is_forgotten()
    {
        var item = Isolate();
        // History cannot be dropped while the item is still isolated.
        Assert.Equal("STILL_ISOLATED", _store.ForgetHistory(item.Id).Code);

        var deleted = _store.DeleteForever(item.Id);

        Assert.True(deleted.Ok, deleted.Code);
        Assert.False(File.Exists(Payload(item)));
        var entry = Assert.Single(_store.List());
        Assert.Equal(QuarantineState.Deleted, entry.State);
        Assert.NotNull(entry.DeletedUtc);
        // Once deleted, the item is no longer Isolated, so both Restore and a second DeleteForever
        // answer NOT_ISOLATED.
        Assert.Equal("NOT_ISOLATED", _store.Restore(item.Id, Clean, force: false).Code);
        Assert.Equal("NOT_ISOLATED", _store.DeleteForever(item.Id).Code);

        Assert.True(_store.ForgetHistory(item.Id).Ok);
        Assert.Empty(_store.List());
        // After the entry has been forgotten, asking again gives NOT_FOUND.
        Assert.Equal("NOT_FOUND", _store.ForgetHistory(item.Id).Code);
    }

    [Fact]
    public void A_damaged_payload_is_not_restored()
    {
        var item = Isolate();
        var stored = File.ReadAllBytes(Payload(item));
        // Flipping one byte near the end of the payload is caught even with force: true, so the
        // integrity check does not depend on the scanner verdict.
        stored[^20] ^= 0xFF;
        File.WriteAllBytes(Payload(item), stored);

        Assert.Equal("DAMAGED", _store.Restore(item.Id, Clean, force: true).Code);
        Assert.False(File.Exists(_file));
    }

    [Fact]
    public void Isolate_refuses_a_file_that_changed_since_the_scan_and_leaves_it()
    {
        // The expected hash is of other content, so Isolate refuses with CHANGED_SINCE_SCAN,
        // leaves the file alone and makes no item folder under the root.
        var result = _store.Isolate(_file, Convert.ToHexString(SHA256.HashData("other"u8)), ItemOutcome.Detected, []);

        Assert.Equal((false, "CHANGED_SINCE_SCAN"), (result.Ok, result.Code));
        Assert.Equal(_bytes, File.ReadAllBytes(_file));
        Assert.Empty(_store.List());
        Assert.Empty(Directory.GetDirectories(_store.Root));
    }

    [Theory]
    [InlineData("treiber.sys", "DRIVER")]
    [InlineData("missing.exe", "VANISHED")]
    [InlineData("link.exe", "REPARSE_POINT")]
    [InlineData("huge.iso", "TOO_LARGE")]
    public void Isolate_refuses_what_it_must_not_move(string name, string code)
    {
        var path = Path.Combine(_dir, "src", name);
        // Each case sets up its own condition: a .sys file with ordinary bytes, no file at all, a
        // symbolic link to the sample file, and a file one byte over 512 MiB (512 × 1024 × 1024 +
        // 1 bytes) sized with SetLength.
        if (name == "treiber.sys") File.WriteAllBytes(path, _bytes);
        if (name == "link.exe") File.CreateSymbolicLink(path, _file);
        if (name == "huge.iso") using (var f = File.Create(path)) f.SetLength(512L * 1024 * 1024 + 1);

        var result = _store.Isolate(path, Convert.ToHexString(SHA256.HashData(_bytes)), ItemOutcome.Suspicious, []);

        Assert.Equal((false, code), (result.Ok, result.Code));
        // After each refusal the sample file is still in place, including in the link case, where
        // it is the link's target.
        Assert.True(File.Exists(_file));
    }
}
