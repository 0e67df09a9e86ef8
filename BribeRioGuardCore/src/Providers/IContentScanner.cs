using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Providers;

/// <summary>
/// Miejsce na kontrolę zawartości.
///
/// <see cref="ProviderVerdict.BlockedByAdmin"/> to ważna różnica: coś zatrzymało próbę otwarcia
/// pliku — to zapisujemy — brak komunikatu nie oznacza, że plik jest czysty.
/// </summary>
public interface IContentScanner : IDisposable
{
    bool Available { get; }
    IReadOnlyList<string> ProviderNames { get; }

    ProviderResult Scan(ReadOnlySpan<byte> content, string contentName);
}

public enum ProviderVerdict
{
    /// <summary>
    /// NotDetected is the zero value, so an unset verdict reads as not detected.
    /// </summary>
    NotDetected, Detected, BlockedByAdmin, Unavailable, Failed
}
