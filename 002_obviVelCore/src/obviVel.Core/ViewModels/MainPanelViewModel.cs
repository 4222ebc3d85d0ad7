/*
 * Collects render settings (model, quality, prompt, geometry toggles, reference images, presets
 * and output options) and turns them into either a direct render through the orchestrator or a
 * draft in the local queue. At construction it reads saved settings into backing fields, resolves
 * the saved model against the catalog and wires handlers for auth, catalog, plugin-gate and
 * section property changes; Dispose removes the same handlers. Each change that affects pricing,
 * available qualities or output size raises the dependent properties and resizes the viewport safe
 * frame. Three busy flags gate both start commands, and history helpers read a payload snapshot to
 * reapply presets or copy prompts.
 */
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.Services.Api;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace obviVel.Core.ViewModels
{
    /// <summary>
    /// Takes ownership of the three section view models it receives: Dispose disposes them along
    /// with its own subscriptions.
    /// </summary>
    public class MainPanelViewModel : ViewModelBase
    {
        /// <summary>
        /// Each item counts toward the credit estimate and the request's reference count;
        /// AddReference and RemoveReference are the paths that also raise EstimatedCreditsLabel.
        /// </summary>
        public ObservableCollection<ReferenceItem> References { get; } = new();
        /// <summary>
        /// Newest first: a finished render is inserted at index 0, while OnRefreshHistory replaces
        /// the whole list with items loaded from the save folder.
        /// </summary>
        public ObservableCollection<RenderingMetadata> History { get; } = new();

        private readonly IRenderOrchestrator _orchestrator;
        private readonly IAuthApiClient _api;
        private readonly ISettingsService _settings;
        private readonly ICaptureService _captureService;
        private readonly IHistoryService _historyService;
        private readonly IAuthService _authService;
        private readonly ILocalQueueService _localQueueService;
        private readonly IQueueIntakeService _queueIntake;
        private readonly IModelCatalog _catalog;
        private readonly IPluginVersionGate _pluginVersionGate;
        private readonly ILocalizer _localizer;

        // The model id persisted at panel creation; captured before the user or
        // catalog refresh mutates selection.
        private readonly string? _initialModelId;
        // Set when the remembered model was not available in the startup catalog;
        // the first server catalog retries it, unless the selection changed first.
        private bool _restoreInitialModelOnServerCatalog;

        // True once the user has explicitly picked a quality level via the
        // combo. While false, catalog-driven changes are free to re-pick the
        // default quality for the current model.
        private bool _qualityOverrideSelected;

        /// <summary>
        /// Token source of the render in flight, or null when none runs; CancelRender cancels it
        /// and OnRenderAsync clears it only while it still holds that render's own source.
        /// </summary>
        private CancellationTokenSource? _renderCts;

        public OutputSectionViewModel Output { get; }
        public ViewportSectionViewModel Viewport { get; }
        public StylePresetSelectionsViewModel Presets { get; }

        public Task LoadStylePresetsAsync(CancellationToken ct = default) => Presets.LoadAsync(ct);

        public MainPanelViewModel(
            IRenderOrchestrator orchestrator,
            IAuthApiClient api,
            ISettingsService settings,
            ICaptureService captureService,
            IHistoryService historyService,
            IAuthService authService,
            ILocalQueueService localQueueService,
            IQueueIntakeService queueIntake,
            IModelCatalog catalog,
            ILocalizer localizer,
            OutputSectionViewModel output,
            ViewportSectionViewModel viewport,
            StylePresetSelectionsViewModel presets,
            IPluginVersionGate? pluginVersionGate = null)
        {
            _orchestrator = orchestrator;
            _api = api;
            _settings = settings;
            _captureService = captureService;
            _historyService = historyService;
            _authService = authService;
            _localQueueService = localQueueService;
            _queueIntake = queueIntake;
            _catalog = catalog;
            _localizer = localizer;
            // Without a gate passed in, the shared AllowPluginVersionGate instance is used, so
            // _pluginVersionGate is never null.
            _pluginVersionGate = pluginVersionGate ?? AllowPluginVersionGate.Instance;

            Output = output;
            Viewport = viewport;
            Presets = presets;

            // Initial values go into backing fields rather than through setters, so construction
            // raises no change notifications and writes nothing back to settings.
            _statusText = localizer.Get("Ready");
            _historyViewMode = settings.GetInteger("HistoryViewMode", 0);
            _enableTranslation = settings.GetBool("EnableTranslation", true);
            _isLoggedIn = authService.IsLoggedIn;
            _userEmail = authService.UserEmail;

            // Load from settings, then fall back to the catalog default if the
            // saved key isn't available in the loading set.
            _initialModelId = settings.GetString("ModelName", _catalog.DefaultModel.Id);
            // ResolveById always yields a model here, since its Id is read next; a saved id the
            // startup catalog lacks resolves to some other model.
            _selectedModel = _catalog.ResolveById(_initialModelId);
            // For example, saved "abc" resolved to a model with Id "ABC" leaves the flag false
            // because case is ignored, while resolution to a different id sets it so
            // OnCatalogChanged retries "abc" once a server catalog arrives.
            _restoreInitialModelOnServerCatalog = !string.Equals(_selectedModel.Id, _initialModelId, StringComparison.OrdinalIgnoreCase);
            // Gives the backing field a list before RefreshAvailableQualities assigns the property
            // and reads it.
            _availableQualities = ComputeAvailableQualities();
            RefreshAvailableQualities(); // a start quality the model doesn't offer falls back as on a model change

            // Render and queue share one guard, so neither can start while a render, a queue add
            // or a queue batch is running; each busy-flag setter re-raises CanExecuteChanged.
            RenderCommand = new AsyncRelayCommand(OnRenderAsync, CanStartRenderWork);
            AddToQueueCommand = new AsyncRelayCommand(OnAddToQueueAsync, CanStartRenderWork);
            // Cancel is enabled only during a direct render; queue adds and batches cannot be
            // cancelled from here.
            CancelRenderCommand = new RelayCommand(CancelRender, () => IsRendering);
            RefreshHistoryCommand = new RelayCommand(OnRefreshHistory, null);
            RefreshBalanceCommand = new AsyncRelayCommand(RefreshBalanceAsync, null);
            // The command passes CancellationToken.None, so a refresh it starts runs until the
            // catalog call ends.
            RefreshModelCatalogCommand = new AsyncRelayCommand(() => RefreshModelCatalogAsync(CancellationToken.None), null);
            LogoutCommand = new AsyncRelayCommand(OnLogoutAsync, null);
            EyedropperCommand = new RelayCommand(OnEyedropper, null);

            // Dispose detaches these five handlers in the same set.
            _authService.AuthStateChanged += OnAuthStateChanged;
            _catalog.CatalogChanged += OnCatalogChanged;
            _pluginVersionGate.StateChanged += OnPluginVersionGateChanged;

            Output.PropertyChanged += OnOutputPropertyChanged;
            Viewport.PropertyChanged += OnViewportPropertyChanged;
            // Sizes the safe frame once for the starting model, quality and aspect ratio.
            SyncSafeFrameAspect();
        }

        /// <summary>
        /// Detaches all handlers attached in the constructor, cancels and disposes any running
        /// render's token source, then disposes the owned sections before the base.
        /// </summary>
        public override void Dispose()
        {
            _authService.AuthStateChanged -= OnAuthStateChanged;
            _catalog.CatalogChanged -= OnCatalogChanged;
            _pluginVersionGate.StateChanged -= OnPluginVersionGateChanged;
            Output.PropertyChanged -= OnOutputPropertyChanged;
            Viewport.PropertyChanged -= OnViewportPropertyChanged;
            _renderCts?.Cancel();
            _renderCts?.Dispose();
            Output.Dispose();
            Viewport.Dispose();
            Presets.Dispose();
            base.Dispose();
        }

        private void OnOutputPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A new save folder means a different history source, so the list is reloaded from it.
            if (e.PropertyName == nameof(OutputSectionViewModel.SaveFolder))
            {
                OnRefreshHistory();
            }
            else if (e.PropertyName == nameof(OutputSectionViewModel.SelectedAspectRatio))
            {
                SyncSafeFrameAspect();
            }
        }

        private void OnViewportPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only switching the safe frame on resizes it; switching it off leaves the stored size
            // as it is.
            if (e.PropertyName == nameof(ViewportSectionViewModel.UseSafeFrame) && Viewport.UseSafeFrame)
            {
                SyncSafeFrameAspect();
            }
        }

        /// <summary>
        /// The catalog maps model, quality and aspect ratio to output pixels; every change of any
        /// of the three ends here so the frame matches the image that will be produced.
        /// </summary>
        public void SyncSafeFrameAspect()
        {
            var dims = _catalog.GetDimensions(SelectedModel.Id, SelectedQuality, Output.SelectedAspectRatio);
            Viewport.SyncSafeFrameSize(dims.Width, dims.Height);
        }

        private string _userPrompt = "";
        public string UserPrompt
        {
            get => _userPrompt;
            set
            {
                // The prompt text feeds the translation credit estimate, so the label is
                // recomputed.
                if (SetProperty(ref _userPrompt, value))
                    OnPropertyChanged(nameof(EstimatedCreditsLabel));
            }
        }

        private bool _enableTranslation;
        public bool EnableTranslation
        {
            get => _enableTranslation;
            set
            {
                // Persisted and saved at once, and also an input to the translation credit
                // estimate.
                if (SetProperty(ref _enableTranslation, value))
                {
                    _settings.SetBool("EnableTranslation", value);
                    _settings.Save();
                    OnPropertyChanged(nameof(EstimatedCreditsLabel));
                }
            }
        }

        /// <summary>
        /// Edges and depth start enabled and the ID pass disabled; each enabled one adds to
        /// CountEnabledGeometryControls and thus to the estimate and the request.
        /// </summary>
        private bool _useEdges = true;
        public bool UseEdges
        {
            get => _useEdges;
            set
            {
                if (SetProperty(ref _useEdges, value))
                    OnPropertyChanged(nameof(EstimatedCreditsLabel));
            }
        }

        private bool _useDepth = true;
        public bool UseDepth
        {
            get => _useDepth;
            set
            {
                if (SetProperty(ref _useDepth, value))
                    OnPropertyChanged(nameof(EstimatedCreditsLabel));
            }
        }

        private bool _useIdPass;
        public bool UseIdPass
        {
            get => _useIdPass;
            set
            {
                if (SetProperty(ref _useIdPass, value))
                    OnPropertyChanged(nameof(EstimatedCreditsLabel));
            }
        }

        /// <summary>
        /// Medium is only a start value; the constructor replaces it when the starting model does
        /// not offer it.
        /// </summary>
        private QualityLevel _selectedQuality = QualityLevel.Medium;
        public QualityLevel SelectedQuality
        {
            get => _selectedQuality;
            // Any outside assignment counts as the user's own choice, which stops later model
            // changes from re-picking the default quality.
            set => SetSelectedQuality(value, markAsUserSelected: true);
        }

        private IReadOnlyList<QualityLevel> _availableQualities;
        public IReadOnlyList<QualityLevel> AvailableQualities
        {
            get => _availableQualities;
            private set
            {
                // The labels are derived from this list, so they are announced together.
                if (SetProperty(ref _availableQualities, value))
                    OnPropertyChanged(nameof(AvailableQualityLabels));
            }
        }

        /// <summary>
        /// Built fresh on each read in the same order as AvailableQualities, so index i of the
        /// labels matches index i of the levels.
        /// </summary>
        public IReadOnlyList<string> AvailableQualityLabels =>
            AvailableQualities.Select(q => _catalog.ToQualityLabel(SelectedModel.Id, q)).ToList();

        /// <summary>
        /// Computed on each read from model, quality, translation flag, prompt, reference count and
        /// enabled geometry passes; each place that changes one of these raises this name.
        /// </summary>
        public string EstimatedCreditsLabel => _catalog.ToCreditsSuffix(
            SelectedModel.Id,
            SelectedQuality,
            _catalog.EstimateTranslationCredits(
                EnableTranslation,
                UserPrompt,
                References.Count,
                CountEnabledGeometryControls()));

        /// <summary>
        /// The public form never jumps to the model's default quality; it only replaces a selection
        /// the model no longer offers.
        /// </summary>
        public void RefreshAvailableQualities() => RefreshAvailableQualities(preferDefaultQuality: false);

        /// <summary>
        /// With an empty list nothing is selected and SelectedQuality keeps its old value. Example:
        /// after a model change, with no user pick, the default image size maps to High and High is
        /// offered, so High is selected; otherwise the current quality stays if offered, else the
        /// first offered one is taken.
        /// </summary>
        private void RefreshAvailableQualities(bool preferDefaultQuality)
        {
            var qualities = ComputeAvailableQualities();
            AvailableQualities = qualities;
            if (qualities.Count == 0) return;

            if (preferDefaultQuality && !_qualityOverrideSelected)
            {
                // QualityForImageSize can return no value; then the code falls through to the
                // keep-or-first rule below.
                var defaultQuality = _catalog.QualityForImageSize(_catalog.GetDefaultImageSize(SelectedModel.Id));
                if (defaultQuality.HasValue && qualities.Contains(defaultQuality.Value))
                {
                    SetSelectedQuality(defaultQuality.Value, markAsUserSelected: false);
                    return;
                }
            }

            if (!qualities.Contains(SelectedQuality))
                SetSelectedQuality(qualities[0], markAsUserSelected: false);
        }

        private IReadOnlyList<QualityLevel> ComputeAvailableQualities()
            => _catalog.GetAvailableQualities(SelectedModel.Id);

        /// <summary>
        /// Read straight from the catalog; OnCatalogChanged announces it when the catalog changes.
        /// </summary>
        public IReadOnlyList<ImageModel> AvailableModels => _catalog.AvailableModels;

        private ImageModel _selectedModel;
        public ImageModel SelectedModel
        {
            get => _selectedModel;
            set
            {
                if (SetProperty(ref _selectedModel, value))
                {
                    // A model picked before the first server catalog arrives cancels the pending
                    // restore of the saved model, so that catalog won't override the pick.
                    _restoreInitialModelOnServerCatalog = false;
                    _settings.SetString("ModelName", value.Id);
                    _settings.Save();
                    // Runs before the credits notification because the estimate depends on the
                    // quality chosen here.
                    RefreshAvailableQualities(preferDefaultQuality: true);
                    OnPropertyChanged(nameof(EstimatedCreditsLabel));
                    OnPropertyChanged(nameof(AvailableQualityLabels));
                    // SetSelectedQuality syncs only when the quality changes; this call covers a
                    // model change that keeps the same quality but has other dimensions.
                    SyncSafeFrameAspect();
                }
            }
        }

        /// <summary>
        /// Raises SelectedQuality by name because it is also called outside that setter. The
        /// override flag is set even when the value is unchanged, and nothing in this class resets
        /// it.
        /// </summary>
        private void SetSelectedQuality(QualityLevel value, bool markAsUserSelected)
        {
            if (SetProperty(ref _selectedQuality, value, nameof(SelectedQuality)))
            {
                OnPropertyChanged(nameof(EstimatedCreditsLabel));
                SyncSafeFrameAspect();
            }

            if (markAsUserSelected)
                _qualityOverrideSelected = true;
        }

        /// <summary>
        /// No duplicate or existence check: adding one path twice gives two items, and both count
        /// toward credits.
        /// </summary>
        public void AddReference(string path)
        {
            References.Add(new ReferenceItem { FullPath = path });
            OnPropertyChanged(nameof(EstimatedCreditsLabel));
        }
        public void RemoveReference(ReferenceItem item)
        {
            // Notifies only when the item was actually in the list.
            if (References.Remove(item))
                OnPropertyChanged(nameof(EstimatedCreditsLabel));
        }

        private string _statusText;
        public string StatusText
        {
            get => _statusText;
            set
            {
                // Any direct status text change marks the kind as Other, so typed states have to
                // go through SetStatus.
                if (SetProperty(ref _statusText, value))
                    StatusKind = MainPanelStatusKind.Other;
            }
        }

        /// <summary>
        /// Starts as Ready, matching the "Ready" text written to the backing field in the
        /// constructor.
        /// </summary>
        private MainPanelStatusKind _statusKind = MainPanelStatusKind.Ready;
        public MainPanelStatusKind StatusKind
        {
            get => _statusKind;
            private set => SetProperty(ref _statusKind, value);
        }

        public void SetReady() => SetStatus(MainPanelStatusKind.Ready, _localizer.Get("Ready"));

        public void SetAddedToQueue() => SetStatus(MainPanelStatusKind.AddedToQueue, _localizer.Get("AddedToQueue"));

        public void SetGeneratingQueue() => SetStatus(MainPanelStatusKind.GeneratingQueue, _localizer.Get("StatusGeneratingQueue"));

        /// <summary>
        /// Text is set before kind because the text setter resets the kind to Other; reversing the
        /// steps would always leave Other.
        /// </summary>
        private void SetStatus(MainPanelStatusKind kind, string text)
        {
            StatusText = text;
            StatusKind = kind;
        }

        /// <summary>
        /// Both values come from the gate; OnPluginVersionGateChanged raises them when its state
        /// changes.
        /// </summary>
        public string? PluginUpdateMessage => _pluginVersionGate.StatusMessage;

        public string? PluginUpdateDownloadUrl => _pluginVersionGate.DownloadUrl;

        private bool _isRendering;
        public bool IsRendering
        {
            get => _isRendering;
            set
            {
                if (SetProperty(ref _isRendering, value))
                {
                    // Cancel depends on this flag too, so it is re-raised here but not by the
                    // other busy flags.
                    RenderCommand.RaiseCanExecuteChanged();
                    AddToQueueCommand.RaiseCanExecuteChanged();
                    CancelRenderCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool _isAddingToQueue;
        public bool IsAddingToQueue
        {
            get => _isAddingToQueue;
            set
            {
                if (SetProperty(ref _isAddingToQueue, value))
                {
                    RenderCommand.RaiseCanExecuteChanged();
                    AddToQueueCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool _isQueueGenerating;
        public bool IsQueueGenerating
        {
            get => _isQueueGenerating;
            set
            {
                if (SetProperty(ref _isQueueGenerating, value))
                {
                    RenderCommand.RaiseCanExecuteChanged();
                    AddToQueueCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Reset to zero at render start, then set from each progress report's fraction.
        /// </summary>
        private float _progress;
        public float Progress { get => _progress; set => SetProperty(ref _progress, value); }

        private int _historyViewMode;
        public int HistoryViewMode
        {
            get => _historyViewMode;
            set
            {
                if (SetProperty(ref _historyViewMode, value))
                {
                    // Persisted and saved on each change; the constructor reads it back with 0 as
                    // default.
                    _settings.SetInteger("HistoryViewMode", value);
                    _settings.Save();
                }
            }
        }

        private bool _isLoggedIn;
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            private set => SetProperty(ref _isLoggedIn, value);
        }

        private string? _userEmail;
        public string? UserEmail
        {
            get => _userEmail;
            private set => SetProperty(ref _userEmail, value);
        }

        /// <summary>
        /// Null means no balance known: logged out, not yet fetched, or the last fetch failed.
        /// </summary>
        private decimal? _creditBalance;
        public decimal? CreditBalance
        {
            get => _creditBalance;
            private set => SetProperty(ref _creditBalance, value);
        }

        public AsyncRelayCommand RenderCommand { get; }
        public AsyncRelayCommand AddToQueueCommand { get; }
        public RelayCommand CancelRenderCommand { get; }
        public RelayCommand RefreshHistoryCommand { get; }
        public AsyncRelayCommand RefreshBalanceCommand { get; }
        public AsyncRelayCommand RefreshModelCatalogCommand { get; }
        public AsyncRelayCommand LogoutCommand { get; }
        public RelayCommand EyedropperCommand { get; }

        /// <summary>
        /// RenderCompleted fires only for a successful render, after the metadata is placed in
        /// History.
        /// </summary>
        public event Action<RenderingMetadata>? RenderCompleted;
        public event Action? LoginRequested;
        public event Action<string>? EyedropperColorPicked;
        public event Action? QueueItemAdded;

        private void OnEyedropper()
        {
            // A null or empty result means no colour was picked, and then no event is raised.
            var hex = _captureService.PickIdColor(Viewport.SelectedDescriptor);
            if (!string.IsNullOrEmpty(hex))
                EyedropperColorPicked?.Invoke(hex);
        }

        /// <summary>
        /// Snapshots current state: Prompt is the composed final prompt, UserPrompt the raw text,
        /// and the geometry count matches the three toggles.
        /// </summary>
        public RenderRequest BuildRenderRequest() => new()
        {
            Model = SelectedModel.Id,
            Prompt = BuildFinalPrompt(),
            UserPrompt = UserPrompt,
            StylePrompt = Presets.StylePrompt,
            ScenePrompt = Presets.ScenePrompt,
            Quality = SelectedQuality,
            AspectRatio = Output.SelectedAspectRatio,
            UseEdges = UseEdges,
            UseDepth = UseDepth,
            UseIdPass = UseIdPass,
            EnableTranslation = EnableTranslation,
            ReferenceImageCount = References.Count,
            GeometryControlImageCount = CountEnabledGeometryControls()
        };

        private CaptureRequest BuildCaptureRequest(RenderRequest request)
        {
            // Dimensions come from the request's own values, so the captured size matches what was
            // requested even if the selection changes during the render.
            var dims = _catalog.GetDimensions(request.Model, request.Quality, request.AspectRatio);
            return new CaptureRequest
            {
                Viewport = Viewport.SelectedDescriptor,
                SourceDisplayModeName = string.IsNullOrEmpty(Viewport.SelectedDisplayMode) ? null : Viewport.SelectedDisplayMode,
                TargetWidth = dims.Width,
                TargetHeight = dims.Height,
                CaptureEdges = UseEdges,
                CaptureDepth = UseDepth,
                CaptureIdPass = UseIdPass
            };
        }

        private async Task OnRenderAsync()
        {
            // The outer try only disposes this source; the inner one handles outcomes and busy
            // state.
            var cts = new CancellationTokenSource();
            try
            {
                // Stored before IsRendering turns on, so the cancel command is never enabled
                // without a source to cancel.
                _renderCts = cts;
                IsRendering = true;
                StatusText = _localizer.Get("Capturing");
                Progress = 0f;

                try
                {
                    var request = BuildRenderRequest();
                    var captureRequest = BuildCaptureRequest(request);
                    // One timestamp serves both the file name and the orchestration request. A
                    // blank file name gives a base name of "render_" followed by the time in
                    // yyyyMMdd_HHmmss form.
                    var ts = DateTime.Now;
                    var rawName = string.IsNullOrWhiteSpace(Output.FileName) ? "render" : Output.FileName;
                    var baseFileName = $"{rawName}_{ts:yyyyMMdd_HHmmss}";

                    // Progress<T> runs this callback on the synchronization context captured where
                    // it is created, so the bound properties are updated there.
                    var progress = new Progress<RenderProgress>(p =>
                    {
                        Progress = (float)p.Fraction;
                        StatusText = p.StatusText;
                    });

                    var orchResult = await _orchestrator.ExecuteAsync(
                        new RenderOrchestrationRequest(
                            request,
                            captureRequest,
                            Output.SaveFolder,
                            baseFileName,
                            References.Select(r => r.FullPath).ToList(),
                            BuildFinalPromptFor,
                            ts,
                            Presets.SelectedCategory?.Id,
                            Presets.SelectedScene?.Id,
                            Presets.SelectedStyle?.Id),
                        progress,
                        cts.Token);

                    // A login-required outcome carries no metadata; returning here skips history
                    // and balance, while the finally blocks still clear the busy state.
                    if (orchResult.Outcome == RenderOrchestrationOutcome.RequiresLogin)
                    {
                        StatusText = _localizer.Get("LoginRequired");
                        LoginRequested?.Invoke();
                        return;
                    }

                    // Any outcome other than RequiresLogin is treated as success carrying
                    // metadata.
                    var metadata = orchResult.Metadata!;
                    History.Insert(0, metadata);
                    RenderCompleted?.Invoke(metadata);
                    // Any failure inside the balance refresh sets the balance to null, so it
                    // cannot turn a finished render into an error.
                    await RefreshBalanceAsync();
                }
                catch (UnauthorizedAccessException)
                {
                    // An authorization failure thrown during the render is handled the same way as
                    // the RequiresLogin outcome.
                    StatusText = _localizer.Get("LoginRequired");
                    LoginRequested?.Invoke();
                }
                catch (OperationCanceledException)
                {
                    StatusText = _localizer.Get("StatusRenderCancelled");
                }
                catch (Exception ex)
                {
                    StatusText = _localizer.Get("StatusError", UserFacingError.Format(_localizer, ex));
                }
                finally
                {
                    // Clears the field only if it still holds this render's source.
                    if (_renderCts == cts)
                        _renderCts = null;
                    IsRendering = false;
                }
            }
            finally
            {
                cts?.Dispose();
            }
        }

        /// <summary>
        /// With no render running the cancel does nothing but the status text still changes; the
        /// final text comes from OnRenderAsync once cancellation surfaces as
        /// OperationCanceledException.
        /// </summary>
        private void CancelRender()
        {
            _renderCts?.Cancel();
            StatusText = _localizer.Get("StatusCancelling");
        }

        /// <summary>
        /// Authenticates, builds the render and capture requests, lets intake prepare a draft, then
        /// stores it in the local queue. No cancellation token is used.
        /// </summary>
        private async Task OnAddToQueueAsync()
        {
            IsAddingToQueue = true;
            StatusText = _localizer.Get("StatusAddingToQueue");

            try
            {
                // Queued renders are charged to the account: signing in comes first.
                if (!await _authService.EnsureAuthenticatedAsync())
                    throw new UnauthorizedAccessException();
                var request = BuildRenderRequest();
                var intake = new QueueIntakeRequest(
                    request,
                    BuildCaptureRequest(request),
                    References.Select(r => r.FullPath).ToList(),
                    Presets.SelectedCategory?.Id,
                    Presets.SelectedScene?.Id,
                    Presets.SelectedStyle?.Id,
                    string.IsNullOrWhiteSpace(Output.FileName) ? null : Output.FileName,
                    Output.SaveFolder);

                var draft = await _queueIntake.PrepareAsync(intake);
                await _localQueueService.AddAsync(draft);

                SetAddedToQueue();
                QueueItemAdded?.Invoke();
            }
            catch (UnauthorizedAccessException)
            {
                StatusText = _localizer.Get("LoginRequired");
                LoginRequested?.Invoke();
            }
            catch (Exception ex)
            {
                StatusText = _localizer.Get("StatusError", UserFacingError.Format(_localizer, ex));
            }
            finally
            {
                IsAddingToQueue = false;
            }
        }

        public async Task<IReadOnlyList<QueueGenerationFailure>> GenerateQueueBatchAsync(IReadOnlyList<Guid> ids)
        {
            // An empty id list returns at once without touching the status or the busy flag.
            if (ids.Count == 0)
                return Array.Empty<QueueGenerationFailure>();

            SetGeneratingQueue();
            IsQueueGenerating = true;

            // Failures are not caught and reach the caller; the finally still clears the busy
            // flag.
            try
            {
                return await _localQueueService.GenerateBatchAsync(ids);
            }
            finally
            {
                IsQueueGenerating = false;
                // Resets to Ready only if nothing else changed the status during the batch, so a
                // newer message stays visible.
                if (StatusKind == MainPanelStatusKind.GeneratingQueue)
                    SetReady();
            }
        }

        /// <summary>
        /// Skips the API when logged out; any exception from the balance call is swallowed and
        /// leaves the balance null.
        /// </summary>
        public async Task RefreshBalanceAsync()
        {
            if (!_authService.IsLoggedIn)
            {
                CreditBalance = null;
                return;
            }

            try
            {
                CreditBalance = await _api.GetBalanceAsync();
            }
            catch
            {
                CreditBalance = null;
            }
        }

        private async Task OnLogoutAsync()
        {
            await _authService.LogoutAsync();
            // The balance is cleared right after logout finishes.
            CreditBalance = null;
        }

        private void OnAuthStateChanged()
        {
            IsLoggedIn = _authService.IsLoggedIn;
            UserEmail = _authService.UserEmail;
            // Logged out clears the balance and returns presets to their defaults; logged in
            // starts the async refresh without awaiting it.
            if (!IsLoggedIn)
            {
                CreditBalance = null;
                Presets.RestoreDefaultPresets();
            }
            else
            {
                _ = OnAuthStateChangedAsync();
            }
        }

        /// <summary>
        /// Each step has its own try, so a failure in one doesn't skip the next; the order is
        /// plugin version, presets, then model catalog.
        /// </summary>
        private async Task OnAuthStateChangedAsync()
        {
            try { await RefreshPluginVersionAsync(); } catch { }
            try { await Presets.LoadAsync(); } catch { }
            try { await _catalog.RefreshAsync(); } catch { }
        }

        public async Task RefreshPluginVersionAsync(CancellationToken ct = default)
        {
            // Exceptions from the gate are not caught here and reach the caller.
            await _pluginVersionGate.RefreshAsync(ct);
            // Only a non-blank gate message replaces the status, which also sets the kind to
            // Other.
            if (!string.IsNullOrWhiteSpace(_pluginVersionGate.StatusMessage))
                StatusText = _pluginVersionGate.StatusMessage;
        }

        public async Task RefreshModelCatalogAsync(CancellationToken ct = default)
        {
            // Logged out, no refresh is attempted and the current catalog stays.
            if (!_authService.IsLoggedIn)
                return;

            try
            {
                await _catalog.RefreshAsync(ct);
            }
            catch
            {
                // Non-fatal: the current catalog stays in use.
            }
        }

        /// <summary>
        /// Example: "abc" was saved, the startup catalog lacked it and the default was chosen, so
        /// the flag is set. A later non-server catalog keeps the current model id; the first
        /// server-sourced catalog targets "abc" and clears the flag.
        /// </summary>
        private void OnCatalogChanged()
        {
            OnPropertyChanged(nameof(AvailableModels));
            var targetModelId = _restoreInitialModelOnServerCatalog && _catalog.IsServerSourced
                ? _initialModelId
                : _selectedModel.Id;
            // Cleared on the first server catalog whether or not the saved id resolves, so the
            // restore is attempted only once.
            if (_catalog.IsServerSourced)
                _restoreInitialModelOnServerCatalog = false;

            var resolved = _catalog.ResolveById(targetModelId);
            // Another instance, even with the same id, goes through the SelectedModel setter;
            // otherwise the same model keeps its quality unless the new catalog no longer offers
            // it, or defaults apply when the user never picked one.
            if (!ReferenceEquals(resolved, _selectedModel))
                SelectedModel = resolved;
            else
                RefreshAvailableQualities(preferDefaultQuality: true);
            // Raised again because labels, pricing and dimensions are read from the catalog, which
            // has just changed.
            OnPropertyChanged(nameof(EstimatedCreditsLabel));
            OnPropertyChanged(nameof(AvailableQualityLabels));
            SyncSafeFrameAspect();
        }

        /// <summary>
        /// Ensures at most one render, queue add or batch starts from this panel at a time.
        /// </summary>
        private bool CanStartRenderWork() => !IsRendering && !IsAddingToQueue && !IsQueueGenerating;

        private void OnPluginVersionGateChanged()
        {
            OnPropertyChanged(nameof(PluginUpdateMessage));
            OnPropertyChanged(nameof(PluginUpdateDownloadUrl));
        }

        private void OnRefreshHistory()
        {
            // Loads at most 100 items and replaces the whole list instead of merging.
            var items = _historyService.LoadHistory(Output.SaveFolder, 100);
            History.Clear();
            foreach (var item in items)
                History.Add(item);
        }

        private string BuildFinalPrompt() => BuildFinalPromptFor(UserPrompt);

        /// <summary>
        /// Yields 0 to 3; for example edges and depth on with the ID pass off gives 2.
        /// </summary>
        private int CountEnabledGeometryControls()
        {
            var count = 0;
            if (UseEdges) count++;
            if (UseDepth) count++;
            if (UseIdPass) count++;
            return count;
        }

        /// <summary>
        /// Style "cinematic, warm." has its trailing commas and periods trimmed, then user text
        /// "red sofa" gives "cinematic, warm, [USER DETAILS]: red sofa". With both empty and every
        /// toggle off the result is an empty string.
        /// </summary>
        private string BuildFinalPromptFor(string userPrompt)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Presets.CombinedStylePrompt))
                parts.Add(Presets.CombinedStylePrompt.TrimEnd(',', '.'));
            if (!string.IsNullOrWhiteSpace(userPrompt))
                parts.Add("[USER DETAILS]: " + userPrompt);

            var generatedPrompt = string.Join(", ", parts);

            // Any enabled geometry pass wraps the prompt with structure-keeping text at both ends.
            if (UseEdges || UseDepth || UseIdPass)
            {
                generatedPrompt = "[STRUCTURE TEMPLATE] Keep the exact layout and 3D geometry. " + generatedPrompt;
                generatedPrompt += ". IMPORTANT: Do not alter structural lines or perspective.";
            }

            // The ID pass adds its own segmentation note after the structure suffix.
            if (UseIdPass)
            {
                generatedPrompt += " [ID PASS] Ignore virtual colors, use for segmentation boundaries only.";
            }

            return generatedPrompt;
        }

        /// <summary>
        /// Requires all three preset ids in the snapshot and each one in the current lists, the
        /// same checks ApplyHistoryStyle makes before it changes anything.
        /// </summary>
        public bool CanApplyHistoryStyle(RenderingMetadata metadata)
        {
            var snapshot = RegenerateSnapshot.TryDeserialize(metadata.Payload);
            if (snapshot == null
                || snapshot.CategoryPresetId is not { } catId
                || snapshot.ScenePresetId is not { } sceneId
                || snapshot.StylePresetId is not { } styleId)
            {
                return false;
            }

            return Presets.Categories.Any(p => p.Id == catId)
                && Presets.Scenes.Any(p => p.Id == sceneId)
                && Presets.Styles.Any(p => p.Id == styleId);
        }

        /// <summary>
        /// True when GetHistoryPrompt finds a non-empty prompt.
        /// </summary>
        public bool CanCopyHistoryPrompt(RenderingMetadata metadata)
            => !string.IsNullOrEmpty(GetHistoryPrompt(metadata));

        /// <summary>
        /// An unreadable payload or any preset not in the current lists leaves all selections
        /// unchanged; otherwise the three presets are set and the user prompt replaced, or emptied
        /// if the snapshot has none.
        /// </summary>
        public void ApplyHistoryStyle(RenderingMetadata metadata)
        {
            var snapshot = RegenerateSnapshot.TryDeserialize(metadata.Payload);
            if (snapshot == null)
                return;

            var category = Presets.Categories.FirstOrDefault(p => p.Id == snapshot.CategoryPresetId);
            var scene = Presets.Scenes.FirstOrDefault(p => p.Id == snapshot.ScenePresetId);
            var style = Presets.Styles.FirstOrDefault(p => p.Id == snapshot.StylePresetId);
            if (category == null || scene == null || style == null)
                return;

            Presets.SelectedCategory = category;
            Presets.SelectedScene = scene;
            Presets.SelectedStyle = style;
            UserPrompt = snapshot.UserPrompt ?? "";
        }

        /// <summary>
        /// Prefers the snapshot's raw user prompt, then the stored final prompt; empty values count
        /// as missing, giving null.
        /// </summary>
        public string? GetHistoryPrompt(RenderingMetadata metadata)
        {
            var snapshot = RegenerateSnapshot.TryDeserialize(metadata.Payload);
            if (!string.IsNullOrEmpty(snapshot?.UserPrompt))
                return snapshot.UserPrompt;
            if (!string.IsNullOrEmpty(metadata.Prompt))
                return metadata.Prompt;
            return null;
        }
    }
}
