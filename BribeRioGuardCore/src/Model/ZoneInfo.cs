using System.Text.Json.Serialization;

namespace BribeRio.Guard.Core.Model;

/// <summary>
/// Zone.Identifier stream (alternate data stream) content.
/// </summary>
public sealed record ZoneInfo(int ZoneId, string? HostUrl, string? ReferrerUrl)
{
    /// <summary>Internet (3), restricted (4) and any higher ZoneId count as <see cref="FromInternet"/>.</summary>
    [JsonIgnore]
    public bool FromInternet => ZoneId >= 3;
}
