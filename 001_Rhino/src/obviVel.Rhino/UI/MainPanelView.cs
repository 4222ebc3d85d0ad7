/*
 * Builds the plugin's main Eto panel. It creates the view models from the shared service provider
 * and lays out an account bar, action buttons, a status line and the expander sections. A
 * ViewBinder and the commands' CanExecuteChanged events keep the controls in sync with
 * MainPanelViewModel. Callbacks from Rhino document and view events, view-model events and theme
 * changes are marshalled onto the UI thread with Application.Instance.Invoke, and each returns
 * early once the panel is disposed. Queue generation runs asynchronously behind a generating
 * popup, then refreshes history and balance and reports per-item failures.
 */
using obviVel.Core.DI;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.ViewModels;
using obviVel.Rhino.UI.Bindings;
using obviVel.Rhino.UI.Controls;
using obviVel.Rhino.UI.Sections;
using Eto.Drawing;
using Eto.Forms;
using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rhino.Display;
using System.Runtime.InteropServices;
namespace obviVel.Rhino.UI;

[Guid("1A2B3C4D-5E6F-7A8B-9C0D-1E2F3A4B5C6D")]
public class MainPanelView : Panel
{
    /// <summary>
    /// Taken from the shared container; view models, dialogs and the localizer are all resolved
    /// through it.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly MainPanelViewModel _viewModel;
    /// <summary>
    /// Owns the property bindings set up in the constructor and is disposed in Dispose before the
    /// view model.
    /// </summary>
    private readonly ViewBinder _binder;

    // Document actions
    private readonly RoundedButton _queueListBtn;
    private readonly RoundedButton _addToQueueBtn;
    private readonly RoundedButton _renderBtn;

    // Status
    private readonly Label _statusLabel;
    private readonly CustomProgressBar _progressBar;
    private readonly Panel _separator;

    // Sections
    private readonly AccountBarControl _accountBar;
    private readonly ModelExpanderControl _modelExpander;
    private readonly InputExpanderControl _inputExpander;
    private readonly StyleExpanderControl _styleExpander;
    private readonly OutputExpanderControl _outputExpander;
    private readonly HistoryExpanderControl _historyExpander;
    /// <summary>
    /// _themeTimer polls this watcher twice a second, and its Changed event drives
    /// ApplyTheme(bool).
    /// </summary>
    private readonly ThemeModeWatcher _themeWatcher;
    private readonly UITimer _themeTimer;

    // Generating popup
    private GeneratingPopupView? _generatingPopup;

    public MainPanelView()
    {
        // Loaded first because every label and tooltip below is read through Localization.Get.
        Localization.LoadTranslations();

        _services = ServiceContainer.Instance.Provider;
        // The three section view models are built first and passed to MainPanelViewModel
        // explicitly; ActivatorUtilities fills its remaining constructor parameters from the
        // provider.
        var outputVm = ActivatorUtilities.CreateInstance<OutputSectionViewModel>(_services);
        var viewportVm = ActivatorUtilities.CreateInstance<ViewportSectionViewModel>(_services);
        var stylePresetSelections = ActivatorUtilities.CreateInstance<StylePresetSelectionsViewModel>(_services);
        _viewModel = ActivatorUtilities.CreateInstance<MainPanelViewModel>(_services, outputVm, viewportVm, stylePresetSelections);

        Padding = 2;
        BackgroundColor = ThemePalette.PanelBackground(ThemeHelper.IsDarkMode);

        var titleFont = ThemeHelper.GetSafeFont(10, FontStyle.Bold, "Aptos", "Apple SD Gothic Neo", "Malgun Gothic");
        var compactFont = ThemeHelper.GetSafeFont(9, FontStyle.None, "Aptos", "Apple SD Gothic Neo", "Malgun Gothic");

        // Uses the same "> text <" framing as the StatusText binding below, so the first frame
        // matches later updates.
        _statusLabel = new Label
        {
            Text = $"> {Localization.Get("Ready")} <",
            TextColor = ThemePalette.SecondaryText(ThemeHelper.IsDarkMode),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Font = new Font(FontFamilies.Sans, 9, FontStyle.None)
        };
        _progressBar = new CustomProgressBar { Visible = true, Height = 4 };
        _queueListBtn = RoundedButton.CreateIconButton("queue-list", Localization.Get("QueueListTooltip"), 32, 25, 6);
        _addToQueueBtn = new RoundedButton
        {
            Icon = "queue-list",
            Text = Localization.Get("AddToQueue"),
            Height = 25,
            Radius = 6,
            Bold = false,
            IconSize = 16,
            IconTextGap = 6
        };
        // The accent colour is fixed rather than theme-dependent, and the text set here is
        // replaced by UpdateRenderButtonLabel before the panel is shown.
        _renderBtn = new RoundedButton
        {
            Icon = "plus",
            Text = Localization.Get("GenerateImage"),
            BackgroundColor = Color.FromRgb(0x0078D4),
            TextColor = Colors.White,
            Height = 25,
            Radius = 6,
            IconSize = 12,
            IconTextGap = 6
        };

        _accountBar = new AccountBarControl(_services, _viewModel);
        _modelExpander = new ModelExpanderControl(_viewModel, titleFont);
        _inputExpander = new InputExpanderControl(_viewModel, titleFont);
        _styleExpander = new StyleExpanderControl(_services, _viewModel, titleFont, compactFont);
        _outputExpander = new OutputExpanderControl(_viewModel, titleFont);
        _historyExpander = new HistoryExpanderControl(_services, _viewModel, titleFont);

        _separator = new Panel { Height = 1, BackgroundColor = ThemePalette.Separator(ThemeHelper.IsDarkMode) };
        // The watcher reads the current mode through this delegate each time it is checked.
        _themeWatcher = new ThemeModeWatcher(() => ThemeHelper.IsDarkMode);
        _themeWatcher.Changed += OnThemeChanged;
        _themeTimer = new UITimer { Interval = 0.5 };
        _themeTimer.Elapsed += OnThemeTimerElapsed;
        _themeTimer.Start();

        var layout = new DynamicLayout
        {
            Spacing = new Size(2, 2)
        };
        layout.AddRow(_accountBar);
        layout.AddRow(BuildActionBar());
        layout.AddRow(_separator);
        layout.AddRow(BuildStatusSection());
        layout.AddRow(null);
        layout.AddRow(_modelExpander);
        layout.AddRow(_inputExpander);
        layout.AddRow(_styleExpander);
        layout.AddRow(_outputExpander);
        layout.AddRow(_historyExpander);

        // Wrapping in a Scrollable lets the expanded sections scroll when the docked panel is
        // shorter than the layout.
        Content = new Scrollable { Content = layout, Border = BorderType.None };

        // One button serves both actions: OnRenderButtonClicked cancels while a render runs and
        // starts one otherwise.
        _renderBtn.Click += (_, _) => OnRenderButtonClicked();
        _addToQueueBtn.Click += (_, _) => _viewModel.AddToQueueCommand.Execute(null);
        _queueListBtn.Click += (_, _) => OnQueueListClicked();
        _viewModel.RenderCompleted += OnRenderCompleted;
        _viewModel.QueueItemAdded += OnQueueItemAdded;
        // Command availability can change without a property change, so both commands re-run
        // ApplyBusyState through OnActionCommandCanExecuteChanged.
        _viewModel.RenderCommand.CanExecuteChanged += OnActionCommandCanExecuteChanged;
        _viewModel.AddToQueueCommand.CanExecuteChanged += OnActionCommandCanExecuteChanged;

        // These static Rhino events keep a reference to this panel until Dispose removes the
        // handlers.
        RhinoDoc.EndOpenDocument += OnEndOpenDocument;
        RhinoDoc.NewDocument += OnRhinoDocumentChanged;
        RhinoDoc.ActiveDocumentChanged += OnRhinoDocumentChanged;
        RhinoView.Create += OnRhinoViewChanged;
        RhinoView.Destroy += OnRhinoViewChanged;
        RhinoView.Rename += OnRhinoViewChanged;

        _binder = new ViewBinder(_viewModel);
        _binder.Bind(() => _viewModel.StatusText, v => _statusLabel.Text = $"> {v} <");
        // Progress is scaled to a 0–100 value for the bar, e.g. 0.35 becomes 35; the cast
        // truncates, so 0.999 shows as 99.
        _binder.Bind(() => _viewModel.Progress, v => _progressBar.Value = (int)(v * 100));
        // The strings must match the view model's property names; a change to any of them re-runs
        // ApplyBusyState.
        _binder.BindAny(["IsRendering", "IsAddingToQueue", "IsQueueGenerating", "PluginUpdateMessage"], ApplyBusyState);
        _binder.Bind(() => _viewModel.EstimatedCreditsLabel, (_) => UpdateRenderButtonLabel());
        // Applied once here so the buttons, label and colours match the current state before any
        // binding fires.
        UpdateRenderButtonLabel();
        ApplyBusyState();
        ApplyTheme();

        // Initial data loads; the two async calls are started without awaiting, so the constructor
        // returns before they finish.
        _viewModel.Viewport.RefreshViewportsCommand.Execute(null);
        _viewModel.RefreshHistoryCommand.Execute(null);
        _viewModel.RefreshBalanceCommand.Execute(null);
        _ = _viewModel.RefreshPluginVersionAsync();
        _viewModel.RefreshModelCatalogCommand.Execute(null);
        _ = _viewModel.LoadStylePresetsAsync();
    }

    /// <summary>
    /// The queue-list icon button keeps its own width while the add and render buttons share the
    /// remaining width.
    /// </summary>
    private Control BuildActionBar()
    {
        var layout = new DynamicLayout { Spacing = new Size(5, 0) };
        layout.BeginHorizontal();
        layout.Add(_queueListBtn, false);
        layout.Add(_addToQueueBtn, true);
        layout.Add(_renderBtn, true);
        layout.EndHorizontal();
        return layout;
    }

    private Control BuildStatusSection()
    {
        return new StackLayout
        {
            Orientation = Orientation.Vertical,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Spacing = 2,
            Items =
            {
                _statusLabel,
                new StackLayoutItem(_progressBar, HorizontalAlignment.Stretch)
            }
        };
    }

    /// <summary>
    /// For example, with IsRendering true the queue buttons are disabled, the render button is
    /// enabled only if cancelling is possible, and its label becomes Cancel.
    /// </summary>
    private void ApplyBusyState()
    {
        bool busy = _viewModel.IsRendering || _viewModel.IsAddingToQueue || _viewModel.IsQueueGenerating;
        _queueListBtn.Enabled = !busy;
        // While a render runs, the render button cancels it.
        _renderBtn.Enabled = _viewModel.IsRendering
            ? _viewModel.CancelRenderCommand.CanExecute(null)
            : !busy && _viewModel.RenderCommand.CanExecute(null);
        UpdateRenderButtonLabel();
        _addToQueueBtn.Enabled = !busy && _viewModel.AddToQueueCommand.CanExecute(null);
        // Adding to the queue alone leaves the bar in determinate mode, showing the bound Progress
        // value.
        _progressBar.Indeterminate = _viewModel.IsRendering || _viewModel.IsQueueGenerating;
    }

    /// <summary>
    /// Marshalled through Invoke so the button state is changed on the UI thread, whatever thread
    /// raised the event.
    /// </summary>
    private void OnActionCommandCanExecuteChanged(object? sender, EventArgs e)
    {
        Application.Instance.Invoke(() =>
        {
            if (IsDisposed) return;
            ApplyBusyState();
        });
    }

    /// <summary>
    /// UITimer raises Elapsed on the UI thread, so no Invoke is needed here.
    /// </summary>
    private void OnThemeTimerElapsed(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        _themeWatcher.CheckChanged();
    }

    private void OnThemeChanged(bool dark)
    {
        Application.Instance.Invoke(() =>
        {
            if (IsDisposed) return;
            ApplyTheme(dark);
        });
    }

    private void ApplyTheme()
    {
        ApplyTheme(ThemeHelper.IsDarkMode);
    }

    /// <summary>
    /// Controls with their own ApplyTheme receive the mode; the rest are only invalidated so they
    /// repaint, and the whole content tree is invalidated last.
    /// </summary>
    private void ApplyTheme(bool dark)
    {
        BackgroundColor = ThemePalette.PanelBackground(dark);
        _separator.BackgroundColor = ThemePalette.Separator(dark);
        _statusLabel.TextColor = ThemePalette.SecondaryText(dark);
        _accountBar.ApplyTheme(dark);
        _styleExpander.ApplyTheme(dark);
        _outputExpander.ApplyTheme(dark);
        _historyExpander.ApplyTheme(dark);
        _queueListBtn.Invalidate();
        _addToQueueBtn.Invalidate();
        _renderBtn.Invalidate();
        _modelExpander.Invalidate();
        _inputExpander.Invalidate();
        _progressBar.Invalidate();
        ThemeHelper.InvalidateVisualTree(Content);
    }

    /// <summary>
    /// The credits label is appended without a separator, so any spacing must come from
    /// EstimatedCreditsLabel itself.
    /// </summary>
    private void UpdateRenderButtonLabel()
    {
        var baseLabel = Localization.Get("GenerateImage");
        _renderBtn.Text = _viewModel.IsRendering ? Localization.Get("Cancel") : baseLabel + _viewModel.EstimatedCreditsLabel;
    }

    private void OnRenderButtonClicked()
    {
        if (_viewModel.IsRendering)
            _viewModel.CancelRenderCommand.Execute(null);
        else
            _viewModel.RenderCommand.Execute(null);
    }

    /// <summary>
    /// The result dialog is opened on the UI thread; nothing is shown if the panel was disposed
    /// before the callback ran.
    /// </summary>
    private void OnRenderCompleted(RenderingMetadata metadata)
    {
        Application.Instance.Invoke(() =>
        {
            if (IsDisposed) return;
            _historyExpander.OpenResultDialog(metadata);
        });
    }

    /// <summary>
    /// Each added item starts its own one-shot two-second timer that stops and disposes itself; the
    /// status returns to Ready only if it still says AddedToQueue, so a newer status is not
    /// overwritten.
    /// </summary>
    private void OnQueueItemAdded()
    {
        Application.Instance.Invoke(() =>
        {
            if (IsDisposed) return;
            var timer = new UITimer { Interval = 2.0 };
            timer.Elapsed += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                if (IsDisposed) return;
                if (_viewModel.StatusKind == MainPanelStatusKind.AddedToQueue)
                    _viewModel.SetReady();
            };
            timer.Start();
        });
    }

    /// <summary>
    /// The dialog is disposed before generation starts; a cancelled dialog yields an empty list,
    /// and nothing runs.
    /// </summary>
    private void OnQueueListClicked()
    {
        try
        {
            IReadOnlyList<Guid> requestedBatchIds;
            using (var dialog = new QueueListDialogView(
                       ActivatorUtilities.CreateInstance<QueueListViewModel>(_services)))
            {
                requestedBatchIds = dialog.ShowModal(this) ? dialog.RequestedBatchIds : [];
            }

            // Started without awaiting; RunQueueGenerationAsync reports its own errors.
            if (requestedBatchIds.Count > 0)
                _ = RunQueueGenerationAsync(requestedBatchIds);
        }
        catch (Exception ex)
        {
            ReportError(ex);
        }
    }

    /// <summary>
    /// The popup is shown before the await and closed in finally on both success and failure; on an
    /// exception the error is reported and the history refresh and result dialogs are skipped.
    /// </summary>
    private async Task RunQueueGenerationAsync(IReadOnlyList<Guid> ids)
    {
        IReadOnlyList<QueueGenerationFailure> failures;
        try
        {
            ShowGeneratingPopup();
            failures = await _viewModel.GenerateQueueBatchAsync(ids);
        }
        catch (Exception ex)
        {
            if (!IsDisposed) ReportError(ex);
            return;
        }
        finally
        {
            CloseGeneratingPopup();
        }

        // The panel may have been disposed while the batch was generating.
        if (IsDisposed)
            return;

        _viewModel.RefreshHistoryCommand.Execute(null);
        _viewModel.RefreshBalanceCommand.Execute(null);

        // Only history entries matching the requested batch ids are passed to the batch result
        // dialog, which opens before any failures are reported.
        var results = QueueGeneratedHistoryMatcher.MatchByGeneratedIds(_viewModel.History, ids);
        _historyExpander.OpenBatchResultDialog(results);
        ReportQueueFailures(failures);
    }

    /// <summary>
    /// The exception is turned into a localized, user-facing message and shown in the status line
    /// rather than in a dialog.
    /// </summary>
    private void ReportError(Exception ex)
    {
        var localizer = _services.GetRequiredService<ILocalizer>();
        var message = UserFacingError.Format(localizer, ex);
        _viewModel.StatusText = Localization.Format("StatusError", message);
    }

    /// <summary>
    /// Failures are split by whether they carry a RecoverableItemId; e.g. three failures with one
    /// recoverable give a recovery dialog for one and a status message counting two.
    /// </summary>
    private void ReportQueueFailures(IReadOnlyList<QueueGenerationFailure> failures)
    {
        if (failures.Count == 0)
            return;

        var recoverable = failures.Where(f => f.RecoverableItemId.HasValue).ToList();
        if (recoverable.Count > 0)
        {
            // Modal, so the status message for unrecoverable failures is set only after this
            // dialog closes.
            ShowRecoveryDialog(recoverable);
        }

        var unrecoverable = failures.Where(f => !f.RecoverableItemId.HasValue).ToList();
        if (unrecoverable.Count > 0)
        {
            ReportUnrecoverableFailures(unrecoverable);
        }
    }

    private void ShowRecoveryDialog(IReadOnlyList<QueueGenerationFailure> recoverable)
    {
        var localQueueService = _services.GetRequiredService<ILocalQueueService>();
        var localizer = _services.GetRequiredService<ILocalizer>();
        var recoveryVm = new QueueRecoveryViewModel(localQueueService, localizer, recoverable);

        using var dialog = new QueueRecoveryDialogView(recoveryVm);
        dialog.ShowModal(this);
    }

    /// <summary>
    /// Expects a non-empty list, which ReportQueueFailures ensures; only the first failure's name
    /// and reason are shown, with the total count when there are several.
    /// </summary>
    private void ReportUnrecoverableFailures(IReadOnlyList<QueueGenerationFailure> failures)
    {
        var first = failures[0];
        _viewModel.StatusText = failures.Count == 1
            ? Localization.Format("QueueItemFailed", first.Name, first.Reason)
            : Localization.Format("QueueItemsFailed", failures.Count, first.Name, first.Reason);
    }

    /// <summary>
    /// The owner is set before Show, and centring runs after Show; without a parent window the
    /// popup keeps its default position.
    /// </summary>
    private void ShowGeneratingPopup()
    {
        if (_generatingPopup != null) return;

        var viewModel = ActivatorUtilities.CreateInstance<GeneratingPopupViewModel>(_services);
        var popup = new GeneratingPopupView(viewModel);
        var owner = ParentWindow;
        if (owner != null)
            popup.Owner = owner;
        popup.Show();
        if (owner != null)
            CenterOnOwner(popup, owner);
        _generatingPopup = popup;
    }

    /// <summary>
    /// For example, owner X = 100 and width 800 with a popup width of 300 gives X = 100 + 250 =
    /// 350; zero or negative sizes leave the location unchanged.
    /// </summary>
    private static void CenterOnOwner(Window popup, Window owner)
    {
        var ownerBounds = owner.Bounds;
        var popupSize = popup.Size;
        if (ownerBounds.Width <= 0 || ownerBounds.Height <= 0 || popupSize.Width <= 0 || popupSize.Height <= 0)
            return;

        popup.Location = new Point(
            ownerBounds.X + (ownerBounds.Width - popupSize.Width) / 2,
            ownerBounds.Y + (ownerBounds.Height - popupSize.Height) / 2);
    }

    /// <summary>
    /// Close is skipped if the popup is already disposed, but the field is always disposed and
    /// cleared so the next run creates a fresh popup.
    /// </summary>
    private void CloseGeneratingPopup()
    {
        if (_generatingPopup == null) return;
        if (!_generatingPopup.IsDisposed)
            _generatingPopup.Close();
        _generatingPopup.Dispose();
        _generatingPopup = null;
    }

    private void OnEndOpenDocument(object? sender, DocumentOpenEventArgs e)
    {
        RefreshDocumentStateFromRhino();
    }

    private void OnRhinoDocumentChanged(object? sender, DocumentEventArgs e)
    {
        RefreshDocumentStateFromRhino();
    }

    /// <summary>
    /// For example, "House.3dm" becomes "House" and a missing document or name becomes "Untitled";
    /// the extension check is case-sensitive, so "House.3DM" is kept whole.
    /// </summary>
    private void RefreshDocumentStateFromRhino()
    {
        Application.Instance.Invoke(() =>
        {
            if (IsDisposed) return;
            _viewModel.SyncSafeFrameAspect();
            var doc = RhinoDoc.ActiveDoc;
            var fileName = doc?.Name ?? "Untitled";
            if (fileName.EndsWith(".3dm")) fileName = fileName[..^4];
            _viewModel.Output.FileName = fileName;
            _viewModel.Viewport.RefreshViewportsCommand.Execute(null);
        });
    }

    private void OnRhinoViewChanged(object? sender, ViewEventArgs e)
    {
        Application.Instance.Invoke(() =>
        {
            if (IsDisposed) return;
            _viewModel.Viewport.RefreshViewportsCommand.Execute(null);
        });
    }

    /// <summary>
    /// The popup and binder go first so no updates reach disposed controls; the view model is
    /// disposed last, after all its handlers are removed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CloseGeneratingPopup();
            _binder.Dispose();
            _viewModel.RenderCompleted -= OnRenderCompleted;
            _viewModel.QueueItemAdded -= OnQueueItemAdded;
            _viewModel.RenderCommand.CanExecuteChanged -= OnActionCommandCanExecuteChanged;
            _viewModel.AddToQueueCommand.CanExecuteChanged -= OnActionCommandCanExecuteChanged;
            _themeTimer.Stop();
            _themeTimer.Elapsed -= OnThemeTimerElapsed;
            _themeWatcher.Changed -= OnThemeChanged;
            RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
            RhinoDoc.NewDocument -= OnRhinoDocumentChanged;
            RhinoDoc.ActiveDocumentChanged -= OnRhinoDocumentChanged;
            RhinoView.Create -= OnRhinoViewChanged;
            RhinoView.Destroy -= OnRhinoViewChanged;
            RhinoView.Rename -= OnRhinoViewChanged;
            _viewModel.Dispose();
        }
        base.Dispose(disposing);
    }
}
