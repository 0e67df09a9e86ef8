/*
 * Checks the content readers on inputs built in memory: mail parsing with its limits and password
 * hints, WinZip-AES and ZipCrypto decryption, ISO 9660 listing and its error codes, link
 * extraction and comparison, and HTML, VBA, PDF and MSG inspection plus executable sniffing.
 * Fixtures are either literal text or come from the builders at the end (Cfb, ZipCryptoZip with
 * its own cipher and CRC-32, Iso with Descriptor and Record). These builders write each binary
 * layout byte by byte, so a test controls exactly which field is right and which is damaged.
 * Failures are checked by code strings: an exception message, an Unchecked detail or the out code
 * of TryDecrypt.
 */
using System.Buffers.Binary;
using System.Text;
using BribeRio.Guard.Core.Content;
using BribeRio.Guard.Core.Inspection;
using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Tests;

public class ContentTests
{
    // The sample mail of the App's screenshot mode (Screenshots.SampleMail): a WinZip-AES ZIP
    // whose password stands in the text.
    internal const string SampleZipBase64 = "UEsDBBQACQBjAHZfiV0AAAAAAAAAAAAAAAATACsAUmVjaG51bmctMjAyNi0xMi5qc3V4CwABBAAAAAAEAAAAAAGZBwABAEFFAwgAVVQNAAegNBlroDQZa6A0GWtoqkEyNbfteH+hb/miTqr1MEeNG+6Spta0DPnbldAqgwOaqSKmJvKHookAsKMR1cDUQbxCzvJu6V6hjVdOmJodw1BLBwjtFJbUQQAAACMAAABQSwECFAMUAAkAYwB2X4ld7RSW1EEAAAAjAAAAEwAjAAAAAAAAAAAAtoEAAAAAUmVjaG51bmctMjAyNi0xMi5qc3V4CwABBAAAAAAEAAAAAAGZBwABAEFFAwgAVVQFAAGgNBlrUEsFBgAAAAABAAEAZAAAAK0AAAAAAA==";

    /// <summary>
    /// Two parts under boundary MUSTER: a plain-text body that announces the password, then the ZIP
    /// as a base64 attachment. All lines end in CRLF, and "--MUSTER--" closes the multipart.
    /// </summary>
    internal static string SampleMail() =>
        "From: Beispiel Versand GmbH <rechnung@beispiel.invalid>\r\n" +
        "To: max.muster@beispiel.invalid\r\n" +
        "Subject: Rechnung Dezember\r\n" +
        "Date: Wed, 09 Dec 2026 09:12:00 +0100\r\n" +
        "Message-ID: <muster-1@beispiel.invalid>\r\n" +
        "MIME-Version: 1.0\r\n" +
        "Content-Type: multipart/mixed; boundary=\"MUSTER\"\r\n\r\n" +
        "--MUSTER\r\n" +
        "Content-Type: text/plain; charset=utf-8\r\n\r\n" +
        "Guten Tag,\r\nanbei die Rechnung fuer Dezember. Das Archiv ist geschuetzt, das Passwort lautet: Rech2026\r\n\r\n" +
        "--MUSTER\r\n" +
        "Content-Type: application/zip\r\n" +
        "Content-Disposition: attachment; filename=\"Rechnung_Dezember.zip\"\r\n" +
        "Content-Transfer-Encoding: base64\r\n\r\n" +
        SampleZipBase64 + "\r\n" +
        "--MUSTER--\r\n";

    [Fact]
    public void SampleMailGivesThePasswordThatOpensItsAesZip()
    {
        // The limits are 1 MiB (1 << 20 = 1,048,576 bytes) of attachment data, 500 attachments and
        // a nesting depth of 12, matching the parameter names in MailLimitsGiveTheirMailCodes.
        var mail = MailInspector.Parse(Encoding.ASCII.GetBytes(SampleMail()), 1 << 20, 500, 12);

        Assert.Equal("Rechnung Dezember", mail.Subject);
        Assert.Empty(mail.Unchecked);
        var zip = Assert.Single(mail.Attachments);
        Assert.Equal("Rechnung_Dezember.zip", zip.Name);
        // The attachment's data must equal the decoded base64 exactly, with no trailing CRLF.
        Assert.Equal(Convert.FromBase64String(SampleZipBase64), zip.Data);

        // The same call FileScanner makes for the attachments of a mail.
        var passwords = MailInspector.PasswordCandidates(mail.Subject + "\n" + mail.BodyText, 8);
        Assert.Contains("Rech2026", passwords);

        var entry = Assert.Single(ZipDecryptor.ReadEntries(zip.Data));
        Assert.True(entry.Encrypted);
        // Arguments are the ZIP bytes, entry index 0, the candidate list and a 1 MiB output cap.
        // On success the out code stays null.
        var result = ZipDecryptor.TryDecrypt(zip.Data, 0, passwords, 1 << 20, out var code);
        Assert.Null(code);
        Assert.Equal(ZipDecryptor.Method.WinZipAes256, result!.Method);
        Assert.Equal("var a='OOGUARD-MUSTER-FUND-2026';\r\n", Encoding.ASCII.GetString(result.Data));

        // The verifier or the MAC turns a wrong password away.
        Assert.Null(ZipDecryptor.TryDecrypt(zip.Data, 0, ["Rech2025"], 1 << 20, out code));
        Assert.Equal("ZIP_PASSWORD_WRONG", code);
    }

    [Theory]
    [InlineData("geheim", 0x01, 0u, null)]          // check byte from the CRC
    [InlineData("geheim", 0x09, 0u, null)]          // data descriptor: check byte from the time
    [InlineData("falsch", 0x01, 0u, "ZIP_PASSWORD_WRONG")]
    [InlineData("geheim", 0x01, 0xFFu, "ZIP_CRC")]  // right password, damaged data
    [InlineData("geheim", 0x41, 0u, "ZIP_ENCRYPTION_UNSUPPORTED")]
    public void ZipCryptoEntriesOpenOnlyWithTheRightPassword(string tried, int flags, uint crcDamage, string? expected)
    {
        // Known plaintext, so a successful decryption can be compared byte for byte.
        var plain = Encoding.ASCII.GetBytes("Zahlbar bis 31.12., Betrag 1.234,56 EUR");
        var zip = ZipCryptoZip("Rechnung.txt", plain, "geheim", (ushort)flags, crcDamage);

        // The wrong candidate "nichts" comes first, so a rejected password must lead on to the
        // next one rather than end the attempt.
        var result = ZipDecryptor.TryDecrypt(zip, 0, ["nichts", tried], 1 << 20, out var code);

        Assert.Equal(expected, code);
        // On any failure both the data and the method are null, and only the code explains why.
        Assert.Equal(expected is null ? plain : null, result?.Data);
        Assert.Equal(expected is null ? ZipDecryptor.Method.ZipCrypto : null, result?.Method);
    }

    [Fact]
    public void IsoEntriesAreReadWithTheirHiddenFlag()
    {
        var iso = Iso();

        // Checks the "CD001" descriptor written by Iso before the entries are listed.
        Assert.True(IsoReader.IsIso9660(iso));
        // The limit of 100 entries is far above the two files here.
        var entries = IsoReader.ReadEntries(iso, 100);

        // Paths are joined with "/" and lose the ";1" version. Offsets are the data sector times
        // 2048, and the last field comes from bit 0 of the record flags. The "." and ".." records
        // and the folder TOOLS itself are not listed.
        Assert.Equal(
            [
                new IsoReader.Entry("README.TXT", 20 * 2048, 5, false),
                new IsoReader.Entry("TOOLS/RUN.EXE", 21 * 2048, 4, true),
            ],
            entries);
    }

    /// <summary>
    /// Each change breaks one precondition: the root folder is missing, the two files exceed the
    /// limit of 1, the files are described only by UDF, or there is no valid descriptor set.
    /// </summary>
    [Theory]
    [InlineData("cut", 100, "ISO_DIRECTORY")]
    [InlineData("", 1, "ISO_ENTRIES")]
    [InlineData("udf", 100, "ISO_UDF")]
    [InlineData("garbage", 100, "ISO_SIGNATURE")]
    public void DamagedOrForeignIsoImagesThrowTheirCode(string change, int maxEntries, string expected)
    {
        var iso = Iso();
        switch (change)
        {
            case "cut":
                // Keeps sectors 0–17, so both descriptors survive but the root folder at sector 18
                // lies past the end of the data.
                iso = iso[..(18 * 2048)];
                break;
            case "udf":
                // Only a boot record in the ISO 9660 set; the files are described by UDF.
                iso[16 * 2048] = 0;
                // The NSR02 identifier goes into the sector right after the terminator, where the
                // UDF check is expected to find it.
                Descriptor(iso, 18, 0, "NSR02");
                break;
            case "garbage":
                // The terminator is gone and sector 17 is no descriptor.
                Array.Clear(iso, 17 * 2048, 2048);
                break;
        }

        // The error code is carried as the exception message.
        var error = Assert.Throws<InvalidDataException>(() => IsoReader.ReadEntries(iso, maxEntries));
        Assert.Equal(expected, error.Message);
    }

    /// <summary>
    /// The outer part b1 holds a quoted-printable text with a soft line break and UTF-8 bytes, then
    /// a message/rfc822 part. That part is a second mail with boundary b2, an encoded-word subject,
    /// an HTML body and a base64 attachment.
    /// </summary>
    private const string NestedMail =
        "From: a@example.invalid\r\n" +
        "Subject: Weiterleitung\r\n" +
        "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
        "--b1\r\n" +
        "Content-Type: text/plain; charset=utf-8\r\n" +
        "Content-Transfer-Encoding: quoted-printable\r\n\r\n" +
        "Gr=C3=BC=C3=9Fe, ein langer Satz wird hier wei=\r\nch umbrochen.\r\n" +
        "--b1\r\n" +
        "Content-Type: message/rfc822\r\n\r\n" +
        "From: b@example.invalid\r\n" +
        "Subject: =?utf-8?B?w5xiZXJ3ZWlzdW5n?=\r\n" +
        "Content-Type: multipart/mixed; boundary=\"b2\"\r\n\r\n" +
        "--b2\r\n" +
        "Content-Type: text/html; charset=utf-8\r\n\r\n" +
        "<p>Bitte <a href=\"https://pay.example.invalid/login?a=1&amp;b=2\">hier</a> bestaetigen.</p>\r\n" +
        "--b2\r\n" +
        "Content-Type: application/octet-stream; name=\"daten.bin\"\r\n" +
        "Content-Transfer-Encoding: base64\r\n\r\n" +
        "AAECAwQFBgcICQ==\r\n" +
        "--b2--\r\n" +
        "--b1--\r\n";

    [Fact]
    public void MultipartMailWithQuotedPrintableBodyAndNestedMessage()
    {
        var mail = MailInspector.Parse(Encoding.ASCII.GetBytes(NestedMail), 1 << 20, 500, 12);

        // The trailing "=" before CRLF joins "wei" and "ch" into one word, and the =XX pairs are
        // UTF-8 bytes.
        Assert.Contains("Grüße, ein langer Satz wird hier weich umbrochen.", mail.BodyText.ToString());
        Assert.Empty(mail.Unchecked);
        // The forwarded mail shows up as an attachment whose Embedded holds the parsed inner
        // message.
        var inner = Assert.Single(mail.Attachments).Embedded!;
        Assert.Equal("Überweisung", inner.Subject);
        // The "&amp;" in the href is unescaped to "&".
        Assert.Equal(["https://pay.example.invalid/login?a=1&b=2"], Links.FromHtml(inner.BodyHtml.ToString(), 10));
        var data = Assert.Single(inner.Attachments);
        Assert.Equal("daten.bin", data.Name);
        Assert.Equal(Enumerable.Range(0, 10).Select(i => (byte)i), data.Data);
    }

    /// <summary>
    /// A 5-byte cap is below the 10-byte attachment, depth 0 stops the nested message, and 1
    /// attachment is fewer than the parts present. Each case is expected to yield exactly one code.
    /// </summary>
    [Theory]
    [InlineData(5, 500, 12, "MAIL_ATTACHMENT:daten.bin")]
    [InlineData(1 << 20, 500, 0, "MAIL_DEPTH")]
    [InlineData(1 << 20, 1, 12, "MAIL_PARTS")]
    public void MailLimitsGiveTheirMailCodes(long maxBytes, int maxAttachments, int maxDepth, string expected)
    {
        var mail = MailInspector.Parse(Encoding.ASCII.GetBytes(NestedMail), maxBytes, maxAttachments, maxDepth);

        // Collects codes from the top level and one level of embedded mail, because a limit can
        // strike inside the forwarded message.
        var codes = mail.Unchecked.Concat(mail.Attachments.SelectMany(a => a.Embedded?.Unchecked ?? []))
            .Select(u => u.Detail);
        Assert.Equal([expected], codes);
    }

    [Fact]
    public void LooksLikeMailLeavesOutTheHeaderLineCutOffAtTheEndOfTheHead()
    {
        // A header block longer than the 16 KB read: the cut falls inside the name "Received".
        var head = "From: a@example.invalid\r\nDate: Wed, 09 Dec 2026 09:12:00 +0100\r\n";
        // head is 64 characters, so the padding is 16384 − 4 − 64 − 9 = 16307 characters. "X-Pad:
        // " plus padding plus CRLF ends at offset 16380, which leaves the 16 KB read cut after
        // "Rece". That half header name must not make the data fail as mail.
        head += "X-Pad: " + new string('a', 16 * 1024 - 4 - head.Length - 9) + "\r\nReceived: from x\r\n\r\nText";

        Assert.True(MailInspector.LooksLikeMail(Encoding.ASCII.GetBytes(head)));
    }

    [Theory]
    [InlineData("Das Passwort lautet: „Rech2026“.", "Rech2026")]
    [InlineData("Kennwort für das Archiv:\r\n  x7-Q!z", "x7-Q!z")]
    [InlineData("The password is s3cret, thanks", "s3cret")]
    public void PasswordCandidatesFindTheAnnouncedPassword(string text, string expected)
    {
        Assert.Contains(expected, MailInspector.PasswordCandidates(text, 8));
    }

    [Fact]
    public void LinksFromHtmlAndTextAreJudgedByTheirTarget()
    {
        // A relative link and a mailto link are dropped, while uppercase HREF and an unquoted
        // attribute value are still read.
        var html = "<a href=\"/relativ\">x</a><a href='mailto:a@b.invalid'>m</a>" +
                   "<a HREF=\"https://dl.example.com/setup.exe?user=max&amp;t=1\">s</a>" +
                   "<a href=http://192.168.10.5/x.zip>i</a>";
        var fromHtml = Links.FromHtml(html, 10).ToList();
        Assert.Equal(["https://dl.example.com/setup.exe?user=max&t=1", "http://192.168.10.5/x.zip"], fromHtml);

        var fromText = Links.FromText("Siehe www.example.org/Rechnung.iso. Oder (https://example.org/a.pdf).", 10).ToList();
        Assert.Equal(["http://www.example.org/Rechnung.iso", "https://example.org/a.pdf"], fromText);

        // Judged by path and host: the first link ends in .exe, and the second ends in .zip on an
        // IP address.
        Assert.Equal([true, false], fromHtml.Select(Links.PointsToProgram));
        Assert.Equal([false, true], fromHtml.Select(Links.PointsToArchive));
        Assert.Equal([false, true], fromHtml.Select(Links.HasIpHost));
        Assert.True(Links.PointsToArchive(fromText[0]));
        // For evidence the query is replaced by "?…", so values such as user names are not shown.
        Assert.Equal("https://dl.example.com/setup.exe?…", Links.ForEvidence(fromHtml[0]));
        // Scheme and host are lowercased, the default port 80 and the fragment are dropped, and a
        // non-web scheme gives null.
        Assert.Equal("http://example.com/a?b", Links.Normalize("HTTP://Example.COM:80/a?b#frag"));
        Assert.Null(Links.Normalize("javascript:alert(1)"));
    }

    /// <summary>
    /// The registrable domain must respect multi-label suffixes such as co.uk. For
    /// google.com.evil.net it is evil.net, and two different IP addresses are never the same site.
    /// </summary>
    [Theory]
    [InlineData("cdn.shop.example.co.uk", "example.co.uk", true)]
    [InlineData("www.evil.com", "download.evil.com", true)]
    [InlineData("google.com.evil.net", "google.com", false)]
    [InlineData("10.0.0.1", "20.0.0.1", false)]
    public void SameSiteComparesTheRegistrableDomain(string a, string b, bool expected)
    {
        Assert.Equal(expected, Links.SameSite(a, b));
    }

    [Fact]
    public void HtmlPageWithEmbeddedProgramYieldsPayloadAndLinks()
    {
        // A minimal PE: "MZ" at offset 0, the PE header offset 128 stored at byte 60, and "PE\0\0"
        // at 128. Its 1024 bytes encode to 1368 base64 characters.
        var pe = new byte[1024];
        "MZ"u8.CopyTo(pe);
        BinaryPrimitives.WriteInt32LittleEndian(pe.AsSpan(60), 128);
        "PE\0\0"u8.CopyTo(pe.AsSpan(128));
        var page = "<html><a href=\"https://example.com/info\">i</a><script>var a=document.createElement('a');" +
                   "a.href='data:application/octet-stream;base64," + Convert.ToBase64String(pe) + "';" +
                   "a.download='Rechnung.exe';a.click();</script></html>";

        // The page name and a 1 MiB cap on a decoded payload.
        var report = HtmlInspector.Inspect(Encoding.ASCII.GetBytes(page), "seite.html", 1 << 20);

        var payload = Assert.Single(report.Payloads);
        Assert.Equal("Rechnung.exe", payload.Name);
        Assert.Equal(pe, payload.Bytes);
        Assert.Contains("https://example.com/info", report.Links);
        // The decoder stops one byte past the limit, so an oversized payload is dropped.
        Assert.Empty(HtmlInspector.Inspect(Encoding.ASCII.GetBytes(page), "seite.html", 1000).Payloads);
    }

    [Fact]
    public void VbaInspectorFlagsAutoOpenShellAndHighEntropy()
    {
        // The macro calls AutoOpen and runs a shell command. The 2048 apostrophes are low-entropy
        // padding, so the plain text should give exactly two hits.
        var macro = "Sub AutoOpen()\r\n  Set sh = CreateObject(\"WScript.Shell\")\r\n  sh.Run \"cmd /c calc\"\r\nEnd Sub\r\n";
        var text = Encoding.UTF8.GetBytes(macro + new string('\'', 2048));
        var random = new byte[4096];
        // Seed 7 makes the 4096 random bytes the same on every run, so the entropy result is
        // stable.
        new Random(7).NextBytes(random);

        var plain = VbaInspector.Inspect(text);
        var packed = VbaInspector.Inspect([.. text, .. random]);

        Assert.Equal(2, plain.Count);
        Assert.Contains(plain, h => h.StartsWith("auto-execution"));
        Assert.Contains(plain, h => h.StartsWith("CVE-2026-21509"));
        Assert.Contains(packed, h => h.StartsWith("high-entropy windows"));
    }

    [Fact]
    public void MzHeaderWithPeOffsetNearIntMaxIsNoExecutable()
    {
        // The stored PE offset lies far beyond the 256-byte head, and adding the 4-byte signature
        // length to it would pass int.MaxValue.
        var head = new byte[256];
        "MZ"u8.CopyTo(head);
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(60), int.MaxValue - 2);

        // The test expects such a file not to be treated as executable.
        Assert.NotEqual(FileKind.Executable, FileSniffer.Detect(head, "daten.bin"));
    }

    [Fact]
    public void MsgAttachmentsAreInlineOnlyWithTheirFlag()
    {
        // Builds a property stream: a zeroed header of the given size, then one 16-byte entry per
        // property, holding the tag and the value as 8 bytes each.
        static byte[] Props(int header, params (uint Tag, int Value)[] props) =>
            [.. new byte[header], .. props.SelectMany(p => BitConverter.GetBytes((ulong)p.Tag).Concat(BitConverter.GetBytes((ulong)p.Value)))];
        const string a0 = "__attach_version1.0_#00000000/", a1 = "__attach_version1.0_#00000001/";
        // Both attachments carry property 0x37050003 with value 1, a file name and data. Only the
        // second also has 0x37140003 with value 4, and that is the one expected to be inline. The
        // top-level properties header is 32 bytes, the attachment headers 8.
        var cf = new CompoundFile(Cfb(
            ("__properties_version1.0", Props(32)),
            ("__substg1.0_0037001F", Encoding.Unicode.GetBytes("Rechnung")),
            (a0 + "__properties_version1.0", Props(8, (0x37050003, 1))),
            (a0 + "__substg1.0_3707001F", Encoding.Unicode.GetBytes("Rechnung.pdf")),
            (a0 + "__substg1.0_37010102", "%PDF-1.4"u8.ToArray()),
            (a1 + "__properties_version1.0", Props(8, (0x37050003, 1), (0x37140003, 4))),
            (a1 + "__substg1.0_3707001F", Encoding.Unicode.GetBytes("logo.png")),
            (a1 + "__substg1.0_37010102", [0x89, .. "PNG"u8])));

        // Limits of 1 MiB of data and 10 attachments.
        var msg = MsgInspector.Parse(cf, 1 << 20, 10);

        Assert.True(MsgInspector.IsMsg(cf));
        Assert.Equal("Rechnung", msg.Subject);
        Assert.Equal([("Rechnung.pdf", false), ("logo.png", true)], msg.Attachments.Select(a => (a.Name, a.Inline)));
    }

    [Fact]
    public void PdfStreamWithADirectLengthNearIntMaxIsReadUpToEndstream()
    {
        // The declared length of 2,147,483,640 bytes dwarfs the 3 actual bytes. The reader must
        // still reach object 2 and its URI, so it is expected to fall back to "endstream".
        var pdf = "%PDF-1.4\n1 0 obj\n<</Length 2147483640>>\nstream\nabc\nendstream\nendobj\n" +
                  "2 0 obj\n<</S/URI/URI(https://beispiel.example/a)>>\nendobj\n%%EOF";

        var report = PdfInspector.Inspect(Encoding.Latin1.GetBytes(pdf));

        Assert.Equal(["https://beispiel.example/a"], report.Links);
    }

    [Fact]
    public void PdfPageEventActionInItsOwnObjectIsAnAutomaticLink()
    {
        // The page's /AA dictionary refers to object 2 for /O, so the URI action sits in its own
        // object and is reached only through the reference.
        var pdf = "%PDF-1.4\n1 0 obj\n<</Type/Page/AA<</O 2 0 R>>>>\nendobj\n" +
                  "2 0 obj\n<</S/URI/URI(https://beispiel.example/los)>>\nendobj\n%%EOF";

        var report = PdfInspector.Inspect(Encoding.Latin1.GetBytes(pdf));

        Assert.Contains(report.Evidence, e => e.Code == "PDF_URI_AUTO" && e.Detail.Contains("beispiel.example/los"));
    }

    // ---- test data builders ----

    /// <summary>A version 3 compound file with no mini stream (cutoff 0): sector 0 the FAT, then
    /// the directory, then each stream in whole sectors. Storages come from the "/" paths.</summary>
    private static byte[] Cfb(params (string Path, byte[] Data)[] streams)
    {
        // Index 0 is the root, followed by every storage prefix in first-seen order, so storages
        // counts the root as well. In the MSG test this gives the root plus the two attachment
        // storages, which makes storages 3.
        var names = new List<string> { "" };
        foreach (var (path, _) in streams)
            for (var i = path.IndexOf('/'); i >= 0; i = path.IndexOf('/', i + 1))
                if (!names.Contains(path[..i])) names.Add(path[..i]);
        var storages = names.Count;
        names.AddRange(streams.Select(s => s.Path));
        // Four 128-byte entries fit in a 512-byte sector. For example, 3 storages plus 8 streams
        // make 11 entries and (11 + 3) / 4 = 3 sectors.
        var dirSectors = (names.Count + 3) / 4;
        // FAT entry 0 marks sector 0 as a FAT sector (0xFFFFFFFD). The directory sectors
        // 1..dirSectors are then chained, with the last one ending the chain (0xFFFFFFFE).
        var fat = new List<uint> { 0xFFFFFFFD };
        for (var i = 1; i <= dirSectors; i++) fat.Add(i == dirSectors ? 0xFFFFFFFE : (uint)i + 1);
        var starts = new List<uint>();
        foreach (var (_, data) in streams)
        {
            // Each stream takes whole sectors, and start records its first FAT index. A 20-byte
            // stream uses one sector, a 513-byte stream two.
            var n = (data.Length + 511) / 512;
            starts.Add((uint)fat.Count);
            for (var i = 1; i <= n; i++) fat.Add(i == n ? 0xFFFFFFFE : (uint)fat.Count + 1);
        }
        // The header comes first, then one sector per FAT entry, so sector k starts at 512·(1 +
        // k). A single FAT sector holds 128 entries, which limits a fixture to 128 sectors.
        var file = new byte[512 * (1 + fat.Count)];
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(file, 0);
        // Header fields: major version 3, byte order 0xFFFE, 512-byte sectors (shift 9) and
        // 64-byte mini sectors (shift 6).
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(26), 3);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(28), 0xFFFE);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(30), 9);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(32), 6);
        // One FAT sector, with the directory starting at sector 1. The mini stream cutoff at
        // offset 56 stays 0.
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(44), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(48), 1);
        // There is no mini FAT and no extra DIFAT sector, so both chains start with end-of-chain.
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(60), 0xFFFFFFFE);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(68), 0xFFFFFFFE);
        // The DIFAT array in the header is marked free except for its first slot, which names
        // sector 0 as the FAT.
        file.AsSpan(76, 436).Fill(0xFF);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(76), 0);
        for (var i = 0; i < fat.Count; i++) BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(512 + i * 4), fat[i]);
        string Parent(string p) => p.LastIndexOf('/') is var i and >= 0 ? p[..i] : "";
        for (var e = 0; e < names.Count; e++)
        {
            var d = file.AsSpan(1024 + e * 128, 128);
            var name = e == 0 ? "Root Entry" : names[e][(names[e].LastIndexOf('/') + 1)..];
            Encoding.Unicode.GetBytes(name).CopyTo(d);
            // The name length counts bytes, including the two-byte terminating null.
            BinaryPrimitives.WriteUInt16LittleEndian(d[64..], (ushort)(name.Length * 2 + 2));
            // Entry type 5 is the root, 1 a storage and 2 a stream.
            d[66] = (byte)(e == 0 ? 5 : e < storages ? 1 : 2);
            // Siblings are chained through Right; the first child hangs off its storage.
            var next = names.FindIndex(e + 1, n => e > 0 && Parent(n) == Parent(names[e]));
            // The child is the first entry whose parent is this storage. For the root that is the
            // first top-level name, because top-level paths have parent "".
            var child = names.FindIndex(n => n.Length > 0 && e < storages && Parent(n) == names[e]);
            // No entry uses a left sibling.
            BinaryPrimitives.WriteUInt32LittleEndian(d[68..], 0xFFFFFFFF);
            BinaryPrimitives.WriteUInt32LittleEndian(d[72..], next < 0 ? 0xFFFFFFFF : (uint)next);
            BinaryPrimitives.WriteUInt32LittleEndian(d[76..], child < 0 ? 0xFFFFFFFF : (uint)child);
            // Storages, the root included, have no data chain and size 0, so no mini stream
            // exists.
            BinaryPrimitives.WriteUInt32LittleEndian(d[116..], e < storages ? 0xFFFFFFFE : starts[e - storages]);
            BinaryPrimitives.WriteUInt32LittleEndian(d[120..], e < storages ? 0 : (uint)streams[e - storages].Data.Length);
        }
        // Each stream is copied to the offset of its first sector.
        for (var s = 0; s < streams.Length; s++) streams[s].Data.CopyTo(file, 512 * (1 + (int)starts[s]));
        return file;
    }

    /// <summary>
    /// Writes a stored (method 0) single-entry ZIP whose data is ZipCrypto-encrypted. Common emits
    /// the fields that the local header and the central directory share, and flags and crcDamage
    /// let a test break one thing at a time.
    /// </summary>
    private static byte[] ZipCryptoZip(string name, byte[] plain, string password, ushort flags, uint crcDamage)
    {
        var crc = Crc32(plain);
        const ushort time = 0x5A3C;
        // With bit 3 (data descriptor) set, the check byte is the high byte of the time (0x5A3C
        // gives 0x5A); otherwise it is the high byte of the CRC. A password is accepted only when
        // the decrypted twelfth header byte matches it.
        var check = (flags & 8) != 0 ? (byte)(time >> 8) : (byte)(crc >> 24);
        byte[] header = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, check];
        // The 12-byte header is encrypted in front of the data, so the compressed size is 12 more
        // than the plain size.
        var cipher = ZipCryptoEncrypt(password, [.. header, .. plain]);
        var nameBytes = Encoding.ASCII.GetBytes(name);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        void Common()
        {
            w.Write((ushort)20); w.Write(flags); w.Write((ushort)0); w.Write(time); w.Write((ushort)0x5B8F);
            // crcDamage alters only the stored CRC. With 0xFF, only its low byte changes, so the
            // check byte taken from crc >> 24 still verifies the right password, but the CRC of
            // the decrypted data no longer matches.
            w.Write(crc ^ crcDamage); w.Write(cipher.Length); w.Write(plain.Length);
            w.Write((ushort)nameBytes.Length); w.Write((ushort)0);
        }
        w.Write(0x04034B50u); Common(); w.Write(nameBytes); w.Write(cipher);
        var central = (int)ms.Position;
        // The central record adds version-made-by, then the shared fields, then comment length,
        // disk number, internal and external attributes and local header offset 0.
        w.Write(0x02014B50u); w.Write((ushort)20); Common();
        w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); w.Write(0u); w.Write(0u); w.Write(nameBytes);
        var end = (int)ms.Position;
        // The end record gives one entry on this disk and in total, the central directory's size
        // and offset, and no comment.
        w.Write(0x06054B50u); w.Write(0u); w.Write((ushort)1); w.Write((ushort)1);
        w.Write(end - central); w.Write(central); w.Write((ushort)0);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// The classic ZipCrypto stream cipher: three keys start at fixed values and are first mixed
    /// with the password bytes. Each data byte is then XORed with a key-stream byte, after which
    /// the keys are updated with the plain byte.
    /// </summary>
    private static byte[] ZipCryptoEncrypt(string password, byte[] plain)
    {
        uint k0 = 0x12345678, k1 = 0x23456789, k2 = 0x34567890;
        void Update(byte b)
        {
            k0 = Crc32Byte(k0, b);
            // uint arithmetic wraps modulo 2^32, which the cipher relies on.
            k1 = (k1 + (k0 & 0xFF)) * 134775813 + 1;
            k2 = Crc32Byte(k2, (byte)(k1 >> 24));
        }
        foreach (var b in Encoding.ASCII.GetBytes(password)) Update(b);
        var output = new byte[plain.Length];
        for (var i = 0; i < plain.Length; i++)
        {
            // The key-stream byte is bits 8–15 of t·(t XOR 1), where t is the low 16 bits of k2
            // with bit 1 set.
            var t = (k2 | 2) & 0xFFFF;
            output[i] = (byte)(plain[i] ^ (byte)((t * (t ^ 1)) >> 8));
            Update(plain[i]);
        }
        return output;
    }

    private static uint Crc32Byte(uint crc, byte b)
    {
        crc ^= b;
        // Reflected CRC-32 with polynomial 0xEDB88320. -(crc & 1) is all ones when the low bit is
        // set and zero otherwise, so the polynomial is applied only then.
        for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        return crc;
    }

    /// <summary>
    /// Starts from all ones and inverts the result, as standard CRC-32 does.
    /// </summary>
    private static uint Crc32(byte[] data) => ~data.Aggregate(~0u, Crc32Byte);

    // 22 sectors: primary descriptor (16), terminator (17), root folder (18) with README.TXT and
    // the folder TOOLS (19), which holds the hidden RUN.EXE; file data in 20 and 21.
    private static byte[] Iso()
    {
        var iso = new byte[22 * 2048];
        Descriptor(iso, 16, 1, "CD001");
        // Logical block size 2048 at offset 128. The root folder's record follows at offset 156.
        BinaryPrimitives.WriteUInt16LittleEndian(iso.AsSpan(16 * 2048 + 128), 2048);
        // Root record: sector 18, one 2048-byte sector, flags 2 (directory), and the single-byte
        // name 0 used for the folder itself.
        Record(iso, 16 * 2048 + 156, 18, 2048, 2, [0]);
        Descriptor(iso, 17, 255, "CD001");
        // Names 0 and 1 are the "." and ".." records that each folder starts with.
        var at = Record(iso, 18 * 2048, 18, 2048, 2, [0]);
        at = Record(iso, at, 18, 2048, 2, [1]);
        // README.TXT: data in sector 20, 5 bytes ("hello"), flags 0.
        at = Record(iso, at, 20, 5, 0, "README.TXT;1"u8.ToArray());
        Record(iso, at, 19, 2048, 2, "TOOLS"u8.ToArray());
        at = Record(iso, 19 * 2048, 19, 2048, 2, [0]);
        at = Record(iso, at, 18, 2048, 2, [1]);
        // Flags 1 sets the bit that hides the entry, which the reader reports as hidden.
        Record(iso, at, 21, 4, 1, "RUN.EXE;1"u8.ToArray());
        "hello"u8.CopyTo(iso.AsSpan(20 * 2048));
        "MZ!!"u8.CopyTo(iso.AsSpan(21 * 2048));
        return iso;
    }

    private static void Descriptor(byte[] iso, int sector, byte type, string id)
    {
        // Type 1 is the primary descriptor, 255 the terminator and 0 a boot record. The identifier
        // occupies bytes 1–5 and the version byte is 6.
        iso[sector * 2048] = type;
        Encoding.ASCII.GetBytes(id).CopyTo(iso, sector * 2048 + 1);
        iso[sector * 2048 + 6] = 1;
    }

    private static int Record(byte[] iso, int at, int sector, int size, byte flags, byte[] name)
    {
        // 33 fixed bytes plus the name, padded to an even length. README.TXT;1 has 12 bytes, so
        // the record is 33 + 12 + 1 = 46; TOOLS has 5 bytes, so it is 38.
        var length = 33 + name.Length + (name.Length % 2 == 0 ? 1 : 0);
        iso[at] = (byte)length;
        // Only the little-endian halves of the extent and size are written. The big-endian copies
        // at offsets 6 and 14 stay zero.
        BinaryPrimitives.WriteInt32LittleEndian(iso.AsSpan(at + 2), sector);
        BinaryPrimitives.WriteInt32LittleEndian(iso.AsSpan(at + 10), size);
        iso[at + 25] = flags;
        // The flags go at offset 25 and the name length at offset 32, right before the name
        // itself.
        iso[at + 32] = (byte)name.Length;
        name.CopyTo(iso, at + 33);
        return at + length;
    }
}
