using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Providers;

namespace BribeRio.Guard.Core.Rules;

/// <summary>What the rules know of one item besides its evidence.</summary>
public sealed record ItemContext(string Name, FileKind Kind, ZoneInfo? Zone, SignatureInfo? Signature,
    ProviderResult? Provider, bool InArchive, string ObjectKey, bool Installed);
