/*
 * Carries a named queue request snapshot with its estimated credits, save folder and attached
 * images, each image holding a relative path, raw bytes and MIME type.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

public sealed record LocalQueueDraftImage(string RelativePath, byte[] Bytes, string MimeType);

public sealed record LocalQueueDraftRequest
{
    public LocalQueueDraftRequest(
        string Name,
        obviVel.Core.Models.LocalQueueRequestSnapshot Snapshot,
        decimal? CreditsEstimated,
        string SaveFolder = "",
        IReadOnlyList<LocalQueueDraftImage>? Images = null)
    {
        this.Name = Name;
        this.Snapshot = Snapshot;
        this.CreditsEstimated = CreditsEstimated;
        this.SaveFolder = SaveFolder;
        // Omitting images gives an empty list rather than null; SaveFolder defaults to an empty
        // string.
        this.Images = Images ?? Array.Empty<LocalQueueDraftImage>();
    }

    public string Name { get; init; }

    public obviVel.Core.Models.LocalQueueRequestSnapshot Snapshot { get; init; }

    public decimal? CreditsEstimated { get; init; }

    public string SaveFolder { get; init; }

    public IReadOnlyList<LocalQueueDraftImage> Images { get; init; }
}
