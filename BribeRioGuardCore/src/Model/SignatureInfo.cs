namespace BribeRio.Guard.Core.Model;

/// <summary>
/// Authenticode result of one file, as Trust.Authenticode returns it.
/// Signer and Code may be null; Code defaults to null so callers without one can omit it.
/// ViaCatalog is stored alongside State, not derived from it.
/// </summary>
public sealed record SignatureInfo(SignatureState State, string? Signer, bool ViaCatalog = false,
                                   string? Code = null);
