/*
 * View-model wrappers turn scan results, system state items and navigation entries into display
 * strings, localized through Loc's current language. ScanItemVm derives its name, location, reason
 * and fact rows from one ScanItemResult. An entry with an InnerPath is shown as content inside its
 * container file. Most ScanItemVm properties are recomputed on each read rather than cached.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BribeRio.Guard.Core.Inventory;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Texts;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>
/// A label/value row for the detail view; Mono is set only for the SHA-256 value built in Facts.
/// </summary>
public sealed record Fact(string Label, string Value, bool Mono = false);

public sealed class ScanItemVm(ScanItemResult item) : ObservableObject
{
    public ScanItemResult Item { get; } = item;

    /// <summary>
    /// Inner entries get a "› " prefix. Otherwise the file name is used, falling back to the full
    /// Path when GetFileName returns empty, as for a path ending in a separator.
    /// </summary>
    public string Name => Item.InnerPath != null
        ? "› " + Item.DisplayName
        : (Path.GetFileName(Item.Path) is { Length: > 0 } file ? file : Item.Path);
    /// <summary>
    /// For inner entries this joins the container file name and the inner path, e.g. "a.zip ›
    /// docs/x.exe". Otherwise it is the directory, or "" when GetDirectoryName returns null.
    /// </summary>
    public string Location => Item.InnerPath != null
        ? Path.GetFileName(Item.Path) + " › " + Item.InnerPath
        : Path.GetDirectoryName(Item.Path) ?? "";
    public string State => Item.Effective.ToString();
    public string OutcomeText => CoreTexts.Outcome(Item.Effective, Loc.De);
    /// <summary>
    /// Empty only when there is no positive size and no hash, so a zero-byte file that has a hash
    /// still shows a size.
    /// </summary>
    public string SizeText => Item.Size <= 0 && Item.Sha256 == null ? "" : Fmt.Size(Item.Size);
    public bool IsInner => Item.InnerPath != null;

    public string Reason
    {
        get
        {
            // Malware findings come first, then Suspicious ones, then the highest severity. The
            // title of the top finding is followed by how many others there are, so three findings
            // show "title (+2)".
            var f = Item.Findings.OrderByDescending(f => f.Kind == FindingKind.Malware)
                .ThenByDescending(f => f.Kind == FindingKind.Suspicious)
                .ThenByDescending(f => f.Severity).FirstOrDefault();
            if (f != null) return CoreTexts.RuleTitle(f, Loc.De) + (Item.Findings.Count > 1 ? $" (+{Item.Findings.Count - 1})" : "");
            // With no findings, this applies the same rank test as HasContainedResult to report a
            // stronger result inside the content.
            if (Item.ContainedOutcome is { } inner && ScanItemResult.Rank(inner) > ScanItemResult.Rank(Item.Outcome))
                return Loc.De ? "Befund im Inhalt" : "Result inside";
            // Only the first unchecked reason is shown, and "" when nothing is unchecked.
            return Item.Unchecked.Count > 0
                ? CoreTexts.Reason(Item.Unchecked[0].Reason, Loc.De)
                : "";
        }
    }

    /// <summary>
    /// Uses the same ordering as Reason, so the first row matches the Reason title; a new list is
    /// built on every read.
    /// </summary>
    public IReadOnlyList<FindingVm> Findings => Item.Findings
        .OrderByDescending(f => f.Kind == FindingKind.Malware)
        .ThenByDescending(f => f.Kind == FindingKind.Suspicious)
        .ThenByDescending(f => f.Severity)
        .Select(f => new FindingVm(f)).ToList();

    public IReadOnlyList<Fact> Facts
    {
        get
        {
            var de = Loc.De;
            // The kind row comes first, and the size is added only when it is above zero.
            var fact = new List<Fact>
            {
                new(Loc.T("fd.kind"), CoreTexts.FileKindName(Item.Kind, de) + (Item.Size > 0 ? " · " + Fmt.Size(Item.Size) : ""))
            };
            if (Item.InnerPath != null) fact.Add(new Fact(Loc.T("fd.inner"), Item.InnerPath));
            if (Item.OpenedWithMailPassword) fact.Add(new Fact(Loc.T("fd.decrypted"), Loc.T("fd.decryptedValue")));
            if (Item.Sha256 != null) fact.Add(new Fact(Loc.T("fd.sha"), Item.Sha256, true));
            // The origin row is always present, with the host URL appended when the zone has one.
            fact.Add(new Fact(Loc.T("fd.origin"), CoreTexts.Zone(Item.Zone, de) + (Item.Zone?.HostUrl != null ? " · " + Item.Zone.HostUrl : "")));
            // The signature row always appears for Executable, Script and Msi, even when there is
            // no signature. Other kinds show it only when one exists.
            if (Item.Kind is FileKind.Executable or FileKind.Script or FileKind.Msi
                || Item.Signature != null)
                fact.Add(new Fact(Loc.T("fd.signature"), CoreTexts.Signature(Item.Signature, de)));
            // The provider row is always added last.
            fact.Add(new Fact(Loc.T("fd.provider"), Item.ProviderChecked ? Loc.T("fd.providerChecked") : Loc.T("fd.providerNot")));
            return fact;
        }
    }

    /// <summary>
    /// Details starting with "IO_" are left off, and Distinct merges identical lines, so two
    /// entries with the same reason and no detail show once.
    /// </summary>
    public IReadOnlyList<string> UncheckedLines => Item.Unchecked
        .Select(u => CoreTexts.Reason(u.Reason, Loc.De) + (u.Detail.Length > 0 && !u.Detail.StartsWith("IO_") ? " · " + CoreTexts.UncheckedDetail(u.Detail, Loc.De) : "")).Distinct().ToList();

    // Befunde aus einem Inhalt, der in diesem Eintrag liegt.
    public bool HasContainedResult => Item.ContainedOutcome is { } o && ScanItemResult.Rank(o) > ScanItemResult.Rank(Item.Outcome);
}

public sealed class StateItemVm(StateItem item)
{
    public StateItem Item { get; } = item;
    public string State => item.Level.ToString();
    public string Title => Loc.Of(item.Title);
    public string Value => Loc.Of(item.Value);
    public string Detail => item.Detail is { } d ? Loc.Of(d) : "";
    /// <summary>
    /// Builds the text key from the level's enum name, e.g. "state." followed by that name.
    /// </summary>
    public string LevelText => Loc.T("state." + item.Level);
    public string Source => Loc.F("sys.source", item.Source);
}

public sealed partial class NavItem : ObservableObject
{
    public NavItem(string key, string titleKey, string icon)
    {
        Key = key; TitleKey = titleKey; Icon = icon;
        // Title has no backing field, so a change notification is raised for it whenever the
        // language changes.
        Loc.Instance.LanguageChanged += () => OnPropertyChanged(nameof(Title));
    }
    public string Title => Loc.T(TitleKey);
    public string Key { get; }
    public string TitleKey { get; }
    public string Icon { get; }
    /// <summary>
    /// The toolkit generates the notifying properties IsSelected, Badge and BadgeState from these
    /// fields; BadgeState starts as "info".
    /// </summary>
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private int _badge;
    [ObservableProperty] private string _badgeState = "info";
}
