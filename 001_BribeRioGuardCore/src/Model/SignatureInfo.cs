namespace BribeRio.Guard.Core.Model;

/// <summary>Embedded Authenticode state returned by <see cref="IAuthenticodeVerifier"/>.</summary>
public enum SignatureState
{
    /// <summary>No embedded signature, nor a catalog signature.</summary>
    Unsigned,
    /// <summary>Embedded signer chains to a trusted root and the key purpose is code signing.</summary>
    Valid,
    /// <summary>Embedded signature present, signer trusted only as a publisher.</summary>
    TrustedPublisher,
    /// <summary>Embedded signature present but not trusted.</summary>
    Untrusted,
    /// <summary>No embedded signature, but the file's hash is in a signed catalog.</summary>
    CatalogSigned,
}

/// <summary>
/// Signer and Code may be null; Code defaults to null so callers without one can omit it.
/// ViaCatalog is stored alongside State, not derived from it.
/// </summary>
public sealed record SignatureInfo(SignatureState State, string? Signer, bool ViaCatalog,
                                   string? Code = null);
