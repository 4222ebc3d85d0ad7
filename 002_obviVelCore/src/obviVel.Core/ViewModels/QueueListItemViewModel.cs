/*
 * Wraps one local queue entry for display and editing in a list or grid. The constructor and Apply
 * copy values from a LocalQueueItem, keep a private clone of its request snapshot, and mirror
 * snapshot values into flat string properties that default to empty strings. Label properties are
 * computed on each read and re-notified when the value they depend on changes.
 * BuildUpdatedSnapshot returns an edited copy without touching the stored snapshot, and
 * ShouldReloadGridRowForProperty tells a grid which change notifications need a row redraw.
 */
using System;
using System.Linq;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.Utilities;

namespace obviVel.Core.ViewModels;

/// <summary>
/// Title and image bytes for a thumbnail preview; TryBuildThumbnailPreview creates one only when
/// bytes are present.
/// </summary>
public sealed record QueueThumbnailPreviewInfo(
    string Title,
    byte[] ImageBytes);

public class QueueListItemViewModel : ViewModelBase
{
    private readonly IModelCatalog _catalog;
    private bool _isSelected;
    private string _name;
    private string _viewport;
    private string _quality;
    private string _model;
    private string _userPrompt;
    private string _prompt;
    private string _aspectRatio;
    private decimal? _creditsEstimated;
    private QueueItemStatus _status;
    private byte[] _thumbnailBytes;
    /// <summary>
    /// Private copy of the request snapshot. When it is null, QualityLevel falls back to Medium and
    /// BuildUpdatedSnapshot returns null.
    /// </summary>
    private LocalQueueRequestSnapshot _snapshot;

    public QueueListItemViewModel(LocalQueueItem dto, IModelCatalog catalog)
    {
        _catalog = catalog;
        Id = dto.Id;
        _name = dto.Name;
        // Status is stored as the enum and turned back into the wire string by the Status getter.
        _status = dto.Status.TryFromWireValue();
        _creditsEstimated = dto.CreditsEstimated;
        // Cloned so that later changes to the DTO's snapshot object don't reach this item, and so
        // that BuildUpdatedSnapshot copies from a base that only ApplySnapshot replaces.
        _snapshot = CloneSnapshot(dto.RequestSnapshot);
        _userPrompt = _snapshot?.UserPrompt ?? "";
        _prompt = _snapshot?.Prompt ?? "";
        _quality = _snapshot?.Quality ?? "";
        _model = _snapshot?.Model ?? "";
        _aspectRatio = _snapshot?.AspectRatio ?? "";
        _viewport = _snapshot?.ViewportName ?? "";
        ViewportImageUrl = dto.ViewportImageUrl;
    }

    public Guid Id { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value))
            {
                OnPropertyChanged(nameof(NameDisplay));
            }
        }
    }

    /// <summary>
    /// Falls back to a placeholder for null or empty names; TryBuildThumbnailPreview also uses this
    /// value as the preview title.
    /// </summary>
    public string NameDisplay => !string.IsNullOrEmpty(_name) ? _name : "(unnamed)";

    public string Viewport
    {
        get => _viewport;
        set => SetProperty(ref _viewport, value);
    }

    public string Quality
    {
        get => _quality;
        set
        {
            if (SetProperty(ref _quality, value))
            {
                // Bind label updates to wire-value changes — same pattern as Name/NameDisplay.
                OnPropertyChanged(nameof(QualityDisplay));
            }
        }
    }

    public string QualityDisplay => QueueQuality.ToDisplayLabel(_quality);

    /// <summary>
    /// Taken from the stored snapshot, not from the Quality property, and Medium when there is no
    /// snapshot.
    /// </summary>
    public QualityLevel QualityLevel => _snapshot?.QualityLevel ?? QualityLevel.Medium;

    public string Model
    {
        get => _model;
        set
        {
            if (SetProperty(ref _model, value))
            {
                OnPropertyChanged(nameof(ModelDisplay));
            }
        }
    }

    /// <summary>
    /// Resolved through the catalog on every read, so raising ModelDisplay after Model changes is
    /// enough for the label to follow.
    /// </summary>
    public string ModelDisplay => _catalog.ResolveById(_model).DisplayName;

    public string UserPrompt
    {
        get => _userPrompt;
        set
        {
            if (SetProperty(ref _userPrompt, value))
            {
                OnPropertyChanged(nameof(PromptPreview));
            }
        }
    }

    /// <summary>
    /// Shows the user's own prompt, falling back to the full prompt when the user prompt is null,
    /// empty or whitespace.
    /// </summary>
    public string PromptPreview => TextPreview.SingleLine(
        string.IsNullOrWhiteSpace(_userPrompt) ? _prompt : _userPrompt);

    public string AspectRatio
    {
        get => _aspectRatio;
        set => SetProperty(ref _aspectRatio, value);
    }

    public decimal? CreditsEstimated
    {
        get => _creditsEstimated;
        set => SetProperty(ref _creditsEstimated, value);
    }

    public string Status
    {
        get => _status.ToWireValue();
        // The wire string is parsed before it is stored; IsPending and IsDone read the parsed
        // value but get no notification of their own here.
        set => SetProperty(ref _status, value.TryFromWireValue());
    }

    public bool IsPending => _status == QueueItemStatus.Pending;

    public bool IsDone => _status == QueueItemStatus.Done;

    public string ViewportImageUrl { get; }

    public byte[] ThumbnailBytes
    {
        get => _thumbnailBytes;
        set => SetProperty(ref _thumbnailBytes, value);
    }

    public QueueThumbnailPreviewInfo TryBuildThumbnailPreview()
    {
        var bytes = ThumbnailBytes;
        // A null or empty array yields null, so callers can skip showing a preview.
        if (bytes is null || bytes.Length <= 0)
        {
            return null;
        }

        return new QueueThumbnailPreviewInfo(NameDisplay, bytes);
    }

    // Builds a copy of the stored snapshot with the given non-null column
    // values applied; returns null when there is no snapshot or no change.
    public LocalQueueRequestSnapshot BuildUpdatedSnapshot(
        string viewport,
        string quality,
        string model,
        string aspectRatio,
        string userPrompt)
    {
        if (_snapshot is null)
        {
            return null;
        }

        // With every argument null there is nothing to apply, so no copy is made.
        if (viewport is null && quality is null && model is null && aspectRatio is null && userPrompt is null)
        {
            return null;
        }

        // Edits go to the clone, leaving _snapshot and the displayed properties unchanged; for
        // example, passing only quality returns a copy that differs in Quality and QualityLevel
        // alone.
        var updated = CloneSnapshot(_snapshot);
        if (viewport is not null)
        {
            updated.ViewportName = viewport;
        }

        if (quality is not null)
        {
            updated.Quality = quality;
            // QualityLevel is derived from the new quality string so the two snapshot fields agree
            // in the copy.
            updated.QualityLevel = QueueQuality.ToQualityLevel(quality);
        }

        if (model is not null)
        {
            updated.Model = model;
        }

        if (aspectRatio is not null)
        {
            updated.AspectRatio = aspectRatio;
        }

        if (userPrompt is not null)
        {
            updated.UserPrompt = userPrompt;
            // The edited text replaces both prompt fields, so the copy carries no older full
            // prompt alongside the new user prompt.
            updated.Prompt = userPrompt;
        }

        return updated;
    }

    /// <summary>
    /// Refreshes from a newer DTO through the property setters, so each changed value raises its
    /// notifications; Id and ViewportImageUrl keep their constructor values.
    /// </summary>
    public void Apply(LocalQueueItem dto)
    {
        Name = dto.Name;
        Status = dto.Status;
        CreditsEstimated = dto.CreditsEstimated;
        ApplySnapshot(dto.RequestSnapshot);
    }

    // Only properties that appear as visible columns warrant a grid row
    // refresh; other changes (IsPending/IsDone) are ignored.
    public static bool ShouldReloadGridRowForProperty(string propertyName) => propertyName switch
    {
        nameof(IsSelected) or
        nameof(UserPrompt) or
        nameof(Name) or
        nameof(NameDisplay) or
        nameof(AspectRatio) or
        nameof(Viewport) or
        nameof(Quality) or
        nameof(QualityDisplay) or
        nameof(ThumbnailBytes) or
        nameof(Model) or
        nameof(ModelDisplay) or
        nameof(PromptPreview) or
        nameof(CreditsEstimated) or
        nameof(Status)
            => true,
        _ => false,
    };

    /// <summary>
    /// Unlike the constructor, this assigns through setters so that changes notify.
    /// </summary>
    private void ApplySnapshot(LocalQueueRequestSnapshot snapshot)
    {
        _snapshot = CloneSnapshot(snapshot);
        UserPrompt = _snapshot?.UserPrompt ?? "";
        _prompt = _snapshot?.Prompt ?? "";
        // _prompt has no setter, so PromptPreview is raised directly to cover a change in the full
        // prompt alone.
        OnPropertyChanged(nameof(PromptPreview));
        Quality = _snapshot?.Quality ?? "";
        Model = _snapshot?.Model ?? "";
        AspectRatio = _snapshot?.AspectRatio ?? "";
        Viewport = _snapshot?.ViewportName ?? "";
    }

    private static LocalQueueRequestSnapshot CloneSnapshot(LocalQueueRequestSnapshot snapshot)
    {
        if (snapshot is null)
        {
            return null;
        }

        // Copies every field into a new instance; ReferenceImageKeys gets a new list, so adding to
        // or removing from the copy's list leaves the source list as it was.
        return new LocalQueueRequestSnapshot
        {
            CategoryId = snapshot.CategoryId,
            SceneId = snapshot.SceneId,
            StyleId = snapshot.StyleId,
            UserPrompt = snapshot.UserPrompt,
            Prompt = snapshot.Prompt,
            StylePrompt = snapshot.StylePrompt,
            ScenePrompt = snapshot.ScenePrompt,
            ReferenceStyleDescription = snapshot.ReferenceStyleDescription,
            ViewportName = snapshot.ViewportName,
            ViewportImageKey = snapshot.ViewportImageKey,
            EdgesImageKey = snapshot.EdgesImageKey,
            DepthImageKey = snapshot.DepthImageKey,
            IdPassImageKey = snapshot.IdPassImageKey,
            ReferenceImageKeys = snapshot.ReferenceImageKeys.ToList(),
            UseEdges = snapshot.UseEdges,
            UseDepth = snapshot.UseDepth,
            UseIdPass = snapshot.UseIdPass,
            EnableTranslation = snapshot.EnableTranslation,
            Quality = snapshot.Quality,
            QualityLevel = snapshot.QualityLevel,
            Model = snapshot.Model,
            AspectRatio = snapshot.AspectRatio,
        };
    }
}
