/*
 * Wraps one autostart entry and its change against the baseline for display, turning raw fields
 * into localized text through Loc.T keys and the Loc.De flag. Findings and Facts build new lists
 * on every read, and Reason picks a single finding. Refresh raises change notifications only for
 * StateText and ToggleText, so whoever changes the entry's enabled state must call it for the view
 * to update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeRio.Guard.Core.Inventory;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Texts;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>Ein Autostart-Eintrag mit seiner Änderung gegenüber der Basislinie.</summary>
public sealed class AutostartVm : ObservableObject
{
    public AutostartVm(AutostartEntry entry, AutostartBaseline.Change change)
    {
        Entry = entry;
        Change = change;
    }

    public AutostartEntry Entry { get; }
    public AutostartBaseline.Change Change { get; }

    public string Name      => Entry.Name;
    /// <summary>
    /// The resource key is built from the source's string form, so every source value needs a
    /// matching "sys.src." text.
    /// </summary>
    public string SourceText => Loc.T("sys.src." + Entry.Source);
    public string Command   => Entry.Command;
    /// <summary>
    /// Uses the signer when a signature exists; without one it shows the unsigned label only if the
    /// file exists, otherwise an empty string.
    /// </summary>
    public string? Publisher => Entry.Signature?.Signer ?? (Entry.FileExists ? Loc.T("sys.unsigned") : "");
    public string ScopeText  => Entry.Machine ? Loc.T("sys.allUsers") : Loc.T("sys.thisUser");
    public string StateText  => Entry.Enabled ? Loc.T("common.on") : Loc.T("common.off");
    public string State      => Entry.Outcome.ToString();
    public string ChangeText => Change switch
    {
        AutostartBaseline.Change.New     => Loc.T("sys.new"),
        AutostartBaseline.Change.Changed => Loc.T("sys.changed"),
        _ => "",
    };

    /// <summary>Der wichtigste Befund: Risiken zuerst, dann nach Schwere.</summary>
    public string Reason => Entry.Findings.Count > 0
        ? CoreTexts.RuleTitle(Entry.Findings
            .OrderByDescending(f => f.Kind == FindingKind.Suspicious).ThenByDescending(f => f.Severity).First(), Loc.De)
        : "";

    /// <summary>Alle Befunde des Eintrags.</summary>
    public IReadOnlyList<FindingVm> Findings
        => Entry.Findings.Select(f => new FindingVm(f)).ToList();

    /// <summary>Ob sich der Eintrag an- und abschalten lässt.</summary>
    public bool CanToggle => Entry.CanToggle;

    /// <summary>
    /// Names the action, not the state: an enabled entry offers the disable label.
    /// </summary>
    public string ToggleText => Entry.Enabled ? Loc.T("sys.disable") : Loc.T("sys.enable");

    /// <summary>Ort · Datei · Signatur · Gilt für.</summary>
    public IReadOnlyList<Fact> Facts
    {
        get
        {
            // The last fact appends RunAs after " · " only when it is set, otherwise just the
            // scope text.
            return
            [
                new(Loc.De ? "Ort" : "Location", Entry.Location, false),
                new(Loc.De ? "Datei" : "File", Entry.FilePath ?? "–", false),
                new(Loc.T("fd.signature"), CoreTexts.Signature(Entry.Signature, Loc.De), false),
                new(Loc.De ? "Gilt für" : "Applies to", ScopeText + (Entry.RunAs != null ? $" · {Entry.RunAs}" : ""), false),
            ];
        }
    }

    /// <summary>Meldet Zustand und Schaltertext neu.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(ToggleText));
    }
}
