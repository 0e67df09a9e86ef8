/*
 * Wraps a Finding for display and looks up its rule in RuleCatalog once, at construction. Each
 * text property is recomputed on every read in the current language. When the rule id is not in
 * the catalog, the title falls back to the rule id and the rule texts fall back to an empty
 * string.
 */
using System.Linq;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Rules;
using C = BribeRio.Guard.Core.Texts.CoreTexts;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>Ein Fund für die Anzeige. Die Texte folgen der eingestellten Sprache.</summary>
public sealed class FindingVm
{
    private readonly DetectionRule? _rule;

    public FindingVm(Finding f)
    {
        // The lookup result is kept, and _rule stays null for an id that is not in the catalog.
        _rule = RuleCatalog.TryGet(f.RuleId, out var r) ? r : null;
        Finding = f;
    }

    public Finding Finding { get; }

    public string Title => _rule?.Title.For(Loc.De) ?? Finding.RuleId;
    public string KindText => C.Kind(Finding.Kind, Loc.De);
    /// <summary>
    /// Every kind other than Malware and Hint maps to "warn".
    /// </summary>
    public string State => Finding.Kind switch
    {
        FindingKind.Malware => "alert",
        FindingKind.Hint => "Hint",
        _ => "warn"
    };
    /// <summary>
    /// Fills the fd.rule template with rule id, rule version and the localized severity and
    /// confidence.
    /// </summary>
    public string RuleLine => Loc.F("fd.rule", Finding.RuleId, Finding.RuleVersion, C.Severity(Finding.Severity, Loc.De), C.Confidence(Finding.Confidence, Loc.De));
    public string Why => _rule?.Why.For(Loc.De) ?? "";
    /// <summary>
    /// Evidence builds a new translated list on every read.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Evidence =>
        Finding.Evidence.Select(e => C.Evidence(e, Loc.De)).ToList();
    public string NotProven => _rule?.NotProven.For(Loc.De) ?? "";
    public string Advice => _rule?.Advice.For(Loc.De) ?? "";
}
