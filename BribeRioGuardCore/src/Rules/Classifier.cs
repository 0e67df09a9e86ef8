/*
 * Turns one item's context and its gathered evidence into findings by testing fixed rule
 * conditions in turn. Each rule is keyed by an id that RuleCatalog resolves to kind, severity,
 * confidence and version. Evaluate reads zone, provider verdict, name, kind, signature and the
 * installed and in-archive flags from the context; for everything else it only tests evidence
 * codes through local helpers. Each matched rule appends a Finding that holds only the evidence
 * supporting it. Make builds a single finding the same way outside Evaluate, and Outcome folds
 * findings plus coverage into one item outcome.
 */
using System.Security.Cryptography;
using System.Text;
using BribeRio.Guard.Core.Content;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Providers;

namespace BribeRio.Guard.Core.Rules;

/// <summary>
/// An explainable OR-of-AND rule set. No ML, no hidden weights: every finding
/// carries the evidence that triggered it.
/// </summary>
public static class Classifier
{
	/// <summary>
	/// Rules are independent, so one item can yield many findings. Only branches joined by else-if
	/// exclude each other, such as GS-001/002/003 or GO-002/003/001. Findings keep the order in
	/// which rules are checked.
	/// </summary>
	public static List<Finding> Evaluate(ItemContext ctx, IReadOnlyList<Evidence> evidence)
	{
		var findings = new List<Finding>();
		// A missing zone counts as not from the internet, so every rule gated on fromInternet
		// stays silent and GO-003 and GL-002 keep their catalog severity.
		var fromInternet = ctx.Zone?.FromInternet ?? false;

		// --- AMSI ------------------------------------------------------------

		if (ctx.Provider is { Verdict: ProviderVerdict.Detected } amsi)
			Add("GA-001", [new Evidence("amsi", "AMSI_DETECTED", amsi.RawResult.ToString())]);
		else if (ctx.Provider is { Verdict: ProviderVerdict.BlockedByAdmin } blocked)
			Add("GA-002", [new Evidence("amsi", "AMSI_BLOCKED", blocked.RawResult.ToString())]);

		// --- names -----------------------------------------------------------

		if (FileSniffer.HasBidiOverride(ctx.Name))
			Add("GN-001", [new Evidence("name", "NAME_BIDI")]);

		// Path.GetExtension keeps the leading dot and returns an empty string when there is no
		// extension; the extension.Length > 0 tests below rely on that.
		var extension = Path.GetExtension(ctx.Name);
		if (FileSniffer.DisguisedExtension(ctx.Name) is { } fake)
			Add("GN-002", [new Evidence("name", "NAME_DOUBLE_EXT", fake + " → " + extension)]);
		else if (FileSniffer.HasPaddedExtension(ctx.Name))
			Add("GN-003", [new Evidence("name", "NAME_PADDED", extension)]);

		// --- content vs. extension ------------------------------------------

		// Executable content behind a document extension.
		if (ctx.Kind == FileKind.Executable && extension.Length > 0
			&& FileSniffer.DocumentLikeExtensions.Contains(extension)
			&& !FileSniffer.ExecutableExtensions.Contains(extension)
			&& !FileSniffer.LibraryExtensions.Contains(extension))
		{
			// Fires only when the extension is document-like and is listed neither as executable
			// nor as library, so an extension present in both sets gives no mismatch.
			Add("GT-001", [new Evidence("type", "TYPE_MISMATCH", "PE ≠ " + extension)]);
		}

		// --- Authenticode ----------------------------------------------------

		// Altered after signing is a different class than unsigned.
		if (ctx.Signature is { State: SignatureState.BadDigest })
			Add("GS-001", [new Evidence("authenticode", "SIG_BAD_DIGEST", ctx.Signature.Signer ?? "")]);
		else if (ctx.Signature is { State: SignatureState.Untrusted } untrusted)
			Add("GS-002", [new Evidence("authenticode", "SIG_UNTRUSTED", untrusted.Signer + " " + untrusted.Code)]);
		else if (fromInternet
			&& (ctx.Kind == FileKind.Executable || ctx.Kind == FileKind.Msi)
			&& ctx.Signature is { State: SignatureState.NotSigned })
		{
			// Unsigned alone is common; it counts for executables and
			// installers from the internet.
			Add("GS-003", [new Evidence("authenticode", "SIG_NONE"), Zone(ctx.Zone)]);
		}

		// --- Mark of the Web -------------------------------------------------

		// Any script from the internet is a suspicious baseline.
		if (fromInternet && ctx.Kind == FileKind.Script)
			Add("GW-001", [Zone(ctx.Zone)]);

		if (fromInternet && ctx.Kind == FileKind.DiskImage)
			Add("GW-002", [Zone(ctx.Zone)]);

		// --- Office macros ----------------------------------------------------

		if (Has("VBA_PROJECT"))
		{
			// Auto-executing macros weigh more, and more still from the internet.
			if (Has("VBA_AUTOEXEC") && Has("VBA_RISKY"))
				Add("GO-002", Ev("VBA_PROJECT", "VBA_AUTOEXEC", "VBA_RISKY"));
			else if (Has("VBA_AUTOEXEC"))
				Add("GO-003", Ev("VBA_PROJECT", "VBA_AUTOEXEC"), fromInternet ? Severity.High : null);
			else
				Add("GO-001", Ev("VBA_PROJECT", "VBA_RISKY"), fromInternet || Has("VBA_RISKY") ? Severity.Medium : null);
		}

		if (Has("XLM_MACROSHEET"))
			Add("GO-004", Ev("XLM_MACROSHEET"));

		// Executables smuggled into OLE packages are the typical dropper.
		var ole = Ev("OLE_PACKAGE");
		// A package whose Detail carries an executable or library extension escalates to GO-010,
		// other packages give GO-005, and no package evidence leaves ole empty so neither fires.
		if (ole.Any(p => IsExecutableName(p.Detail)))
			Add("GO-010", ole);
		else if (ole.Count > 0)
			Add("GO-005", ole);

		// Equation Editor objects.
		if (Has("OLE_EQUATION"))
			Add("GO-006", Ev("OLE_EQUATION"));

		// Ev gathers whichever listed codes are present, so a finding holds only evidence that
		// occurred, e.g. REMOTE_OLE alone gives a one-item list.
		if (Has("REMOTE_TEMPLATE") || Has("REMOTE_OLE"))
			Add("GO-007", Ev("REMOTE_TEMPLATE", "REMOTE_OLE"));

		// Fields/DDE execute without macros and are easily missed.
		if (Has("DDE_FIELD") || Has("RTF_OBJUPDATE"))
			Add("GO-008", Ev("DDE_FIELD", "RTF_OBJUPDATE"));

		if (Has("ACTIVEX"))
			Add("GO-009", Ev("ACTIVEX"));

		// --- PDF ---------------------------------------------------------------

		if (Has("PDF_LAUNCH") && !ctx.Installed)
			Add("GP-001", Ev("PDF_LAUNCH", "PDF_LAUNCH_TARGET"));

		if (Has("PDF_JAVASCRIPT"))
		{
			// JavaScript with an open or auto action on a non-installed item gives GP-002; every
			// other JavaScript case, installed items included, falls to GP-003.
			if ((Has("PDF_OPENACTION") || Has("PDF_AUTOACTION")) && !ctx.Installed)
				Add("GP-002", Ev("PDF_JAVASCRIPT", "PDF_OPENACTION", "PDF_AUTOACTION"));
			else
				Add("GP-003", Ev("PDF_JAVASCRIPT"));
		}

		// --- LNK ---------------------------------------------------------------

		if (Has("LNK_SCRIPT_HOST") && Has("LNK_STRONG_ARGS"))
			Add("GL-001", Ev("LNK_TARGET", "LNK_SCRIPT_HOST", "LNK_STRONG_ARGS"));
		else if (Has("LNK_SCRIPT_HOST"))
			Add("GL-002", Ev("LNK_TARGET", "LNK_SCRIPT_HOST"), fromInternet || ctx.InArchive ? Severity.High : null);

		if (Has("LNK_LONG_ARGS") || Has("LNK_DOC_ICON"))
			Add("GL-003", Ev("LNK_LONG_ARGS", "LNK_DOC_ICON"));

		// --- Archives ------------------------------------------------------------

		// Password-protected archives from the internet: the content cannot
		// be inspected.
		if (fromInternet && Has("ZIP_ENCRYPTED"))
			Add("GZ-001", [.. Ev("ZIP_ENCRYPTED"), Zone(ctx.Zone)]);

		if (fromInternet && Has("ZIP_CONTAINS_EXECUTABLE"))
			Add("GZ-002", [.. Ev("ZIP_CONTAINS_EXECUTABLE"), Zone(ctx.Zone)]);

		// --- Support scam -----------------------------------------------------

		if (Has("RMM_PRODUCT"))
		{
			// With an RMM product present, a pretext name upgrades the finding to GS-005; without
			// it GS-004 is raised instead.
			if (Has("NAME_PRETEXT"))
				Add("GS-005", Ev("RMM_PRODUCT", "NAME_PRETEXT"));
			else
				Add("GS-004", Ev("RMM_PRODUCT"));
		}

		if (fromInternet && Has("NAME_BRAND_UNSIGNED"))
			Add("GS-006", [.. Ev("NAME_BRAND_UNSIGNED"), Zone(ctx.Zone)]);

		// --- PDF payload and lure ----------------------------------------------

		if (Has("PDF_EMBEDDED_PROGRAM")) Add("GP-004", Ev("PDF_EMBEDDED_PROGRAM"));
		if (Has("PDF_URI_PROGRAM")) Add("GP-005", Ev("PDF_URI_PROGRAM"));
		if (Has("PDF_LURE")) Add("GP-006", Ev("PDF_LURE", "PDF_URI"));
		if (Has("PDF_URI_AUTO")) Add("GP-007", Ev("PDF_URI_AUTO"));
		// GP-008 is held back whenever PDF_URI_PROGRAM is present, so an archive or IP link is not
		// reported next to GP-005.
		if (!Has("PDF_URI_PROGRAM") && (Has("PDF_URI_ARCHIVE") || Has("PDF_URI_IP")))
			Add("GP-008", Ev("PDF_URI_ARCHIVE", "PDF_URI_IP"));

		// --- HTML smuggling ------------------------------------------------------

		if (Has("HTML_BUILDS_FILE") || Has("HTML_PAYLOAD_PROGRAM"))
			Add("GH-001", Ev("HTML_BUILDS_FILE", "HTML_EMBEDDED_PAYLOAD", "HTML_EMBEDDED_DATA", "HTML_PAYLOAD_PROGRAM"));
		if (Has("HTML_PASSWORD_FORM")) Add("GH-002", Ev("HTML_PASSWORD_FORM"));
		if (Has("HTML_REDIRECT")) Add("GH-003", Ev("HTML_REDIRECT"));

		// --- ISO container -------------------------------------------------------
		// Mark of the Web is not necessarily passed on from the disk image to
		// the files inside it.

		if (Has("ISO_HIDDEN_PROGRAM"))
			Add("GI-001", Ev("ISO_HIDDEN_PROGRAM", "ZIP_CONTAINS_EXECUTABLE"));

		// --- Mail (message container) --------------------------------------------

		if (Has("MAIL_ATTACHMENT_PROGRAM"))
			Add("GM-001", Ev("MAIL_ATTACHMENT_PROGRAM"));
		if (Has("MAIL_ARCHIVE_PASSWORD"))
			Add("GM-002", Ev("MAIL_ARCHIVE_PASSWORD"));
		// Program links take precedence: at most one of GM-003 and GM-004 appears.
		if (Has("MAIL_LINK_PROGRAM"))
			Add("GM-003", Ev("MAIL_LINK_PROGRAM"));
		else if (Has("MAIL_LINK_ARCHIVE") || Has("MAIL_LINK_IP"))
			Add("GM-004", Ev("MAIL_LINK_ARCHIVE", "MAIL_LINK_IP"));

		// The helpers below are local functions capturing ctx, evidence and findings, so declaring
		// them after the return is legal.
		return findings;

		// --- helpers ---------------------------------------------------------

		bool Has(string code) => evidence.Any(e => e.Code == code);

		// Matches by code only and keeps input order; several items with the same code are all
		// kept.
		IReadOnlyList<Evidence> Ev(params string[] codes) =>
			evidence.Where(e => codes.Contains(e.Code)).ToList();

		// A non-null severity overrides the catalog value, e.g. GL-002 for an item from the
		// internet or inside an archive becomes High; null keeps rule.Severity.
		void Add(string ruleId, IReadOnlyList<Evidence> ev, Severity? severity = null)
		{
			var rule = RuleCatalog.Get(ruleId);
			findings.Add(new Finding
			{
				Id = FindingId(ctx.ObjectKey, rule.Id),
				RuleId = rule.Id,
				RuleVersion = rule.Version,
				Kind = rule.Kind,
				Severity = severity ?? rule.Severity,
				Confidence = rule.Confidence,
				Evidence = ev,
			});
		}
	}

	/// <summary>
	/// Same construction as Add in Evaluate, for callers that already hold their evidence. A null
	/// objectKey concatenates as empty, so the hashed text then starts with "|".
	/// </summary>
	public static Finding Make(string ruleId, string? objectKey, IReadOnlyList<Evidence> evidence,
		Severity? severity = null)
	{
		var rule = RuleCatalog.Get(ruleId);
		return new Finding
		{
			Id = FindingId(objectKey, rule.Id),
			RuleId = rule.Id,
			RuleVersion = rule.Version,
			Kind = rule.Kind,
			Severity = severity ?? rule.Severity,
			Confidence = rule.Confidence,
			Evidence = evidence,
		};
	}

	/// <summary>
	/// Priority runs malware, then suspicious, then any other finding as Hint. Coverage only
	/// matters with no findings: less than full coverage yields Unchecked rather than NoFinding.
	/// </summary>
	public static ItemOutcome Outcome(IReadOnlyList<Finding> findings, Coverage coverage)
	{
		if (findings.Any(f => f.Kind == FindingKind.Malware)) return ItemOutcome.Detected;
		if (findings.Any(f => f.Kind == FindingKind.Suspicious)) return ItemOutcome.Suspicious;
		if (findings.Count > 0) return ItemOutcome.Hint;
		if (coverage != Coverage.Full) return ItemOutcome.Unchecked;
		return ItemOutcome.NoFinding;
	}

	/// <summary>
	/// Hashes the UTF-8 bytes of "key|rule" with SHA-256 and keeps the first 8 bytes as 16
	/// lowercase hex characters, so the same object and rule always get the same id.
	/// </summary>
	public static string FindingId(string? objectKey, string ruleId) =>
		Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(objectKey + "|" + ruleId)), 0, 8).ToLowerInvariant();

	/// <summary>
	/// Reached only when fromInternet is true, which implies a non-null zone. The detail is the
	/// zone id, followed by a space and the host from OfficeInspector.HostOf when a host URL is
	/// recorded.
	/// </summary>
	private static Evidence Zone(ZoneInfo zone) =>
		new("motw", "ZONE", zone.ZoneId + (zone.HostUrl is null ? "" : " " + OfficeInspector.HostOf(zone.HostUrl)));

	/// <summary>
	/// A name without an extension returns false; executable and library extensions both count.
	/// </summary>
	private static bool IsExecutableName(string name)
	{
		var ext = Path.GetExtension(name);
		return ext.Length > 0 &&
			(FileSniffer.ExecutableExtensions.Contains(ext) || FileSniffer.LibraryExtensions.Contains(ext));
	}
}
