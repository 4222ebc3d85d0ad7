/*
 * Shows a rendered result image with its side passes (source, edges, depth, style, ID pass) and
 * lets the user tone-adjust it, sketch on it, pick inpaint regions by colour, upscale, and save or
 * copy it. The constructor builds a view model and a bitmap pipeline. On Load the bitmaps are read
 * asynchronously, and only after that is the adjustment panel created, so every panel call is
 * null-conditional. View-model property changes are marshalled onto the UI thread and routed to
 * the panel, viewer or batch strip, while adjustment changes rerun the pipeline through
 * ProcessImage. The viewer reads the shared view mode, picking and sketching flags through
 * provider lambdas instead of being pushed them. Window geometry and the sketch colour are
 * persisted when the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using obviVel.Core.Services.Api;
using Microsoft.Extensions.DependencyInjection;

namespace obviVel.Rhino.UI
{
    using System.Collections.Specialized;
    using obviVel.Core.Models;
    using obviVel.Core.Services;
    using obviVel.Core.ViewModels;
    using obviVel.Rhino.UI.Controls;
    using Eto.Drawing;
    using Eto.Forms;
    using global::Rhino.UI;

    /// <summary>
    /// Form that hosts the image viewer on the left and the adjustment panel on the right; it
    /// passes itself to the view model as the IInpaintImageProvider, which is how Capture becomes
    /// reachable from there.
    /// </summary>
    public class ResultDialogView : Form, IInpaintImageProvider
    {
        /// <summary>
        /// Created in the constructor and owned by this form, which disposes it.
        /// </summary>
        private readonly ResultDialogViewModel _viewModel;
        private readonly ISettingsService _settings;
        private readonly IImageProcessor _imageProcessor;
        /// <summary>
        /// Holds the loaded and processed bitmaps; the viewer and the panel reach them only through
        /// the lambdas given to them.
        /// </summary>
        private readonly ResultBitmapPipeline _bitmapPipeline;
        /// <summary>
        /// Which pass is displayed; the viewer reads it through currentViewModeProvider.
        /// </summary>
        private ViewMode _currentViewMode;
        /// <summary>
        /// Mode to return to when picking ends, by Escape, a second toggle or a picked pixel.
        /// </summary>
        private ViewMode _viewModeBeforeEyedropper;
        private bool _isSketchingMode;
        private bool _isPickingMode;
        private ResultImageViewerControl _imageViewer;
        /// <summary>
        /// Null until CreateAdjustmentPanelDeferred runs after the first bitmap load.
        /// </summary>
        private ResultAdjustmentPanelControl _adjustmentPanel;
        /// <summary>
        /// Placeholder created in the layout so the panel can be inserted later without rebuilding
        /// the layout.
        /// </summary>
        private Panel _adjustmentPanelHost;
        private BatchResultThumbnailStrip _batchStrip;
        private ResultViewModeToolbar _viewModeToolbar;
        private const string EditedFileNameSuffix = "_edited";
        /// <summary>
        /// Green unless a saved hex parses in the constructor.
        /// </summary>
        private Eto.Drawing.Color _sketchColor = Colors.Green;
        /// <summary>
        /// Coalesces bursts of SizeChanged so FitToScreen runs once after resizing settles.
        /// </summary>
        private readonly UIDebouncer _resizeDebouncer = new(0.15);

        public ResultDialogView(
            IRenderApiClient api,
            ISettingsService settings,
            IImageProcessor imageProcessor,
            IModelCatalog catalog,
            IImageConformService imageConform,
            IPluginVersionGate pluginVersionGate,
            ILocalizer localizer,
            RenderingMetadata metadata)
        {
            _settings = settings;
            this._imageProcessor = imageProcessor;
            // The pipeline gets a disposal check and a way to post work to the UI thread.
            this._bitmapPipeline = new ResultBitmapPipeline(imageProcessor, () => IsDisposed, RunOnUiThread);

            // Passing this makes the form the view model's inpaint image provider.
            _viewModel = new ResultDialogViewModel(api, settings, this, catalog, imageConform, localizer, null, null, pluginVersionGate);
            _viewModel.Metadata = metadata;
            // A missing prompt becomes an empty string rather than null.
            _viewModel.Prompt = metadata.Prompt ?? "";

            Title = Localization.Get("Result");
            // Falls back to 1400 x 850 when no size has been saved.
            ClientSize = new Size(_settings.GetInteger("ResultDialogWidth", 1400), _settings.GetInteger("ResultDialogHeight", 850));

            int winX = _settings.GetInteger("ResultDialogX", -1);
            int winY = _settings.GetInteger("ResultDialogY", -1);
            // -1 means "never saved"; the stored location is applied only when both coordinates
            // exist, otherwise the platform places the window.
            if (winX != -1 && winY != -1)
            {
                Location = new Point(winX, winY);
            }

            Resizable = true;
            Owner = RhinoEtoApp.MainWindow;

            string savedColor = this._settings.GetString("SketchColorHex", "");
            // A saved colour that fails to parse is ignored, so the green default stays.
            if (!string.IsNullOrEmpty(savedColor) && Eto.Drawing.Color.TryParse(savedColor, out Eto.Drawing.Color parsedColor))
            {
                _sketchColor = parsedColor;
            }

            BackgroundColor = ThemePalette.PanelBackground(ThemeHelper.IsDarkMode);

            // These three subscriptions are removed again in Dispose before the view model is
            // disposed.
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.AdjustmentChanged += OnAdjustmentChanged;
            _viewModel.InpaintRegions.CollectionChanged += OnInpaintRegionsChanged;

            // Content must exist before the undo shortcut is installed, because the install walks
            // this tree; the panel is not in it yet, so its controls are hooked separately once it
            // is created.
            Content = CreateMainLayout();
            KeyDown += OnResultDialogKeyDown;
            InstallAdjustmentUndoShortcut(Content);

            // Load defers the work with AsyncInvoke, so the form can show first; the panel is
            // built only after loading, so the status calls during this first load do nothing.
            Load += (s, e) =>
            {
                Application.Instance.AsyncInvoke(async () =>
                {
                    await LoadAndDisplayBitmapsAsync();
                    CreateAdjustmentPanelDeferred();
                });
            };

            SizeChanged += (s, e) =>
            {
                _resizeDebouncer.Trigger(() =>
                {
                    // The debounced callback can fire after the form has closed, hence the dispose
                    // check.
                    if (!IsDisposed)
                        _imageViewer?.FitToScreen();
                });
            };

            Closed += (s, e) => SaveWindowSettings();
        }

        /// <summary>
        /// Runs each change on the UI thread, so the view model may raise PropertyChanged from
        /// background work; any property not listed here is ignored.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            Application.Instance.Invoke(() =>
            {
                switch (e.PropertyName)
                {
                    case nameof(ResultDialogViewModel.StatusText):
                        _adjustmentPanel?.SetStatusText(_viewModel.StatusText);
                        break;
                    case nameof(ResultDialogViewModel.IsProcessing):
                        _adjustmentPanel?.SetProcessing(_viewModel.IsProcessing);
                        break;
                    case nameof(ResultDialogViewModel.Progress):
                        _adjustmentPanel?.SetProgress(_viewModel.Progress);
                        break;
                    // Every tone, curve, bloom and vignette property leads to the same full resync
                    // of all sliders.
                    case nameof(ResultDialogViewModel.Brightness):
                    case nameof(ResultDialogViewModel.Saturation):
                    case nameof(ResultDialogViewModel.CurveShadows):
                    case nameof(ResultDialogViewModel.Contrast):
                    case nameof(ResultDialogViewModel.Vibrance):
                    case nameof(ResultDialogViewModel.BasicToneShadows):
                    case nameof(ResultDialogViewModel.CurveMidtones):
                    case nameof(ResultDialogViewModel.CurveLights):
                    case nameof(ResultDialogViewModel.CurveWhites):
                    case nameof(ResultDialogViewModel.Temperature):
                    case nameof(ResultDialogViewModel.BloomRadius):
                    case nameof(ResultDialogViewModel.CurveHighlights):
                    case nameof(ResultDialogViewModel.Tint):
                    case nameof(ResultDialogViewModel.BloomIntensity):
                    case nameof(ResultDialogViewModel.VignetteAmount):
                        _adjustmentPanel?.SyncSlidersFromViewModel();
                        break;
                    case nameof(ResultDialogViewModel.CurveEnabled):
                        _adjustmentPanel?.SetCurveEnabled(_viewModel.CurveEnabled);
                        break;
                    case nameof(ResultDialogViewModel.EnableTranslation):
                        _adjustmentPanel?.SetTranslationEnabled(_viewModel.EnableTranslation);
                        break;
                    case nameof(ResultDialogViewModel.SelectedModel):
                        _adjustmentPanel?.SetSelectedModel();
                        break;
                    case nameof(ResultDialogViewModel.AvailableModels):
                        _adjustmentPanel?.RefreshModelDropDown();
                        break;
                    case nameof(ResultDialogViewModel.SelectedQuality):
                        _adjustmentPanel?.SetSelectedQuality();
                        break;
                    case nameof(ResultDialogViewModel.AvailableQualityLabels):
                        _adjustmentPanel?.RefreshQualityDropDown();
                        break;
                    case nameof(ResultDialogViewModel.EstimatedCreditsLabel):
                        _adjustmentPanel?.UpdateRegenerateButtonLabel();
                        break;
                    case nameof(ResultDialogViewModel.Prompt):
                        _adjustmentPanel?.SetPrompt(_viewModel.Prompt);
                        break;
                    // A new Metadata means new image paths, so all bitmaps are reloaded.
                    case nameof(ResultDialogViewModel.Metadata):
                        ReloadBitmapsFromMetadata();
                        break;
                    case nameof(ResultDialogViewModel.HasInpaintMask):
                        // Only the change to false clears the viewer; OnInpaintMaskBuilt setting
                        // it to true leaves the drawing in place.
                        if (!_viewModel.HasInpaintMask)
                        {
                            // The sketch went out with the inpaint request: the new result carries it.
                            _imageViewer?.ClearMask();
                            _imageViewer?.ClearSketch();
                        }
                        break;
                    // Either availability flag or the chosen level can invalidate the radio button
                    // states.
                    case nameof(ResultDialogViewModel.CanUpscaleX2):
                    case nameof(ResultDialogViewModel.CanUpscaleX4):
                    case nameof(ResultDialogViewModel.SelectedUpscaleLevel):
                        _adjustmentPanel?.ApplyUpscaleConstraintsToRadioButtons();
                        break;
                    case nameof(ResultDialogViewModel.UpscaleCreditsLabel):
                        _adjustmentPanel?.UpdateUpscaleButtonLabel();
                        break;
                    case nameof(ResultDialogViewModel.InpaintCreditsLabel):
                        _adjustmentPanel?.UpdateInpaintButtonLabel();
                        break;
                    case nameof(ResultDialogViewModel.IsBatchMode):
                        ApplyBatchModeVisibility();
                        break;
                    // Keeps the strip highlight in step when the index changes from either the
                    // strip or the view model.
                    case nameof(ResultDialogViewModel.BatchIndex):
                        _batchStrip?.SetCurrentIndex(_viewModel.BatchIndex);
                        break;
                }
            });
        }

        /// <summary>
        /// The equality check avoids needless refits; a real change refreshes the toolbar and
        /// display bitmap, then refits.
        /// </summary>
        private void SetCurrentViewMode(ViewMode mode)
        {
            if (_currentViewMode == mode) return;
            _currentViewMode = mode;
            UpdateViewModeButtons();
            _imageViewer?.FitToScreen();
        }

        private void SetSketchingMode(bool isSketching)
        {
            if (_isSketchingMode == isSketching) return;
            _isSketchingMode = isSketching;
            // Mirrors the state on the panel's sketch toggle; the viewer reads the flag through
            // its provider.
            _adjustmentPanel?.SetSketchSelected(isSketching);
        }

        private void SetPickingMode(bool isPicking)
        {
            if (_isPickingMode == isPicking) return;
            _isPickingMode = isPicking;
            _imageViewer?.SetPickingCursor(isPicking);
            _adjustmentPanel?.SetPickingStatus(isPicking);
            _adjustmentPanel?.SetEyedropperSelected(isPicking);
        }

        /// <summary>
        /// The previous mode is saved before switching to IdPass, since picking reads colours
        /// there. Example: from Depth, toggling on saves Depth and shows IdPass; toggling off or
        /// pressing Escape returns to Depth.
        /// </summary>
        private void ToggleEyedropper()
        {
            if (_isPickingMode)
            {
                CancelEyedropper();
                return;
            }

            _viewModeBeforeEyedropper = _currentViewMode;
            SetCurrentViewMode(ViewMode.IdPass);
            SetPickingMode(true);
        }

        private void CancelEyedropper()
        {
            // The guard keeps Escape from restoring a stale saved mode when no pick is in
            // progress.
            if (!_isPickingMode) return;
            SetPickingMode(false);
            SetCurrentViewMode(_viewModeBeforeEyedropper);
        }

        /// <summary>
        /// Order matters: buffers are cleared, the new bitmaps loaded, and then the current
        /// adjustments are reapplied to the new result.
        /// </summary>
        private void ReloadBitmapsFromMetadata()
        {
            Application.Instance.AsyncInvoke(async () =>
            {
                ResetBitmapBuffers();
                await LoadAndDisplayBitmapsAsync();
                ProcessImage();
            });
        }

        private async Task LoadAndDisplayBitmapsAsync()
        {
            await InitializeBitmapsAsync();
            // If the result bitmap did not load, the viewer is left untouched.
            if (_bitmapPipeline.OriginalResultBitmap == null)
            {
                return;
            }

            _imageViewer?.FitToScreen();
            UpdateDisplayBitmap();
            _imageViewer?.InvalidateImage();
        }

        private void ResetBitmapBuffers()
        {
            _bitmapPipeline.Reset();
            _adjustmentPanel?.ResetCurveHistogram();
            _imageViewer?.ClearMask();
        }

        /// <summary>
        /// ProcessImage reads its parameters from the view model's ProcessingParams, not from the
        /// argument.
        /// </summary>
        private void OnAdjustmentChanged(ImageProcessingParams p)
        {
            ProcessImage();
        }

        /// <summary>
        /// The left column stacks the toolbar, the viewer (which takes all spare space) and the
        /// batch strip; the right column is a fixed 430-wide host that stays empty until the panel
        /// is created.
        /// </summary>
        private Control CreateMainLayout()
        {
            var bgColor = ThemePalette.PanelBackground(ThemeHelper.IsDarkMode);

            var imageLayout = new DynamicLayout
            {
                Padding = Padding.Empty,
                Spacing = Size.Empty,
                BackgroundColor = bgColor
            };

            imageLayout.AddRow(CreateToolbar());
            imageLayout.Add(CreateImageViewer(), true, true);
            imageLayout.AddRow(CreateBatchStrip());

            _adjustmentPanelHost = new Panel
            {
                Width = 430,
                BackgroundColor = bgColor
            };

            return new TableLayout
            {
                Padding = Padding.Empty,
                Spacing = Size.Empty,
                Rows = { new TableRow(new TableCell(imageLayout, true), new TableCell(_adjustmentPanelHost, false)) }
            };
        }

        /// <summary>
        /// The panel gets callbacks instead of references to the viewer and pipeline, so it always
        /// acts on whatever objects exist when it calls them.
        /// </summary>
        private void CreateAdjustmentPanelDeferred()
        {
            if (_adjustmentPanelHost == null) return;

            _adjustmentPanel = new ResultAdjustmentPanelControl(
                _viewModel,
                _imageProcessor,
                buffersReadyProvider: () => _bitmapPipeline.BuffersReady,
                hasIdPassBitmap: () => _bitmapPipeline.IdPassBitmap != null,
                fitToScreen: () => _imageViewer?.FitToScreen(),
                setZoom100: () => _imageViewer?.SetZoom100(),
                toggleSketchMode: () => SetSketchingMode(!_isSketchingMode),
                pickSketchColor: PickSketchColor,
                clearSketch: () => _imageViewer?.ClearSketch(),
                copyToClipboard: CopyToClipboard,
                saveImage: SaveImage,
                saveAsImage: SaveAsImage,
                toggleEyedropper: ToggleEyedropper);

            _adjustmentPanelHost.Content = _adjustmentPanel;
            // These hooks run here because the panel's controls were not present when the form
            // content was walked.
            InstallAdjustmentUndoShortcut(_adjustmentPanel);
            InstallFocusReleaseHook(_adjustmentPanelHost);
            InstallFocusReleaseHook(_adjustmentPanel);
        }

        private void OnResultDialogKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape cancelling the eyedropper takes priority; otherwise the key is tried as the
            // adjustment undo.
            if (TryHandleEyedropperCancel(e))
                return;
            TryHandleAdjustmentUndoShortcut(e);
        }

        private bool TryHandleEyedropperCancel(KeyEventArgs e)
        {
            if (e.Handled || e.Key != Keys.Escape || !_isPickingMode)
                return false;

            CancelEyedropper();
            e.Handled = true;
            return true;
        }

        private void InstallAdjustmentUndoShortcut(Control root)
        {
            // Adds the handler to every control the walk visits, so Ctrl+Z reaches the undo
            // whichever control has focus.
            root.Walk(control => control.KeyDown += OnAdjustmentUndoShortcutKeyDown);
        }

        /// <summary>
        /// Same logic as the form-level handler; the Handled checks stop one key press from being
        /// acted on twice when it reaches both a control and the form.
        /// </summary>
        private void OnAdjustmentUndoShortcutKeyDown(object? sender, KeyEventArgs e)
        {
            if (TryHandleEyedropperCancel(e))
                return;
            TryHandleAdjustmentUndoShortcut(e);
        }

        private bool TryHandleAdjustmentUndoShortcut(KeyEventArgs e)
        {
            // Matches Ctrl+Z with Alt up; Shift is not checked.
            if (e.Handled || e.Key != Keys.Z || !e.Control || e.Alt)
                return false;

            // Text fields, drop-downs and an open slider editor keep Ctrl+Z for themselves.
            if (CustomSlider.IsActiveEditorEditing || IsTextInputFocused(Content))
                return false;

            CustomSlider.CommitActiveEditor();
            // If the view model has nothing to undo, the key stays unhandled.
            if (!_viewModel.UndoLastAdjustment())
                return false;

            e.Handled = true;
            return true;
        }

        /// <summary>
        /// True when any text-like control or drop-down in the tree has focus.
        /// </summary>
        private static bool IsTextInputFocused(Control? root)
        {
            return root.Any(control =>
                control is TextBox or TextArea or NumericStepper or DropDown &&
                control.HasFocus);
        }

        /// <summary>
        /// A primary click on any other control, or expanding or collapsing an expander, commits an
        /// open slider editor; sliders and text inputs are skipped so they keep handling their own
        /// input.
        /// </summary>
        private static void InstallFocusReleaseHook(Control? root)
        {
            root.Walk(control =>
            {
                if (control is CustomSlider)
                    return;
                if (control is TextBox or TextArea or NumericStepper or DropDown)
                    return;

                control.MouseDown += (s, e) =>
                {
                    if (e.Buttons == MouseButtons.Primary)
                        CustomSlider.CommitActiveEditor();
                };

                if (control is Expander expander)
                {
                    expander.ExpandedChanged += (s, e) => CustomSlider.CommitActiveEditor();
                }
            });
        }

        private Control CreateToolbar()
        {
            // Called while the layout is built, before the viewer and panel exist, so
            // UpdateViewModeButtons only refreshes the toolbar here.
            _viewModeToolbar = new ResultViewModeToolbar(mode => SetCurrentViewMode(mode));
            UpdateViewModeButtons();
            return _viewModeToolbar;
        }

        private Control CreateBatchStrip()
        {
            // Visible only in batch mode; a thumbnail request sets BatchIndex, whose change
            // notification then moves the strip highlight.
            _batchStrip = new BatchResultThumbnailStrip()
            {
                Visible = _viewModel.IsBatchMode
            };
            _batchStrip.IndexChangeRequested += idx => _viewModel.BatchIndex = idx;
            return _batchStrip;
        }

        /// <summary>
        /// Items are reloaded only on entering batch mode; leaving it just hides the strip.
        /// </summary>
        private void ApplyBatchModeVisibility()
        {
            if (_batchStrip == null) return;
            _batchStrip.Visible = _viewModel.IsBatchMode;
            if (_viewModel.IsBatchMode)
                _batchStrip.LoadItems(_viewModel.BatchItems, _viewModel.BatchIndex);
        }

        /// <summary>外部から batch モードを開始する。</summary>
        public void LoadBatch(IReadOnlyList<RenderingMetadata> items, int initialIndex = 0)
            => _viewModel.LoadBatch(items, initialIndex);

        /// <summary>
        /// The toolbar enables each mode through IsViewModeAvailable, and the sketch tools are
        /// shown only in Result mode.
        /// </summary>
        private void UpdateViewModeButtons()
        {
            _viewModeToolbar?.Update(_currentViewMode, IsViewModeAvailable);

            bool isResult = _currentViewMode == ViewMode.Result;
            _adjustmentPanel?.SetSketchToolsVisible(isResult);

            UpdateDisplayBitmap();
            _imageViewer?.InvalidateImage();
        }

        /// <summary>
        /// Result is always available; each pass mode becomes available once its bitmap has loaded.
        /// </summary>
        private bool IsViewModeAvailable(ViewMode mode) => mode switch
        {
            ViewMode.Result => true,
            ViewMode.Source => _bitmapPipeline.SourceBitmap != null,
            ViewMode.Edges => _bitmapPipeline.MapBitmap != null,
            ViewMode.Depth => _bitmapPipeline.DepthBitmap != null,
            ViewMode.Style => _bitmapPipeline.StyleBitmap != null,
            ViewMode.IdPass => _bitmapPipeline.IdPassBitmap != null,
            _ => false
        };

        /// <summary>
        /// Every value the viewer needs is a provider lambda, so it reads the current mode, flags
        /// and bitmaps at the time it draws.
        /// </summary>
        private Control CreateImageViewer()
        {
            _imageViewer = new ResultImageViewerControl(
                currentDisplayBitmapProvider: () => _bitmapPipeline.CurrentDisplayBitmap,
                styleBitmapProvider: () => _bitmapPipeline.StyleBitmap,
                idPassBitmapProvider: () => _bitmapPipeline.IdPassBitmap,
                currentPathProvider: GetCurrentViewPath,
                imageSizeProvider: () => _bitmapPipeline.GetDisplaySize(_currentViewMode),
                currentViewModeProvider: () => _currentViewMode,
                isPickingModeProvider: () => _isPickingMode,
                isSketchingModeProvider: () => _isSketchingMode,
                onPixelPicked: OnPixelPicked,
                onMaskBuilt: OnInpaintMaskBuilt)
            {
                SketchColor = _sketchColor
            };

            return _imageViewer;
        }

        /// <summary>
        /// Picking always ends and the earlier mode returns; an empty hex only ends picking and
        /// adds no region.
        /// </summary>
        private void OnPixelPicked(string hex)
        {
            SetPickingMode(false);
            SetCurrentViewMode(_viewModeBeforeEyedropper);
            if (!string.IsNullOrEmpty(hex))
                _viewModel.AddOrSelectInpaintRegion(hex);
        }

        /// <summary>
        /// The mask flag is set even when no colour came with it.
        /// </summary>
        private void OnInpaintMaskBuilt(string hex)
        {
            _viewModel.HasInpaintMask = true;
            if (!string.IsNullOrEmpty(hex))
            {
                _viewModel.AddOrSelectInpaintRegion(hex);
            }
        }

        /// <summary>
        /// Rebuilds the overlay from every region's ColorHex after any collection change, so
        /// additions and removals are treated the same.
        /// </summary>
        private void OnInpaintRegionsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            Application.Instance.Invoke(() =>
            {
                if (IsDisposed) return;
                var hexes = new List<string>(_viewModel.InpaintRegions.Count);
                foreach (var r in _viewModel.InpaintRegions)
                    hexes.Add(r.ColorHex);
                _imageViewer?.RefreshInpaintOverlay(hexes);
            });
        }

        private void PickSketchColor()
        {
            // Starts from the viewer's colour, or the stored colour if there is no viewer yet;
            // cancelling changes neither.
            var colorDialog = new ColorDialog
            {
                Color = _imageViewer?.SketchColor ?? _sketchColor
            };

            if (colorDialog.ShowDialog(this) != DialogResult.Ok)
                return;

            _sketchColor = colorDialog.Color;
            if (_imageViewer != null)
                _imageViewer.SketchColor = colorDialog.Color;
        }

        /// <summary>
        /// Buffers are prepared first; until they are ready the method returns, so adjustments made
        /// before loading finishes produce no output.
        /// </summary>
        private void ProcessImage()
        {
            _bitmapPipeline.EnsureBuffersReady(
                viewModeProvider: () => _currentViewMode,
                setCurveBuffersReady: ready => _adjustmentPanel?.SetCurveBuffersReady(ready),
                invalidate: () => _imageViewer?.InvalidateImage());
            if (!_bitmapPipeline.BuffersReady) return;

            _bitmapPipeline.Process(
                processingParamsProvider: () => _viewModel.ProcessingParams.Clone(),
                viewModeProvider: () => _currentViewMode,
                invalidate: () => _imageViewer?.InvalidateImage(),
                updateCurveHistogram: (histogramData, curveLut, ready) =>
                    _adjustmentPanel?.UpdateCurveHistogram(histogramData, curveLut, ready));
        }

        private static void RunOnUiThread(Action action)
        {
            // Posts the action asynchronously instead of running it in place.
            Application.Instance.AsyncInvoke(action);
        }

        /// <summary>
        /// Loads every pass listed in the view model's paths; the callback refreshes the toolbar
        /// and redraws each time the pipeline invokes it, so modes become enabled as their bitmaps
        /// arrive.
        /// </summary>
        private async Task InitializeBitmapsAsync()
        {
            _adjustmentPanel?.SetStatusText("> " + Localization.Get("Loading") + "... <");
            _adjustmentPanel?.SetProcessing(true);

            try
            {
                var paths = new ResultBitmapPaths(
                    _viewModel.ResultPath,
                    _viewModel.SourcePath,
                    _viewModel.MapPath,
                    _viewModel.StylePath,
                    _viewModel.DepthPath,
                    _viewModel.IdPassPath);

                await _bitmapPipeline.LoadAsync(
                    paths,
                    viewModeProvider: () => _currentViewMode,
                    onBitmapLoaded: () =>
                    {
                        UpdateViewModeButtons();
                        _imageViewer?.InvalidateImage();
                    });
            }
            catch (Exception ex)
            {
                // Load failures are logged to the Rhino command line and shown to the user, not
                // rethrown.
                global::Rhino.RhinoApp.WriteLine($"[ResultDialog] InitializeBitmaps error: {ex}");
                MessageBox.Show("Image loading error: " + ex.Message);
            }
            finally
            {
                // Keep a result the view model reported meanwhile (e.g. "Upscale complete").
                _adjustmentPanel?.SetProcessing(_viewModel.IsProcessing);
                // The plain Ready text is shown wrapped in "> ... <" markers; any other status,
                // such as an upscale result, is shown as it is.
                _adjustmentPanel?.SetStatusText(_viewModel.StatusText == Localization.Get("Ready")
                    ? "> " + Localization.Get("Ready") + " <"
                    : _viewModel.StatusText);
            }
        }

        private void UpdateDisplayBitmap()
        {
            // Skipped until the viewer exists.
            if (_imageViewer == null) return;
            _bitmapPipeline.UpdateDisplayBitmap(_currentViewMode);
        }

        /// <summary>
        /// Maps the mode to its file path; Result and any unlisted mode use ResultPath.
        /// </summary>
        private string? GetCurrentViewPath() => _currentViewMode switch
        {
            ViewMode.Source => _viewModel.SourcePath,
            ViewMode.Edges => _viewModel.MapPath,
            ViewMode.Depth => _viewModel.DepthPath,
            ViewMode.Style => _viewModel.StylePath,
            ViewMode.IdPass => _viewModel.IdPassPath,
            _ => _viewModel.ResultPath
        };

        /// <summary>
        /// Returns null before the viewer exists; it sends the unadjusted original result with the
        /// mask for the given region colours.
        /// </summary>
        public (string imageBase64, string maskBase64)? Capture(IReadOnlyList<string> regionColorHexes)
            => _imageViewer?.ProvideInpaintBase64(_bitmapPipeline.OriginalResultBitmap, regionColorHexes);

        /// <summary>
        /// Example: "render.png" gives "render_edited"; a null path gives "_edited".
        /// </summary>
        private static string GetEditedFileName(string? sourcePath)
            => $"{Path.GetFileNameWithoutExtension(sourcePath)}{EditedFileNameSuffix}";

        /// <summary>
        /// Writes beside the result file as name_edited.png, replacing any file already there;
        /// nothing happens without a processed bitmap or a result path.
        /// </summary>
        private void SaveImage()
        {
            if (_bitmapPipeline.ProcessedBitmap == null || _viewModel.ResultPath == null) return;

            var dir = Path.GetDirectoryName(_viewModel.ResultPath) ?? string.Empty;
            var filename = GetEditedFileName(_viewModel.ResultPath) + ".png";
            var savePath = Path.Combine(dir, filename);

            if (TrySaveBitmap(savePath))
            {
                MessageBox.Show(string.Format(Localization.Get("SaveSuccess"), filename));
            }
        }

        private void SaveAsImage()
        {
            if (_bitmapPipeline.ProcessedBitmap == null) return;
            var dir = Path.GetDirectoryName(_viewModel.ResultPath) ?? string.Empty;
            // With no result path the directory is empty and the suggested name is
            // "result_edited.png".
            var dialog = new SaveFileDialog { FileName = Path.Combine(dir, GetEditedFileName(_viewModel.ResultPath ?? "result") + ".png") };
            dialog.Filters.Add(new FileFilter("PNG", ".png"));
            if (dialog.ShowDialog(this) == DialogResult.Ok)
                TrySaveBitmap(dialog.FileName);
        }

        /// <summary>
        /// Encodes the processed bitmap to PNG in memory, runs it through AddAiGeneratedTags, and
        /// writes those bytes. A false return lets SaveImage skip its success message.
        /// </summary>
        private bool TrySaveBitmap(string path)
        {
            var bitmap = _bitmapPipeline.ProcessedBitmap;
            if (bitmap == null)
                return false;
            try
            {
                using var ms = new System.IO.MemoryStream();
                bitmap.Save(ms, ImageFormat.Png);
                File.WriteAllBytes(path, obviVel.Core.Services.PngProvenanceTagger.AddAiGeneratedTags(ms.ToArray()));
                return true;
            }
            catch (Exception ex)
            {
                global::Rhino.RhinoApp.WriteLine($"[ResultDialog] Save failed ({path}): {ex}");
                // Strips trailing spaces and ASCII or full-width colons from the localized failure
                // text.
                MessageBox.Show(Localization.Get("SaveFailure").TrimEnd(' ', ':', '：'));
                return false;
            }
        }

        /// <summary>
        /// Copies whatever pass is on screen, which is not always the processed result.
        /// </summary>
        private void CopyToClipboard()
        {
            if (_bitmapPipeline.CurrentDisplayBitmap == null) return;
            Clipboard.Instance.Image = _bitmapPipeline.CurrentDisplayBitmap;
            _viewModel.StatusText = Localization.Get("CopiedToClipboard");
            // After about 2000 ms the status goes back to Ready, unless something else has
            // replaced the copied message in the meantime.
            Task.Delay(2000).ContinueWith(_ => Application.Instance.AsyncInvoke(() =>
            {
                if (!IsDisposed && _viewModel.StatusText == Localization.Get("CopiedToClipboard"))
                    _viewModel.StatusText = Localization.Get("Ready");
            }));
        }

        private void SaveWindowSettings()
        {
            // Size and location are stored only in the normal state, so a maximized or minimized
            // window does not overwrite them; the sketch colour is always stored.
            if (WindowState == WindowState.Normal)
            {
                _settings.SetInteger("ResultDialogWidth", ClientSize.Width);
                _settings.SetInteger("ResultDialogHeight", ClientSize.Height);
                _settings.SetInteger("ResultDialogX", Location.X);
                _settings.SetInteger("ResultDialogY", Location.Y);
            }
            // Sketch color
            _settings.SetString("SketchColorHex", _sketchColor.ToHex(true));
            _settings.Save();
        }

        /// <summary>
        /// Commits any open slider edit and unsubscribes before disposing the view model, so no
        /// late event reaches a disposed form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CustomSlider.CommitActiveEditor();
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.AdjustmentChanged -= OnAdjustmentChanged;
                _viewModel.InpaintRegions.CollectionChanged -= OnInpaintRegionsChanged;
                _viewModel.Dispose();
                _resizeDebouncer.Dispose();
                _bitmapPipeline.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
