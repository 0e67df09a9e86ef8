/*
 * View models for the quarantine page. QuarantineItemVm turns one QuarantineItem into display
 * strings, computed on each read. QuarantineViewModel rebuilds its Items list from
 * _main.Quarantine on each Reload and keeps the selection by item Id. DetailOpen follows Selected.
 * The Restore, Delete and Forget commands act only on the selected item, usually after a
 * confirmation through _main. Every result passes through Report, which shows a toast, reloads the
 * list and refreshes the overview page.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeRio.Guard.Core;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Quarantine;
using BribeRio.Guard.Core.Texts;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>Eine Quarantäne-Zeile.</summary>
public sealed class QuarantineItemVm
{
    public QuarantineItemVm(QuarantineItem item) => Item = item;
    public QuarantineItem Item { get; }

    public string Name => Path.GetFileName(Item.OriginalPath);
    public string From => Path.GetDirectoryName(Item.OriginalPath) ?? "";
    public string Since => Fmt.When(Item.IsolatedUtc);
    public string StateText => Loc.T("q.state." + Item.State);

    /// <summary>Status-Modifier: isoliert good · zurückgelegt info · sonst muted.</summary>
    public string State => Item.State switch
    {
        QuarantineState.Isolated => "good",
        QuarantineState.Restored => "info",
        _ => "muted",
    };

    /// <summary>
    /// Uses the rule title of the highest-severity finding. OrderByDescending is stable, so on a
    /// tie the earliest finding in the list wins. With no findings, the item's outcome text is
    /// shown instead.
    /// </summary>
    public string Reason => Item.Findings.Count > 0
        ? CoreTexts.RuleTitle(Item.Findings.OrderByDescending(f => f.Severity).First(), Loc.De)
        : CoreTexts.Outcome(Item.Outcome, Loc.De);

    public bool IsIsolated => Item.State == QuarantineState.Isolated;
    public bool CanForget => Item.State != QuarantineState.Isolated;

    /// <summary>
    /// A fresh FindingVm list is built on every read.
    /// </summary>
    public IReadOnlyList<FindingVm> Findings => Item.Findings.Select(f => new FindingVm(f)).ToList();
    public string Details => (Loc.De ? "Größe " : "Size ") + Fmt.Size(Item.Size)
        + " · SHA-256 " + Item.Sha256 + (Item.RestoredTo != null
            ? (Loc.De ? " · zurückgelegt nach " : " · restored to ") + Item.RestoredTo : "");
}

public sealed partial class QuarantineViewModel : ObservableObject, IPage
{
    private readonly MainViewModel _main;

    public ObservableCollection<QuarantineItemVm> Items { get; } = [];

    [ObservableProperty]
    private QuarantineItemVm? _selected;

    /// <summary>Detailansicht offen, solange ein Element gewählt ist.</summary>
    [ObservableProperty]
    private bool _detailOpen;

    [RelayCommand]
    private void CloseDetail() => Selected = null;

    /// <summary>
    /// CloseDetail only clears Selected; this hook is what closes the detail view.
    /// </summary>
    partial void OnSelectedChanged(QuarantineItemVm? value) => DetailOpen = value is not null;

    public QuarantineViewModel(MainViewModel main)
    {
        _main = main;
        // Item texts are computed when read, so rebuilding the rows through Reload makes bindings
        // pick up the new language.
        Loc.Instance.LanguageChanged += Reload;
    }

    public void OnShown() => Reload();

    public void Reload()
    {
        // The Id is captured before Clear. Rows are new objects after the rebuild, so the
        // selection is matched again by Id. If the item is gone, Selected becomes null and the
        // detail closes.
        string? keep = Selected?.Item.Id;
        Items.Clear();
        foreach (var item in _main.Quarantine.List())
            Items.Add(new QuarantineItemVm(item));
        Selected = Items.FirstOrDefault(i => i.Item.Id == keep);
        _main.UpdateBadges();
    }

    [RelayCommand]
    private void Restore()
    {
        // The pattern captures sel, so the callbacks act on the item chosen at click time even if
        // Selected changes before confirmation.
        if (Selected is not { IsIsolated: true } sel) return;
        _main.Confirm(Loc.F("q.confirmRestore", sel.Name), () =>
        {
            var result = _main.Quarantine.Restore(sel.Item.Id, _main.Provider, force: false);
            // If the provider still detects the file, a second, danger-styled confirmation offers
            // a forced restore. The first result is not reported, so declining leaves the list
            // unreloaded.
            if (result.Code == "STILL_DETECTED")
            {
                _main.Confirm(Loc.F("q.confirmRestoreForce", sel.Name),
                    () => Report(_main.Quarantine.Restore(sel.Item.Id, _main.Provider, force: true)),
                    danger: true);
                return;
            }
            Report(result);
        }, danger: false);
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected is not { IsIsolated: true } sel) return;
        _main.Confirm(Loc.F("q.confirmDelete", sel.Name),
            () => Report(_main.Quarantine.DeleteForever(sel.Item.Id)));
    }

    [RelayCommand]
    private void Forget()
    {
        // Only items that are no longer isolated can have their history removed.
        if (Selected is not { CanForget: true } sel) return;
        Report(_main.Quarantine.ForgetHistory(sel.Item.Id));
    }

    [RelayCommand]
    private void ShowOrigin()
    {
        // A restored item opens at its new location; otherwise at its original path.
        if (Selected is not null)
            _main.ShowInExplorer(Selected.Item.RestoredTo ?? Selected.Item.OriginalPath);
    }

    private void Report(QuarantineResult r)
    {
        // Successful results in other states, such as after Forget, show no toast.
        if (!r.Ok)
            _main.ShowToast(Loc.F("q.failed", Loc.T("q.code." + r.Code)));
        else if (r.Item?.State == QuarantineState.Restored)
            _main.ShowToast(Loc.F("q.restored", r.Item.RestoredTo ?? ""));
        else if (r.Item?.State == QuarantineState.Deleted)
            _main.ShowToast(Loc.T("q.deleted"));
        // The reload and overview refresh run on failure too.
        Reload();
        _main.Overview.Refresh();
    }
}
