namespace BribeRio.Guard.App.ViewModels;

/// <summary>Ein Hinweis auf der Startseite: Text, StateLevel-Name und das Werkzeug, das ein Klick öffnet (oder keins).</summary>
public sealed record TipVm(string Text, string State, string? Tool);
