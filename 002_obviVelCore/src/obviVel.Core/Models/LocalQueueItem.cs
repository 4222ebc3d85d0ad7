namespace obviVel.Core.Models;

/// <summary>One render waiting in the local queue.</summary>
public class LocalQueueItem
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>Wire value of <see cref="QueueItemStatus"/>.</summary>
    public string Status { get; set; } = QueueItemStatus.Pending.ToWireValue();
    public decimal? CreditsEstimated { get; set; }
    public string SaveFolder { get; set; } = "";
    public LocalQueueRequestSnapshot RequestSnapshot { get; set; } = new();

    /// <summary>Where the captured viewport image is read from (for thumbnails).</summary>
    public string ViewportImageUrl { get; set; } = "";

    /// <summary>Server job of the last generation, kept so a lost connection can be recovered.</summary>
    public Guid? JobId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public class LocalQueueListResponse
{
    public List<LocalQueueItem> Items { get; set; } = new();
    public int Total { get; set; }
}

/// <summary>Changes to a queue item; null members are left as they are.</summary>
public class LocalQueueItemUpdateRequest
{
    public string? Name { get; set; }
    public LocalQueueRequestSnapshot? RequestSnapshot { get; set; }
    public decimal? CreditsEstimated { get; set; }
}
