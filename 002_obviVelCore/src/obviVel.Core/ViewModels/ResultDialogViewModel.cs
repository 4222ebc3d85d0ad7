/*
 * Backs a result window that shows one saved generation or a batch of them, lets the user tune
 * presentation adjustments with undo, and starts paid follow-up jobs (regenerate, upscale,
 * inpaint) against a render API. Setting Metadata is the hub: it parses the saved snapshot, caches
 * attachment counts, recomputes upscale limits, re-applies the saved model and quality, and
 * restores the prompt. Each job takes a fresh cancellation source from BeginProcessing and sets
 * IsProcessing, which disables the start commands. It reports progress through CreateJobProgress,
 * saves its output beside the current file through SaveDerivedAsync, replaces Metadata with the
 * new record, and ends in FinishProcessing. Adjustment setters go through SetAdjustmentValue,
 * which records undo steps and raises AdjustmentChanged. Catalog and plugin-gate events are
 * subscribed in the constructor and dropped in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using obviVel.Core.Models;
using obviVel.Core.Models.Api;
using obviVel.Core.Services;
using obviVel.Core.Services.Api;

namespace obviVel.Core.ViewModels
{
    /// <summary>
    /// Setters in this class raise dependent notifications and command re-evaluation only when
    /// SetProperty reports that the stored value actually changed.
    /// </summary>
    public class ResultDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// The single mutable adjustment state: every adjustment property reads and writes this
        /// instance, undo restores copy into it, and AdjustmentChanged hands this same object to
        /// listeners.
        /// </summary>
        public ImageProcessingParams ProcessingParams { get; } = new();

        private readonly IRenderApiClient _api;
        private readonly ISettingsService _settings;
        private readonly IInpaintImageProvider _inpaintImageProvider;
        private readonly IModelCatalog _catalog;
        private readonly IImageConformService _imageConform;
        private readonly ILocalizer _localizer;
        private readonly IPluginVersionGate _pluginVersionGate;
        private readonly DerivedResultPersister _derivedResultPersister;
        private readonly AdjustmentUndoHistory _adjustmentUndoHistory;
        /// <summary>
        /// Both upscale fields are recomputed by RefreshUpscaleConstraints from the current
        /// snapshot; the "1K" initial tier applies only until the first Metadata load or catalog
        /// change.
        /// </summary>
        private bool _currentIsUpscaled;
        private string _currentUpscaleSourceImageSize = "1K";
        /// <summary>
        /// Counts from the current snapshot, cached when Metadata changes, so the
        /// EstimatedCreditsLabel getter does not re-check reference files each time it is read.
        /// </summary>
        private int _snapshotReferenceImageCount;
        private int _snapshotGeometryControlCount;
        /// <summary>
        /// Token source of the job in flight, or null when idle; CancelProcessing and Dispose
        /// cancel through it.
        /// </summary>
        private CancellationTokenSource? _processingCts;
        private RenderingMetadata? _metadata;
        /// <summary>
        /// Starts empty, so the BatchIndex setter ignores writes until LoadBatch has supplied
        /// items.
        /// </summary>
        private IReadOnlyList<RenderingMetadata> _batchItems = Array.Empty<RenderingMetadata>();
        private int _batchIndex;
        /// <summary>
        /// Incremented once per regeneration and put into the saved file stem, so successive
        /// regenerations from one window get stems regen1, regen2 and so on; the counter is per
        /// instance.
        /// </summary>
        private int _regenSequence;

        /// <summary>
        /// Optional collaborators fall back to defaults: a gate from
        /// AllowPluginVersionGate.Instance, a persister built over the same conform service, and a
        /// fresh undo history.
        /// </summary>
        public ResultDialogViewModel(
            IRenderApiClient api,
            ISettingsService settings,
            IInpaintImageProvider inpaintImageProvider,
            IModelCatalog catalog,
            IImageConformService imageConform,
            ILocalizer localizer,
            DerivedResultPersister? derivedResultPersister = null,
            AdjustmentUndoHistory? adjustmentUndoHistory = null,
            IPluginVersionGate? pluginVersionGate = null)
        {
            _api = api;
            _settings = settings;
            _inpaintImageProvider = inpaintImageProvider;
            _catalog = catalog;
            _imageConform = imageConform;
            _localizer = localizer;
            _pluginVersionGate = pluginVersionGate ?? AllowPluginVersionGate.Instance;
            _derivedResultPersister = derivedResultPersister ?? new DerivedResultPersister(imageConform);
            _adjustmentUndoHistory = adjustmentUndoHistory ?? new AdjustmentUndoHistory();

            // Every start command's can-execute reads IsProcessing, which is why the IsProcessing
            // setter re-raises CanExecuteChanged on all four commands. Upscale also needs the
            // selected level to be allowed, and Inpaint needs a mask.
            RegenerateCommand = new AsyncRelayCommand(OnRegenerateAsync, CanStartProcessing);
            UpscaleCommand = new AsyncRelayCommand(OnUpscaleAsync, () => CanStartProcessing() && IsUpscaleLevelAllowed(SelectedUpscaleLevel));
            ResetCommand = new RelayCommand(ResetAdjustments);
            InpaintCommand = new AsyncRelayCommand(OnInpaintAsync, () => HasInpaintMask && CanStartProcessing());
            CancelCommand = new RelayCommand(CancelProcessing, () => IsProcessing);

            // Restores the last model from the "ModelName" setting, falling back to the catalog
            // default id. It writes the field directly instead of going through SelectedModel, so
            // startup neither marks a user override nor writes the setting back.
            _selectedModel = _catalog.ResolveById(settings.GetString("ModelName", _catalog.DefaultModel.Id));

            // Runs after _selectedModel is set because it reads SelectedModel.Id. The selected
            // quality is not clamped here; that happens on the first Metadata load.
            _availableQualities = ComputeAvailableQualities();

            _statusText = localizer.Get("Ready");
            // These handlers must be removed in Dispose, because the catalog and the gate keep
            // references to this view model through their events.
            _catalog.CatalogChanged += OnCatalogChanged;
            _pluginVersionGate.StateChanged += OnPluginVersionGateChanged;
        }

        /// <summary>
        /// Unsubscribes, cancels any running job, clears inpaint rows and undo history, and drops
        /// AdjustmentChanged subscribers so none are kept alive through this object.
        /// </summary>
        public override void Dispose()
        {
            _catalog.CatalogChanged -= OnCatalogChanged;
            _pluginVersionGate.StateChanged -= OnPluginVersionGateChanged;
            // Cancel comes before Dispose so a job awaiting the token is signalled before the
            // source is released.
            _processingCts?.Cancel();
            _processingCts?.Dispose();
            ClearInpaintRegions();
            _adjustmentUndoHistory.Clear();
            AdjustmentChanged = null;
            base.Dispose();
        }

        public RenderingMetadata? Metadata
        {
            get => _metadata;
            set
            {
                // The steps below run only for a different metadata object. Their order matters:
                // counts are cached before RestorePromptFromMetadata sets Prompt, whose setter
                // re-raises EstimatedCreditsLabel, which reads those counts. Saved options are
                // applied before the prompt is restored.
                if (SetProperty(ref _metadata, value))
                {
                    // The snapshot is parsed once and passed to the later steps, all of which
                    // handle a null result; RefreshUpscaleConstraints parses the payload again on
                    // its own.
                    var snapshot = RegenerateSnapshot.TryDeserialize(_metadata?.Payload);
                    CacheSnapshotCounts(snapshot);
                    OnPropertyChanged(nameof(ResultPath));
                    OnPropertyChanged(nameof(SourcePath));
                    OnPropertyChanged(nameof(MapPath));
                    OnPropertyChanged(nameof(DepthPath));
                    OnPropertyChanged(nameof(IdPassPath));
                    OnPropertyChanged(nameof(StylePath));
                    RefreshUpscaleConstraints();
                    ApplySnapshotOptions(snapshot);
                    RestorePromptFromMetadata(snapshot);
                }
            }
        }

        /// <summary>All generation results presented in the window. One item in single mode, multiple in batch mode.</summary>
        public IReadOnlyList<RenderingMetadata> BatchItems
        {
            get => _batchItems;
            private set
            {
                // IsBatchMode depends only on the item count, so it is re-raised whenever the list
                // instance changes.
                if (SetProperty(ref _batchItems, value))
                    OnPropertyChanged(nameof(IsBatchMode));
            }
        }

        /// <summary>Currently displayed page index within BatchItems. Always 0 in single mode.</summary>
        public int BatchIndex
        {
            get => _batchIndex;
            set
            {
                // Writes before any batch is loaded are ignored, and out-of-range values are
                // clamped: with 3 items, 5 becomes 2 and -1 becomes 0. Writing the current index
                // returns early without resetting anything.
                if (_batchItems.Count == 0) return;
                var clamped = Math.Clamp(value, 0, _batchItems.Count - 1);
                if (!SetProperty(ref _batchIndex, clamped)) return;
                // Page change keeps the same session, but brightness/bloom/vignette/curve
                // instructions are presentation state for the current image only.
                ResetAdjustmentsForBatchPageChange();
                // Undo history is cleared so an undo on the new page cannot restore adjustments
                // made on the previous image.
                _adjustmentUndoHistory.Clear();
                // Assigning through Metadata runs the full reload chain for the new page: snapshot
                // options, upscale limits and prompt.
                Metadata = _batchItems[clamped];
            }
        }

        /// <summary>True when BatchItems has more than one entry — drives carousel visibility.</summary>
        public bool IsBatchMode => _batchItems.Count > 1;

        /// <summary>
        /// Sets _batchIndex directly instead of through BatchIndex, so loading a batch neither
        /// resets adjustments nor clears undo history; the index notification is then raised by
        /// hand. An empty list throws.
        /// </summary>
        public void LoadBatch(IReadOnlyList<RenderingMetadata> items, int initialIndex = 0)
        {
            if (items.Count == 0)
                throw new ArgumentException("LoadBatch requires at least one item.", nameof(items));

            // For example, initialIndex 7 with 3 items opens item 2, and a negative index opens
            // item 0.
            var clampedInitial = Math.Clamp(initialIndex, 0, items.Count - 1);

            BatchItems = items;
            _batchIndex = clampedInitial;

            OnPropertyChanged(nameof(BatchIndex));
            Metadata = items[clampedInitial];
        }

        /// <summary>
        /// The path properties read the current metadata directly and are null when nothing is
        /// loaded; the Metadata setter raises their notifications.
        /// </summary>
        public string? ResultPath => _metadata?.RenderPath;
        public string? SourcePath => _metadata?.SourcePath;
        public string? MapPath => _metadata?.MapPath;
        public string? DepthPath => _metadata?.DepthPath;
        public string? IdPassPath => _metadata?.IdPassPath;
        public string? StylePath => _metadata?.StylePath;

        private float _zoom = 1.0f;
        public float Zoom
        {
            get => _zoom;
            // Zoom has no range check here; any float is stored as given.
            set => SetProperty(ref _zoom, value);
        }

        private bool _isFitMode = true;
        public bool IsFitMode
        {
            get => _isFitMode;
            set => SetProperty(ref _isFitMode, value);
        }

        private bool _isProcessing;
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                // Re-raising all four commands keeps the start buttons disabled and the cancel
                // button enabled for exactly as long as a job runs.
                if (SetProperty(ref _isProcessing, value))
                {
                    RegenerateCommand.RaiseCanExecuteChanged();
                    UpscaleCommand.RaiseCanExecuteChanged();
                    InpaintCommand.RaiseCanExecuteChanged();
                    CancelCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private float _progress;
        public float Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        /// <summary>
        /// Each adjustment property follows the same pattern: the getter reads ProcessingParams,
        /// and the setter passes the current value, the new value and a write action to
        /// SetAdjustmentValue, which takes the property name from CallerMemberName.
        /// </summary>
        public float Brightness
        {
            get => ProcessingParams.Brightness;
            set => SetAdjustmentValue(ProcessingParams.Brightness, value, () => ProcessingParams.Brightness = value);
        }

        public float Contrast
        {
            get => ProcessingParams.Contrast;
            set => SetAdjustmentValue(ProcessingParams.Contrast, value, () => ProcessingParams.Contrast = value);
        }

        public float BasicToneShadows
        {
            get => ProcessingParams.BasicToneShadows;
            set => SetAdjustmentValue(ProcessingParams.BasicToneShadows, value, () => ProcessingParams.BasicToneShadows = value);
        }

        public float Temperature
        {
            get => ProcessingParams.Temperature;
            set => SetAdjustmentValue(ProcessingParams.Temperature, value, () => ProcessingParams.Temperature = value);
        }

        public float Tint
        {
            get => ProcessingParams.Tint;
            set => SetAdjustmentValue(ProcessingParams.Tint, value, () => ProcessingParams.Tint = value);
        }

        public float Vibrance
        {
            get => ProcessingParams.Vibrance;
            set => SetAdjustmentValue(ProcessingParams.Vibrance, value, () => ProcessingParams.Vibrance = value);
        }

        public float Saturation
        {
            get => ProcessingParams.Saturation;
            set => SetAdjustmentValue(ProcessingParams.Saturation, value, () => ProcessingParams.Saturation = value);
        }

        public float BloomIntensity
        {
            get => ProcessingParams.BloomIntensity;
            set => SetAdjustmentValue(ProcessingParams.BloomIntensity, value, () => ProcessingParams.BloomIntensity = value);
        }

        public float BloomRadius
        {
            get => ProcessingParams.BloomRadius;
            set => SetAdjustmentValue(ProcessingParams.BloomRadius, value, () => ProcessingParams.BloomRadius = value);
        }

        public float VignetteAmount
        {
            get => ProcessingParams.VignetteAmount;
            set => SetAdjustmentValue(ProcessingParams.VignetteAmount, value, () => ProcessingParams.VignetteAmount = value);
        }

        /// <summary>
        /// Master switch for the curve section.
        /// </summary>
        public bool CurveEnabled
        {
            get => ProcessingParams.CurveEnabled;
            set => SetAdjustmentValue(ProcessingParams.CurveEnabled, value, () => ProcessingParams.CurveEnabled = value);
        }

        /// <summary>
        /// The curve properties map to ProcessingParams fields without the Curve prefix; Shadows
        /// here is a different field from BasicToneShadows.
        /// </summary>
        public float CurveShadows
        {
            get => ProcessingParams.Shadows;
            set => SetAdjustmentValue(ProcessingParams.Shadows, value, () => ProcessingParams.Shadows = value);
        }

        public float CurveMidtones
        {
            get => ProcessingParams.Midtones;
            set => SetAdjustmentValue(ProcessingParams.Midtones, value, () => ProcessingParams.Midtones = value);
        }

        public float CurveLights
        {
            get => ProcessingParams.Lights;
            set => SetAdjustmentValue(ProcessingParams.Lights, value, () => ProcessingParams.Lights = value);
        }

        public float CurveWhites
        {
            get => ProcessingParams.Whites;
            set => SetAdjustmentValue(ProcessingParams.Whites, value, () => ProcessingParams.Whites = value);
        }

        public float CurveHighlights
        {
            get => ProcessingParams.Highlights;
            set => SetAdjustmentValue(ProcessingParams.Highlights, value, () => ProcessingParams.Highlights = value);
        }

        private bool _hasInpaintMask;
        public bool HasInpaintMask
        {
            get => _hasInpaintMask;
            set
            {
                // InpaintCommand's can-execute reads this flag, so the command is re-evaluated
                // whenever the flag flips.
                if (SetProperty(ref _hasInpaintMask, value))
                    InpaintCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Holds one row per mask color, kept unique by AddOrSelectInpaintRegion; OnInpaintAsync
        /// sends only the rows that have a prompt.
        /// </summary>
        public ObservableCollection<InpaintRegionItem> InpaintRegions { get; } = new();

        private InpaintRegionItem? _selectedInpaintRegion;
        public InpaintRegionItem? SelectedInpaintRegion
        {
            get => _selectedInpaintRegion;
            private set => SetProperty(ref _selectedInpaintRegion, value);
        }

        /// <summary>Mirrors EstimatedCreditsLabel for inpaint, which is the other model-driven paid action.</summary>
        public string InpaintCreditsLabel => ModelCatalogLabelExtensions.ToCreditsSuffix(_catalog, SelectedModel.Id, SelectedQuality, 0m);

        /// <summary>
        /// Adds a region row for the given color and selects it.
        /// If a row with the same color already exists it is selected instead of duplicated.
        /// </summary>
        public void AddOrSelectInpaintRegion(string colorHex)
        {
            // A null or empty color adds nothing and leaves the selection unchanged.
            if (string.IsNullOrEmpty(colorHex)) return;

            foreach (var existing in InpaintRegions)
            {
                // Colors compare case-insensitively, so "#FF0000" and "#ff0000" select the same
                // row.
                if (string.Equals(existing.ColorHex, colorHex, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedInpaintRegion = existing;
                    return;
                }
            }

            var region = new InpaintRegionItem { ColorHex = colorHex };
            InpaintRegions.Add(region);
            SelectedInpaintRegion = region;
        }

        public void RemoveInpaintRegion(InpaintRegionItem region)
        {
            // Removing a row that is not in the collection changes nothing. If the removed row was
            // selected, selection moves to the last remaining row, or to null when none remain.
            if (!InpaintRegions.Remove(region)) return;
            if (ReferenceEquals(_selectedInpaintRegion, region))
                SelectedInpaintRegion = InpaintRegions.Count > 0 ? InpaintRegions[^1] : null;
        }

        public void ClearInpaintRegions()
        {
            InpaintRegions.Clear();
            SelectedInpaintRegion = null;
        }

        private UpscaleLevel _selectedUpscaleLevel = UpscaleLevel.X2;
        public UpscaleLevel SelectedUpscaleLevel
        {
            get => _selectedUpscaleLevel;
            set
            {
                // UpscaleCommand's can-execute checks the selected level, so it must be
                // re-evaluated along with the price label.
                if (SetProperty(ref _selectedUpscaleLevel, value))
                {
                    OnPropertyChanged(nameof(UpscaleCreditsLabel));
                    UpscaleCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// False when the source image is already the output of an earlier upscale,
        /// or when no x2 price exists for the source tier.
        /// </summary>
        public bool CanUpscaleX2 => IsUpscaleLevelAllowed(UpscaleLevel.X2);

        /// <summary>
        /// False when the source image is already the output of an earlier upscale,
        /// or when no x4 price exists for the source tier.
        /// </summary>
        public bool CanUpscaleX4 => IsUpscaleLevelAllowed(UpscaleLevel.X4);

        /// <summary>
        /// Display label for the credit price of the selected upscale level
        /// at the current source tier.
        /// </summary>
        public string UpscaleCreditsLabel => FormatCreditsLabel(EstimateUpscaleCredits(SelectedUpscaleLevel));

        /// <summary>
        /// A level is allowed only when the current image is not already an upscale output and the
        /// catalog returns a price for that level at the current source tier; a null price means
        /// the tier does not offer that level.
        /// </summary>
        private bool IsUpscaleLevelAllowed(UpscaleLevel level)
            => !_currentIsUpscaled && _catalog.GetUpscaleCredits(level, _currentUpscaleSourceImageSize) != null;

        /// <summary>
        /// Derives the saved generation's source tier and whether it is itself an
        /// upscaled output, refreshes the upscale indicators, and keeps the selected
        /// level consistent.
        /// </summary>
        private void RefreshUpscaleConstraints()
        {
            // Without a snapshot the image counts as not upscaled, and its tier is taken from
            // Medium quality.
            var snapshot = RegenerateSnapshot.TryDeserialize(_metadata?.Payload);
            _currentIsUpscaled = snapshot?.IsUpscaled ?? false;
            _currentUpscaleSourceImageSize = _catalog.ImageSizeForQuality(snapshot?.Quality ?? QualityLevel.Medium);

            OnPropertyChanged(nameof(CanUpscaleX2));
            OnPropertyChanged(nameof(CanUpscaleX4));
            OnPropertyChanged(nameof(UpscaleCreditsLabel));

            // Falls back from X4 to X2 only when X2 is allowed; the setter then re-raises the
            // command. Otherwise the selection stays. For an image that is already upscaled, both
            // levels are disallowed, X4 stays selected and the command is disabled.
            if (_selectedUpscaleLevel == UpscaleLevel.X4 && !CanUpscaleX4 && CanUpscaleX2)
                SelectedUpscaleLevel = UpscaleLevel.X2;
            else
                UpscaleCommand.RaiseCanExecuteChanged();
        }

        private decimal? EstimateUpscaleCredits(UpscaleLevel level)
            => _catalog.GetUpscaleCredits(level, _currentUpscaleSourceImageSize);

        /// <summary>
        /// A known price yields a suffix such as " (&lt;formatted&gt; credits)", and a null price
        /// yields an empty string, so no price text is shown.
        /// </summary>
        private static string FormatCreditsLabel(decimal? credits)
            => credits is { } value ? " (" + ModelCatalogLabelExtensions.FormatCredits(value) + " credits)" : string.Empty;

        /// <summary>
        /// AvailableModels passes the catalog list through unchanged; OnCatalogChanged raises its
        /// notification.
        /// </summary>
        public IReadOnlyList<ImageModel> AvailableModels => _catalog.AvailableModels;

        private ImageModel _selectedModel;
        public ImageModel SelectedModel
        {
            get => _selectedModel;
            set => SetSelectedModel(value, markAsUserSelected: true);
        }

        private IReadOnlyList<QualityLevel> _availableQualities = Array.Empty<QualityLevel>();
        public IReadOnlyList<QualityLevel> AvailableQualities
        {
            get => _availableQualities;
            private set
            {
                if (SetProperty(ref _availableQualities, value))
                    OnPropertyChanged(nameof(AvailableQualityLabels));
            }
        }

        /// <summary>
        /// The labels are rebuilt from the catalog on every read, in the same order as
        /// AvailableQualities, so an index in one list matches an index in the other.
        /// </summary>
        public IReadOnlyList<string> AvailableQualityLabels
            => AvailableQualities.Select(q => ModelCatalogLabelExtensions.ToQualityLabel(_catalog, SelectedModel.Id, q)).ToList();

        /// <summary>
        /// The estimate adds a translation charge computed from the translation flag, the prompt
        /// and the cached attachment counts; the setters for model, quality, prompt and translation
        /// all re-raise this label.
        /// </summary>
        public string EstimatedCreditsLabel =>
            ModelCatalogLabelExtensions.ToCreditsSuffix(_catalog, SelectedModel.Id, SelectedQuality,
                ModelCatalogLabelExtensions.EstimateTranslationCredits(_catalog, EnableTranslation, Prompt,
                    _snapshotReferenceImageCount, _snapshotGeometryControlCount));

        private QualityLevel _selectedQuality = QualityLevel.Medium;

        private string _prompt = string.Empty;

        public QualityLevel SelectedQuality
        {
            get => _selectedQuality;
            set
            {
                // Marks the quality as a user override, so regeneration uses it instead of the
                // snapshot's quality. A clamp by EnsureSelectedQualityIsAvailable also goes
                // through this setter, so it also sets the flag.
                if (SetProperty(ref _selectedQuality, value))
                {
                    _qualityOverrideSelected = true;
                    OnPropertyChanged(nameof(EstimatedCreditsLabel));
                    OnPropertyChanged(nameof(InpaintCreditsLabel));
                }
            }
        }

        /// <summary>
        /// markAsUserSelected is true only for UI picks through SelectedModel, which also persist
        /// the id to settings; snapshot and catalog updates pass false. The property name is passed
        /// explicitly because this method is not the property itself.
        /// </summary>
        private void SetSelectedModel(ImageModel value, bool markAsUserSelected)
        {
            if (SetProperty(ref _selectedModel, value, nameof(SelectedModel)))
            {
                if (markAsUserSelected)
                {
                    _modelOverrideSelected = true;
                    _settings.SetString("ModelName", value.Id);
                    _settings.Save();
                }

                // A new model can offer different quality levels, so the list is recomputed and
                // the selected quality clamped before the labels are re-raised.
                RefreshAvailableQualities();
                OnPropertyChanged(nameof(EstimatedCreditsLabel));
                OnPropertyChanged(nameof(AvailableQualityLabels));
                OnPropertyChanged(nameof(InpaintCreditsLabel));
            }
            else if (markAsUserSelected)
            {
                // Same model selected — still mark as user override so snapshot values don't re-apply.
                _modelOverrideSelected = true;
            }
        }

        /// <summary>
        /// Writes the field directly so that a quality restored from a snapshot does not set
        /// _qualityOverrideSelected.
        /// </summary>
        private void SetSelectedQualityFromSnapshot(QualityLevel value)
        {
            _selectedQuality = value;
            OnPropertyChanged(nameof(SelectedQuality));
            OnPropertyChanged(nameof(EstimatedCreditsLabel));
            OnPropertyChanged(nameof(InpaintCreditsLabel));
        }

        /// <summary>
        /// Runs on every Metadata change; clearing both override flags first lets the snapshot's
        /// model and quality take effect until the user picks something.
        /// </summary>
        private void ApplySnapshotOptions(RegenerateSnapshot? snapshot)
        {
            // New result loaded — reset override flags so snapshot values take effect.
            _modelOverrideSelected = false;
            _qualityOverrideSelected = false;

            if (snapshot == null)
            {
                RefreshAvailableQualities();
                return;
            }

            // Model ids match case-insensitively against the catalog.
            var snapshotModel = AvailableModels.FirstOrDefault(m => string.Equals(m.Id, snapshot.Model, StringComparison.OrdinalIgnoreCase));

            if (snapshotModel != null)
            {
                // SetSelectedModel -> RefreshAvailableQualities already re-clamps quality via
                // EnsureSelectedQualityIsAvailable, so no extra fallback is needed here.
                SetSelectedModel(snapshotModel, markAsUserSelected: false);
            }
            else
            {
                // When the snapshot's model is not in the catalog, the selected model stays as it
                // is, but the quality list is taken from the catalog for the snapshot's model id.
                RefreshAvailableQualities(snapshot.Model);
            }

            // Apply the snapshot quality after the model is settled, then clamp to whatever
            // that model actually supports.
            SetSelectedQualityFromSnapshot(snapshot.Quality);
            // For example, if the snapshot says High and the list is [Low, Medium], the selection
            // becomes Low, the first entry.
            EnsureSelectedQualityIsAvailable();
        }

        private void RestorePromptFromMetadata(RegenerateSnapshot? snapshot)
        {
            // With no metadata loaded, the current prompt is left untouched.
            if (_metadata == null) return;

            // A non-empty prompt on the metadata wins; otherwise the snapshot's prompt is used,
            // then an empty string.
            var restoredPrompt = string.IsNullOrEmpty(_metadata.Prompt)
                ? snapshot?.Prompt ?? string.Empty
                : _metadata.Prompt;

            // Writes the restored prompt back onto the shared metadata object, which may also be
            // an element of BatchItems, so later saves that pass Metadata?.Prompt carry it
            // forward.
            if (string.IsNullOrEmpty(_metadata.Prompt))
                _metadata.Prompt = restoredPrompt;

            Prompt = restoredPrompt;
        }

        private void RefreshAvailableQualities()
        {
            RefreshAvailableQualities(SelectedModel.Id);
        }

        private void RefreshAvailableQualities(string modelId)
        {
            AvailableQualities = ComputeAvailableQualities(modelId);
            EnsureSelectedQualityIsAvailable();
        }

        private IReadOnlyList<QualityLevel> ComputeAvailableQualities()
        {
            return ComputeAvailableQualities(SelectedModel.Id);
        }

        private IReadOnlyList<QualityLevel> ComputeAvailableQualities(string modelId)
        {
            return _catalog.GetAvailableQualities(modelId);
        }

        private void EnsureSelectedQualityIsAvailable()
        {
            // When the catalog offers no qualities, the current selection is kept instead of being
            // cleared.
            if (AvailableQualities.Count > 0 && !AvailableQualities.Contains(SelectedQuality))
                SelectedQuality = AvailableQualities[0];
        }

        /// <summary>
        /// Runs when the catalog changes, since models, qualities and prices may all have changed.
        /// </summary>
        private void OnCatalogChanged()
        {
            OnPropertyChanged(nameof(AvailableModels));

            // Resolves the same id again. A different instance is adopted through SetSelectedModel
            // without counting as a user pick; the same instance only needs its qualities
            // refreshed.
            var resolved = _catalog.ResolveById(_selectedModel.Id);

            if (!ReferenceEquals(resolved, _selectedModel))
            {
                SetSelectedModel(resolved, markAsUserSelected: false);
            }
            else
            {
                RefreshAvailableQualities();
            }

            OnPropertyChanged(nameof(EstimatedCreditsLabel));
            OnPropertyChanged(nameof(AvailableQualityLabels));
            OnPropertyChanged(nameof(InpaintCreditsLabel));
            // Prices per tier may have changed, so upscale availability and its label are
            // recomputed too.
            RefreshUpscaleConstraints();
        }

        public string Prompt
        {
            get => _prompt;
            set
            {
                // The translation charge in the estimate depends on the prompt text, so the label
                // is re-raised on every edit.
                if (SetProperty(ref _prompt, value))
                    OnPropertyChanged(nameof(EstimatedCreditsLabel));
            }
        }

        public bool EnableTranslation
        {
            get => _enableTranslation;
            set
            {
                if (SetProperty(ref _enableTranslation, value))
                    OnPropertyChanged(nameof(EstimatedCreditsLabel));
            }
        }

        /// <summary>
        /// Set by user picks and cleared on every Metadata load; OnRegenerateAsync uses them to
        /// decide whether the dropdown values replace the snapshot's model and quality.
        /// </summary>
        private bool _modelOverrideSelected;
        private bool _qualityOverrideSelected;
        private bool _enableTranslation;

        private string _statusText;
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        /// <summary>
        /// These pass the gate's current values through; OnPluginVersionGateChanged re-raises both.
        /// </summary>
        public string PluginUpdateMessage => _pluginVersionGate.StatusMessage;
        public string PluginUpdateDownloadUrl => _pluginVersionGate.DownloadUrl;

        public AsyncRelayCommand RegenerateCommand { get; }
        public AsyncRelayCommand UpscaleCommand { get; }
        public AsyncRelayCommand InpaintCommand { get; }
        public RelayCommand ResetCommand { get; }
        public RelayCommand CancelCommand { get; }
        /// <summary>
        /// Raised with the shared ProcessingParams instance, not a copy, after each single change,
        /// reset or undo, but not after a batch page change.
        /// </summary>
        public event Action<ImageProcessingParams>? AdjustmentChanged;

        public void ResetAdjustments()
        {
            // The Begin/End bracket makes a full reset a single undo step.
            BeginAdjustmentEdit();
            ProcessingParams.Reset();
            NotifyAdjustmentPropertiesChanged();
            EndAdjustmentEdit();
        }

        private void ResetAdjustmentsForBatchPageChange()
        {
            // Drop any pending snapshot so this implicit reset is not recorded
            // as an undo step.
            _adjustmentUndoHistory.ClearPending();
            // ClearPending drops any edit that was begun but not yet ended. The reset then raises
            // property notifications but not AdjustmentChanged.
            ProcessingParams.Reset();
            NotifyAdjustmentPropertiesChanged(raiseAdjustmentChanged: false);
        }

        /// <summary>
        /// Callers can bracket a series of changes with Begin and End; while an edit is pending,
        /// SetAdjustmentValue opens no step of its own, so the whole series becomes one undo entry.
        /// </summary>
        public void BeginAdjustmentEdit()
            => _adjustmentUndoHistory.BeginEdit(ProcessingParams);

        public void EndAdjustmentEdit()
            => _adjustmentUndoHistory.EndEdit(ProcessingParams);

        public bool UndoLastAdjustment()
        {
            var snapshot = _adjustmentUndoHistory.PopUndoSnapshot();
            // Returns false when there is nothing to undo, with no state change.
            if (snapshot == null) return false;

            // The restore runs inside RunRestoring; SetAdjustmentValue checks IsRestoring and
            // opens no undo step while it is set.
            _adjustmentUndoHistory.RunRestoring(() =>
            {
                ProcessingParams.CopyFrom(snapshot);
                NotifyAdjustmentPropertiesChanged();
            });
            return true;
        }

        private void SetAdjustmentValue<T>(T currentValue, T nextValue, Action apply,
            [CallerMemberName] string? propertyName = null)
        {
            // Writing an equal value does nothing: no notification, no event and no undo step.
            if (EqualityComparer<T>.Default.Equals(currentValue, nextValue)) return;

            // This call records its own undo step only when no restore is running and no
            // caller-opened edit is pending.
            var shouldBeginMutation = !_adjustmentUndoHistory.IsRestoring &&
                                      !_adjustmentUndoHistory.HasPendingSnapshot;
            if (shouldBeginMutation) BeginAdjustmentEdit();

            apply();
            // The name comes from CallerMemberName, for example "Brightness" when called from the
            // Brightness setter.
            OnPropertyChanged(propertyName);
            OnPropertyChanged(nameof(ProcessingParams));
            AdjustmentChanged?.Invoke(ProcessingParams);

            // Closes only the edit this call opened itself, leaving caller-opened edits to the
            // caller.
            if (shouldBeginMutation) EndAdjustmentEdit();
        }

        /// <summary>
        /// Lists every adjustment property exposed by this class; a new adjustment property must be
        /// added here, or resets and undo will not refresh it.
        /// </summary>
        private void NotifyAdjustmentPropertiesChanged(bool raiseAdjustmentChanged = true)
        {
            OnPropertyChanged(nameof(Brightness));
            OnPropertyChanged(nameof(Contrast));
            OnPropertyChanged(nameof(BasicToneShadows));
            OnPropertyChanged(nameof(Temperature));
            OnPropertyChanged(nameof(Tint));
            OnPropertyChanged(nameof(Vibrance));
            OnPropertyChanged(nameof(Saturation));
            OnPropertyChanged(nameof(BloomIntensity));
            OnPropertyChanged(nameof(BloomRadius));
            OnPropertyChanged(nameof(VignetteAmount));
            OnPropertyChanged(nameof(CurveEnabled));
            OnPropertyChanged(nameof(CurveShadows));
            OnPropertyChanged(nameof(CurveMidtones));
            OnPropertyChanged(nameof(CurveLights));
            OnPropertyChanged(nameof(CurveWhites));
            OnPropertyChanged(nameof(CurveHighlights));
            OnPropertyChanged(nameof(ProcessingParams));
            if (raiseAdjustmentChanged)
                AdjustmentChanged?.Invoke(ProcessingParams);
        }

        private async Task OnRegenerateAsync()
        {
            // Returns before BeginProcessing, so with no metadata no state changes.
            if (Metadata == null) return;

            // The using statement disposes the source when the method exits, after the finally
            // block has run FinishProcessing.
            using var cts = BeginProcessing();
            IsProcessing = true;
            StatusText = _localizer.Get("StatusRegenerating");

            try
            {
                var snapshot = RegenerateSnapshot.TryDeserialize(Metadata.Payload);
                // Starts from the saved request, or from a minimal one holding only the prompt;
                // either way the current prompt text then overwrites the saved one.
                var request = snapshot?.ToRenderRequest() ?? new RenderRequest { Prompt = Prompt };
                request.Prompt = Prompt;

                // User dropdown selection always wins over the saved snapshot.
                if (_modelOverrideSelected) request.Model = SelectedModel.Id;
                // Quality follows the same rule as the model override on the line above.
                if (_qualityOverrideSelected) request.Quality = SelectedQuality;

                // UserPrompt keeps the saved value and falls back to the current prompt, so the
                // translation below changes Prompt but not UserPrompt.
                request.UserPrompt = string.IsNullOrEmpty(request.UserPrompt) ? Prompt : request.UserPrompt;
                request.EnableTranslation = EnableTranslation;

                // The original attachments are part of the saved prompt. Rebuilding them
                // from every PNG in the save folder caused old moodboards/maps to survive
                // the user's attachment changes and produce unusable paid results.
                request.ReferenceImageBase64s.Clear();
                // Only reference files that can still be read are attached; missing or unreadable
                // files are dropped, so ReferenceImageCount matches what is actually sent.
                if (snapshot != null)
                {
                    foreach (var path in snapshot.ReferenceImagePaths)
                    {
                        var refB64 = await TryReadAsBase64Async(path, cts.Token);
                        if (refB64 != null) request.ReferenceImageBase64s.Add(refB64);
                    }
                }
                request.ReferenceImageCount = request.ReferenceImageBase64s.Count;
                // Counts the Use flags for edges, depth and id pass that the request carries,
                // giving 0 to 3.
                request.GeometryControlImageCount = CountEnabledGeometryControls(request);

                // The translation replaces the prompt only when it returns non-blank text;
                // otherwise the untranslated prompt is sent.
                if (EnableTranslation && !string.IsNullOrWhiteSpace(request.Prompt))
                {
                    var translated = await _api.TranslateAsync(
                        request.Prompt, request.ReferenceImageCount, request.GeometryControlImageCount, cts.Token);
                    if (!string.IsNullOrWhiteSpace(translated))
                        request.Prompt = translated!;
                }

                // The current result image becomes the source. Any missing map file yields null
                // for that field instead of an error.
                request.SourceImageBase64 = await TryReadAsBase64Async(Metadata.RenderPath, cts.Token);
                request.EdgesImageBase64 = await TryReadAsBase64Async(Metadata.MapPath, cts.Token);
                request.DepthImageBase64 = await TryReadAsBase64Async(Metadata.DepthPath, cts.Token);
                request.IdPassImageBase64 = await TryReadAsBase64Async(Metadata.IdPassPath, cts.Token);

                // Progress reports update the progress bar and the status line until the token is
                // cancelled.
                var response = await _api.GenerateImageAsync(request, CreateJobProgress("JobPrefixRegenerating", cts.Token), cts.Token);
                // The new record replaces Metadata, so the next regeneration builds on this
                // result.
                Metadata = await SaveRegeneratedAsync(response, request, snapshot?.ReferenceImagePaths);
                StatusText = _localizer.Get("StatusRegenerationComplete");
            }
            catch (NotImplementedException)
            {
                // NotImplementedException from the API is reported as a disconnected backend
                // instead of as a general error.
                StatusText = _localizer.Get("StatusBackendNotConnected");
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation from both the file reads and the API calls.
                StatusText = _localizer.Get("StatusRegenerationCancelled");
            }
            catch (Exception ex)
            {
                // Any other failure is shown through UserFacingError and the window stays usable.
                StatusText = _localizer.Get("StatusError", UserFacingError.Format(_localizer, ex));
            }
            finally
            {
                FinishProcessing(cts);
            }
        }

        /// <summary>
        /// Returns null for an empty path, a missing file or any read error, but rethrows
        /// cancellation so the job's cancel handler runs. Because the method is static and touches
        /// no view state, ConfigureAwait(false) is harmless here.
        /// </summary>
        private static async Task<string?> TryReadAsBase64Async(string? path, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
                return Convert.ToBase64String(bytes);
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }

        private Task<RenderingMetadata> SaveRegeneratedAsync(RenderResponse response, RenderRequest request,
            IEnumerable<string>? referenceImagePaths)
        {
            _regenSequence++;

            // Built from the request that was actually sent, so after translation the saved
            // snapshot holds the translated prompt, while the metadata keeps the current
            // untranslated Prompt.
            var payload = RegenerateSnapshot.From(request, referenceImagePaths).Serialize();

            // The returned image is conformed to the catalog dimensions for the request's model,
            // quality and aspect ratio.
            var d = _catalog.GetDimensions(request.Model, request.Quality, request.AspectRatio);
            var b64 = _imageConform.ConformToTarget(response.ImageBase64, d.Width, d.Height);

            // For example, the third regeneration in this window saves with stem suffix "regen3".
            return SaveDerivedAsync(b64, $"regen{_regenSequence}", defaultStem: "regen", prompt: Prompt, payload: payload,
                sourceIsPreviousResult: true);
        }

        private async Task OnUpscaleAsync()
        {
            // Needs both a result file path and metadata; without them the command does nothing.
            if (ResultPath == null || Metadata == null) return;

            using var cts = BeginProcessing();
            IsProcessing = true;
            StatusText = _localizer.Get("StatusUpscaling");

            try
            {
                // This read takes no token, so cancelling during the read takes effect only at the
                // API call; read failures land in the general catch.
                var bytes = await File.ReadAllBytesAsync(ResultPath);
                var b64 = Convert.ToBase64String(bytes);
                // The tier comes from RefreshUpscaleConstraints, so pricing and the request use
                // the same source size.
                var upscaled = await _api.UpscaleAsync(
                    b64,
                    _currentUpscaleSourceImageSize,
                    SelectedUpscaleLevel,
                    CreateJobProgress("JobPrefixUpscaling", cts.Token),
                    cts.Token);

                // The saved snapshot carries IsUpscaled, so loading it as Metadata disables both
                // upscale levels.
                Metadata = await SaveUpscaledAsync(upscaled, SelectedUpscaleLevel);
                StatusText = _localizer.Get("StatusUpscaleComplete");
            }
            catch (NotImplementedException)
            {
                StatusText = _localizer.Get("StatusBackendNotConnected");
            }
            catch (OperationCanceledException)
            {
                StatusText = _localizer.Get("StatusUpscaleCancelled");
            }
            catch (Exception ex)
            {
                StatusText = _localizer.Get("StatusError", UserFacingError.Format(_localizer, ex));
            }
            finally
            {
                FinishProcessing(cts);
            }
        }

        private async Task OnInpaintAsync()
        {
            if (Metadata == null) return;

            // Rows with a blank prompt are left out: with 3 rows, one of them blank, 2 regions are
            // sent and 1 is reported as skipped.
            var regions = InpaintRegions
                .Where(r => !string.IsNullOrWhiteSpace(r.Prompt))
                .Select(r => new InpaintRegionDto { ColorHex = r.ColorHex, Prompt = r.Prompt })
                .ToList();

            // Without any prompted region, only a status message is shown and no job starts.
            if (regions.Count == 0)
            {
                StatusText = _localizer.Get("InpaintNeedPrompt");
                return;
            }

            var skipped = InpaintRegions.Count - regions.Count;
            // The image and mask are captured for the sent colors only. A null result shows a
            // failure status; like the check above, this happens before BeginProcessing, so
            // IsProcessing is never set.
            var assets = _inpaintImageProvider.Capture(regions.Select(r => r.ColorHex).ToList());
            if (assets == null)
            {
                StatusText = _localizer.Get("InpaintMaskBuildFailed");
                return;
            }

            using var cts = BeginProcessing();
            IsProcessing = true;
            StatusText = _localizer.Get("StatusInpainting");

            try
            {
                // The size tier comes from the currently selected quality, not from the
                // snapshot's.
                var result = await _api.InpaintAsync(
                    assets.Value.imageBase64,
                    assets.Value.maskBase64,
                    regions,
                    SelectedModel.Id,
                    _catalog.ImageSizeForQuality(SelectedQuality),
                    CreateJobProgress("JobPrefixInpainting", cts.Token),
                    cts.Token);

                // No payload is passed, so the inherited snapshot is saved unchanged along with
                // the existing prompt.
                Metadata = await SaveDerivedAsync(result, "inpaint", defaultStem: "result", prompt: Metadata?.Prompt,
                    sourceIsPreviousResult: true);
                // Mask and rows are cleared only on success; after a failure or cancellation they
                // stay for another try.
                HasInpaintMask = false;
                ClearInpaintRegions();
                StatusText = skipped > 0
                    ? _localizer.Get("RegionReplacementCompletedWithSkips", skipped)
                    : _localizer.Get("RegionReplacementCompleted");
            }
            catch (NotImplementedException)
            {
                StatusText = _localizer.Get("StatusBackendNotConnected");
            }
            catch (OperationCanceledException)
            {
                StatusText = _localizer.Get("StatusInpaintCancelled");
            }
            catch (Exception ex)
            {
                StatusText = _localizer.Get("StatusError", UserFacingError.Format(_localizer, ex));
            }
            finally
            {
                FinishProcessing(cts);
            }
        }

        /// <summary>
        /// Disposes any earlier source before creating a new one. Overlapping starts are prevented
        /// by CanStartProcessing, not by this method.
        /// </summary>
        private CancellationTokenSource BeginProcessing()
        {
            _processingCts?.Dispose();
            _processingCts = new CancellationTokenSource();
            return _processingCts;
        }

        private void FinishProcessing(CancellationTokenSource cts)
        {
            // Clears the field only if it still holds this job's source, so a newer job's source
            // is never dropped.
            if (ReferenceEquals(_processingCts, cts))
                _processingCts = null;
            IsProcessing = false;
        }

        private void CancelProcessing()
        {
            // Only requests cancellation; the job's own catch later replaces this status with the
            // cancelled message.
            _processingCts?.Cancel();
            StatusText = _localizer.Get("StatusCancelling");
        }

        private bool CanStartProcessing() => !IsProcessing;

        private void OnPluginVersionGateChanged()
        {
            OnPropertyChanged(nameof(PluginUpdateMessage));
            OnPropertyChanged(nameof(PluginUpdateDownloadUrl));
        }

        private IProgress<RenderJobProgress> CreateJobProgress(string prefixKey, CancellationToken ct)
            => new Progress<RenderJobProgress>(progress =>
            {
                // Reports that arrive after cancellation are ignored, so a late report cannot
                // overwrite the cancelling status.
                if (ct.IsCancellationRequested) return;
                // Progress arrives as a percentage: 42 becomes 0.42, and 150 is clamped to 100 and
                // becomes 1.0.
                Progress = Math.Clamp(progress.Progress, 0, 100) / 100f;
                StatusText = FormatJobStatus(_localizer, prefixKey, progress);
            });

        /// <summary>
        /// Server-supplied status text wins; otherwise known status names are matched
        /// case-insensitively, so "Running" maps to JobStatusRunning. An unknown status yields the
        /// prefix alone.
        /// </summary>
        internal static string FormatJobStatus(ILocalizer localizer, string prefixKey, RenderJobProgress progress)
        {
            var prefix = localizer.Get(prefixKey);
            if (!string.IsNullOrWhiteSpace(progress.StatusText))
                return localizer.Get("JobStatusFormat", prefix, progress.StatusText);

            var localizedStatusKey = progress.Status.ToLowerInvariant() switch
            {
                "queued" => "JobStatusQueued",
                "running" => "JobStatusRunning",
                "succeeded" => "JobStatusCompleted",
                "failed" => "JobStatusFailed",
                "cancelled" => "JobStatusCancelled",
                _ => null
            };

            return localizedStatusKey == null
                ? prefix
                : localizer.Get("JobStatusFormat", prefix, localizer.Get(localizedStatusKey));
        }

        /// <summary>
        /// Counts only reference paths that are non-blank and exist right now, matching what
        /// OnRegenerateAsync will manage to attach.
        /// </summary>
        private void CacheSnapshotCounts(RegenerateSnapshot? snapshot)
        {
            if (snapshot == null)
            {
                _snapshotReferenceImageCount = 0;
                _snapshotGeometryControlCount = 0;
                return;
            }

            _snapshotReferenceImageCount = snapshot.ReferenceImagePaths.Count(path =>
                !string.IsNullOrWhiteSpace(path) && File.Exists(path));
            _snapshotGeometryControlCount = CountEnabledGeometryControls(snapshot.ToRenderRequest());
        }

        private static int CountEnabledGeometryControls(RenderRequest request)
        {
            int count = 0;
            if (request.UseEdges) count++;
            if (request.UseDepth) count++;
            if (request.UseIdPass) count++;
            return count;
        }

        private Task<RenderingMetadata> SaveUpscaledAsync(string imageBase64, UpscaleLevel level)
        {
            // Any level other than X2 or X4 is named "x4".
            var suffix = level switch
            {
                UpscaleLevel.X2 => "x2",
                UpscaleLevel.X4 => "x4",
                _ => "x4"
            };

            // Flag the saved file as already upscaled, so re-selecting this saved
            // result does not offer another upscale.
            var snapshot = RegenerateSnapshot.TryDeserialize(Metadata?.Payload) ?? new RegenerateSnapshot();
            snapshot.IsUpscaled = true;

            // The flagged snapshot replaces the inherited payload; if there was none, the saved
            // payload holds a fresh snapshot with only this flag set. Unlike regenerate and
            // inpaint, upscale leaves sourceIsPreviousResult false.
            return SaveDerivedAsync(imageBase64, $"upscaled_{suffix}", defaultStem: "result", prompt: Metadata?.Prompt,
                payload: snapshot.Serialize());
        }

        /// <summary>Saves a generated derivative (upscale / inpaint) beside the current
        /// save, inheriting the lineage. <paramref name="stemSuffix"/> is what the file
        /// name appends; <paramref name="defaultStem"/> is its prefix when there is
        /// nothing to inherit from (e.g. an inpaint straight after a fresh render).</summary>
        private async Task<RenderingMetadata> SaveDerivedAsync(string imageBase64, string stemSuffix,
            string defaultStem, string? prompt, string? payload = null, bool sourceIsPreviousResult = false)
        {
            // Inheritance uses Metadata as it is when this is called; a caller that passes no
            // payload gets the current record's payload.
            var inherited = Metadata;
            payload ??= inherited?.Payload;
            var request = new DerivedResultSaveRequest(imageBase64, stemSuffix, defaultStem, prompt,
                payload, inherited, sourceIsPreviousResult);
            // Writing the file and building the returned record are left entirely to the
            // persister.
            return await _derivedResultPersister.SaveAsync(request);
        }
    }
}
