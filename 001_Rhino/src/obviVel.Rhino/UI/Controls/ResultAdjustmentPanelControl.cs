/*
 * Builds the right-hand panel of the result dialog and keeps it in two-way sync with a
 * ResultDialogViewModel. The constructor assembles an icon bar, then a
 * regenerate/upscale/model/prompt section, then expanders of sliders for basic tone, curve, color,
 * effects and inpaint regions. User edits flow into view-model properties and commands. The owning
 * dialog pushes state back through the public Set*, Refresh*, Update* and Sync* methods. Three
 * _isSyncing* flags mark those pushes so the control's own change handlers don't write the same
 * values straight back. Canvas actions such as zoom, sketching, the eyedropper, copying and saving
 * are run through delegates passed to the constructor.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.ViewModels;

namespace obviVel.Rhino.UI.Controls
{
    /// <summary>
    /// Right-hand adjustment panel: regenerate/upscale/inpaint sections, basic-tone/curve/color/
    /// effects expanders.
    /// </summary>
    public sealed class ResultAdjustmentPanelControl : DynamicLayout
    {
        private readonly ResultDialogViewModel _viewModel;
        private readonly IImageProcessor _imageProcessor;
        /// <summary>
        /// Queried when the curve histogram is created, to seed its BuffersReady flag; later
        /// changes arrive through SetCurveBuffersReady.
        /// </summary>
        private readonly Func<bool> _buffersReadyProvider;
        /// <summary>
        /// Checked before arming the inpaint eyedropper, since picking regions needs an ID-pass
        /// image.
        /// </summary>
        private readonly Func<bool> _hasIdPassBitmap;
        private readonly Action _fitToScreen;
        private readonly Action _setZoom100;
        private readonly Action _toggleSketchMode;
        private readonly Action _pickSketchColor;
        private readonly Action _clearSketch;
        private readonly Action _copyToClipboard;
        private readonly Action _saveImage;
        private readonly Action _saveAsImage;
        private readonly Action _toggleEyedropper;

        /// <summary>
        /// The five curve sliders, in the same order as the histogram point indices 0..4 handled in
        /// OnCurveHistogramPointChanged; SetCurveEnabled enables or disables them together.
        /// </summary>
        private readonly List<CustomSlider> _curveSliders = new();
        /// <summary>
        /// Every slider made by CreateSlider, mapped to a getter for its view-model property, so
        /// SyncSlidersFromViewModel can reload all of them in one pass.
        /// </summary>
        private readonly Dictionary<CustomSlider, Func<float>> _sliderBindings = new();
        private Label _statusLabel;
        private CustomProgressBar _progressBar;
        private TextArea _promptArea;
        private CustomToggle _translationToggle;
        private DropDown _modelDropDown;
        private DropDown _qualityDropDown;
        private RoundedButton _btnRegenerate;
        private RoundedButton _btnSketch;
        private RoundedButton _btnSketchColor;
        private RoundedButton _btnSketchClear;
        private RoundedButton _btnEyedropper;
        private RoundedButton _btnUpscale;
        private RoundedButton _btnInpaint;
        private Expander _inpaintExpander;
        private DynamicLayout _inpaintRegionListLayout;
        /// <summary>
        /// Maps each inpaint region to the row showing it, so a rebuild can detach each row's
        /// PropertyChanged handler from its region.
        /// </summary>
        private readonly Dictionary<InpaintRegionItem, InpaintRegionRow> _inpaintRegionRows = new();
        private CustomToggle _curveToggle;
        private CurveHistogramControl _curveHistogram;
        private RadioButton _rbUpscaleX2;
        private RadioButton _rbUpscaleX4;
        /// <summary>
        /// True while SyncSlidersFromViewModel writes slider values, so ValueChanged handlers don't
        /// push those same values back into the view model.
        /// </summary>
        private bool _isSyncingSliders;
        /// <summary>
        /// True while the model or quality dropdown is being filled or reselected from code, so
        /// SelectedIndexChanged doesn't overwrite the view model's selection.
        /// </summary>
        private bool _isSyncingOptions;
        /// <summary>
        /// True while ApplyUpscaleConstraintsToRadioButtons sets the radio buttons, so their
        /// CheckedChanged handlers don't write back to SelectedUpscaleLevel.
        /// </summary>
        private bool _isSyncingUpscaleLevel;

        public ResultAdjustmentPanelControl(
            ResultDialogViewModel viewModel,
            IImageProcessor imageProcessor,
            Func<bool> buffersReadyProvider,
            Func<bool> hasIdPassBitmap,
            Action fitToScreen,
            Action setZoom100,
            Action toggleSketchMode,
            Action pickSketchColor,
            Action clearSketch,
            Action copyToClipboard,
            Action saveImage,
            Action saveAsImage,
            Action toggleEyedropper)
        {
            _viewModel = viewModel;
            _imageProcessor = imageProcessor;
            _buffersReadyProvider = buffersReadyProvider;
            _hasIdPassBitmap = hasIdPassBitmap;
            _fitToScreen = fitToScreen;
            _setZoom100 = setZoom100;
            _toggleSketchMode = toggleSketchMode;
            _pickSketchColor = pickSketchColor;
            _clearSketch = clearSketch;
            _copyToClipboard = copyToClipboard;
            _saveImage = saveImage;
            _saveAsImage = saveAsImage;
            _toggleEyedropper = toggleEyedropper;

            // Theme colors are read once here and baked into the controls as they are created.
            bool darkTheme = ThemeHelper.IsDarkMode;
            var panelBgColor = ThemePalette.PanelBackground(darkTheme);
            var btnBrdColor = darkTheme ? new Color(0.3f, 0.3f, 0.3f, 1.0f) : new Color(0.8f, 0.8f, 0.8f, 1.0f);
            var labelTextColor = darkTheme ? new Color(0.9f, 0.9f, 0.9f, 1.0f) : Colors.Black;

            BackgroundColor = panelBgColor;
            Width = 430;
            // The icon bar is created first; it assigns the sketch button fields that
            // SetSketchSelected and SetSketchToolsVisible rely on.
            AddRow(CreateIconBar());

            // 調整項目エリア（スクロール可能）
            var scrollablePanel = new Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = true
            };

            var stackInner = new DynamicLayout { Padding = 10, Spacing = new Size(5, 5) };

            // 再生成セクション
            stackInner.AddRow(CreateRegenerationSection(labelTextColor, btnBrdColor));

            stackInner.AddRow(new Panel { Height = 10 });

            // 調整セクションの見出し
            stackInner.AddRow(new Panel { Height = 1, BackgroundColor = darkTheme ? new Color(0.25f, 0.25f, 0.25f, 1f) : Colors.LightGrey });
            var btnReset = new RoundedButton
            {
                Text = Localization.Get("Reset"),
                Width = 70,
                Height = 25,
                BackgroundColor = darkTheme ? new Color(0.3f, 0.3f, 0.3f, 1f) : Colors.White,
                BorderColor = darkTheme ? new Color(0.4f, 0.4f, 0.4f, 1f) : Colors.LightGrey,
                Radius = 6
            };
            // Reset only runs the view-model command; the sliders follow once the dialog calls
            // SyncSlidersFromViewModel.
            btnReset.Click += (s, e) => _viewModel.ResetCommand.Execute(null);
            stackInner.AddRow(new TableLayout
            {
                Spacing = new Size(5, 0),
                Padding = new Padding(0, 10),
                Rows = { new TableRow(
                    new TableCell(new Label { Text = Localization.Get("Adjustment"), Font = ThemeHelper.GetSafeFont(11f, FontStyle.Bold), TextColor = labelTextColor }),
                    null,
                    btnReset
                ) }
            });
            stackInner.AddRow(new Panel { Height = 1, BackgroundColor = darkTheme ? new Color(0.25f, 0.25f, 0.25f, 1f) : Colors.LightGrey });




            // Each expander builder registers its sliders in _sliderBindings through CreateSlider,
            // so every tone, curve, color and effect slider takes part in
            // SyncSlidersFromViewModel.
            stackInner.AddRow(CreateBasicToneExpander(labelTextColor));
            stackInner.AddRow(CreateCurveExpander(labelTextColor));
            stackInner.AddRow(CreateColorExpander(labelTextColor));
            stackInner.AddRow(CreateEffectsExpander(labelTextColor));
            // Built last; besides the list it subscribes to InpaintRegions changes and fills the
            // rows for the regions that already exist.
            stackInner.AddRow(CreateInpaintExpander(labelTextColor));
            // The trailing null cell takes up the leftover height, so the sections stay packed at
            // the top of the scroll area.
            stackInner.Add(null);

            scrollablePanel.Content = stackInner;
            // Passing true for vertical scaling lets the scroll area fill all the height below the
            // fixed-height icon bar.
            Add(scrollablePanel, true);
        }

        /// <summary>
        /// Shows the bar in indeterminate mode while a job runs. It also refreshes the regenerate
        /// button, whose text switches between Cancel and Regenerate based on the view model's
        /// IsProcessing.
        /// </summary>
        public void SetProcessing(bool isProcessing)
        {
            if (_progressBar == null) return;
            _progressBar.Visible = isProcessing;
            _progressBar.Indeterminate = isProcessing;
            UpdateRegenerateButtonLabel();
        }

        /// <summary>Shows the job's reported progress (0..1) once it has one.</summary>
        public void SetProgress(float progress)
        {
            // Ignored until SetProcessing(true) has shown the bar, so a late progress report can't
            // reveal a hidden bar.
            if (_progressBar == null || !_progressBar.Visible) return;
            _progressBar.Indeterminate = false;
            // The fraction becomes a whole percentage by truncation; for example 0.456 × 100 =
            // 45.6 gives 45.
            _progressBar.Value = (int)(progress * 100);
        }

        public void SetStatusText(string statusText)
        {
            if (_statusLabel != null) _statusLabel.Text = statusText;
        }

        public void SetPickingStatus(bool isPickingMode)
        {
            // Produces "> text <" using the localized eyedropper or ready string, the same framing
            // as the status label's initial text.
            SetStatusText(isPickingMode ? "> " + Localization.Get("EyedropperSelect") + " <" : "> " + Localization.Get("Ready") + " <");
        }

        public void SetSketchSelected(bool isSelected)
        {
            if (_btnSketch == null) return;
            _btnSketch.IsSelected = isSelected;
            // The buttons are custom drawn, so they are invalidated to repaint with the new
            // selected state.
            _btnSketch.Invalidate();
        }

        public void SetEyedropperSelected(bool isSelected)
        {
            if (_btnEyedropper == null) return;
            _btnEyedropper.IsSelected = isSelected;
            _btnEyedropper.Invalidate();
        }

        public void SetSketchToolsVisible(bool visible)
        {
            if (_btnSketch != null) _btnSketch.Visible = visible;
            if (_btnSketchClear != null) _btnSketchClear.Visible = visible;
            if (_btnSketchColor != null) _btnSketchColor.Visible = visible;
        }

        public void SetTranslationEnabled(bool enabled)
        {
            if (_translationToggle != null)
            {
                _translationToggle.Checked = enabled;
            }
        }

        /// <summary>
        /// Finds the dropdown row whose model Id matches SelectedModel's Id. If none matches, the
        /// current selection is left as it is.
        /// </summary>
        public void SetSelectedModel()
        {
            if (_modelDropDown == null) return;
            // Setting SelectedIndex raises SelectedIndexChanged; the flag makes that handler
            // return before it writes the model back to the view model.
            _isSyncingOptions = true;
            try
            {
                for (int i = 0; i < _viewModel.AvailableModels.Count; i++)
                {
                    if (_viewModel.AvailableModels[i].Id == _viewModel.SelectedModel.Id)
                    {
                        _modelDropDown.SelectedIndex = i;
                        break;
                    }
                }
            }
            finally
            {
                _isSyncingOptions = false;
            }

            // Credit estimates are part of the regenerate label, so it is rebuilt after the model
            // changes.
            UpdateRegenerateButtonLabel();
        }

        public void SetSelectedQuality()
        {
            if (_qualityDropDown == null) return;
            _isSyncingOptions = true;
            try
            {
                // IndexOf gives -1 when the selected quality isn't in the list, which leaves the
                // dropdown with no selected entry.
                _qualityDropDown.SelectedIndex = _viewModel.AvailableQualities.ToList().IndexOf(_viewModel.SelectedQuality);
            }
            finally
            {
                _isSyncingOptions = false;
            }

            UpdateRegenerateButtonLabel();
        }

        public void RefreshQualityDropDown()
        {
            if (_qualityDropDown == null) return;
            // Replacing DataStore can change the selected index, so the flag is raised before the
            // list is swapped. The nested SetSelectedQuality raises and clears the flag itself.
            _isSyncingOptions = true;
            try
            {
                // Labels are copied into a new list, so the dropdown doesn't hold the view model's
                // own collection.
                _qualityDropDown.DataStore = new List<string>(_viewModel.AvailableQualityLabels);
                SetSelectedQuality();
            }
            finally
            {
                _isSyncingOptions = false;
            }
        }

        public void RefreshModelDropDown()
        {
            if (_modelDropDown == null) return;
            _isSyncingOptions = true;
            try
            {
                // Rebuilds the entries from each model's DisplayName in AvailableModels order.
                // That order matters because SelectedIndex is used directly as an index into
                // AvailableModels.
                _modelDropDown.DataStore = new System.Collections.Generic.List<string>(
                    System.Linq.Enumerable.Select(_viewModel.AvailableModels, m => m.DisplayName));
                SetSelectedModel();
            }
            finally
            {
                _isSyncingOptions = false;
            }
        }

        /// <summary>
        /// Refresh the X2 / X4 radio buttons from the ViewModel's availability flags and its
        /// selected upscale level, disabling the scale option the selected model can't deliver.
        /// </summary>
        public void ApplyUpscaleConstraintsToRadioButtons()
        {
            if (_rbUpscaleX2 == null || _rbUpscaleX4 == null)
                return;

            // Raised so that changing Checked below doesn't reach the CheckedChanged handlers,
            // which would set SelectedUpscaleLevel again.
            _isSyncingUpscaleLevel = true;
            try
            {
                _rbUpscaleX2.Enabled = _viewModel.CanUpscaleX2;
                _rbUpscaleX4.Enabled = _viewModel.CanUpscaleX4;

                // Each button is written only when its state differs. For example, with level X4
                // on a freshly built pair, X2 goes false and X4 goes true. A level that is neither
                // X2 nor X4 leaves both unchecked.
                bool x2Checked = _viewModel.SelectedUpscaleLevel == UpscaleLevel.X2;
                if (_rbUpscaleX2.Checked != x2Checked) _rbUpscaleX2.Checked = x2Checked;
                bool x4Checked = _viewModel.SelectedUpscaleLevel == UpscaleLevel.X4;
                if (_rbUpscaleX4.Checked != x4Checked) _rbUpscaleX4.Checked = x4Checked;
            }
            finally
            {
                _isSyncingUpscaleLevel = false;
            }

            // The label carries the upscale credit text, which can depend on the constraints just
            // applied.
            UpdateUpscaleButtonLabel();
        }

        public void UpdateUpscaleButtonLabel()
        {
            if (_btnUpscale == null) return;
            _btnUpscale.Text = Localization.Get("Process") + _viewModel.UpscaleCreditsLabel;
        }

        public void UpdateRegenerateButtonLabel()
        {
            if (_btnRegenerate == null) return;
            // While a regenerate/upscale/inpaint runs, the button cancels it.
            string label = Localization.Get("Regenerate");
            // Example: when not processing and EstimatedCreditsLabel is " (5)", the text becomes
            // the localized "Regenerate" followed by " (5)".
            _btnRegenerate.Text = _viewModel.IsProcessing ? Localization.Get("Cancel") : label + _viewModel.EstimatedCreditsLabel;
        }

        public void UpdateInpaintButtonLabel()
        {
            if (_btnInpaint == null) return;
            _btnInpaint.Text = Localization.Get("Inpaint") + _viewModel.InpaintCreditsLabel;
        }

        public void SetPrompt(string prompt)
        {
            // Skipping an unchanged value leaves the text and caret alone, and avoids re-running
            // the TextChanged handler that copies the text into the view model.
            if (_promptArea != null && _promptArea.Text != prompt)
                _promptArea.Text = prompt;
        }

        /// <summary>
        /// Insert text at the prompt textarea's current caret, then position the caret immediately
        /// after the inserted text.
        /// </summary>
        public void InsertPromptAtCaret(string text)
        {
            if (_promptArea == null) return;
            // A caret outside 0..length is moved to the end. For example, "abc" with caret 1 and
            // inserted "XY" gives "aXYbc" with the caret at 3; an out-of-range caret appends
            // instead.
            int caret = _promptArea.CaretIndex;
            string prev = _promptArea.Text ?? "";
            if (caret < 0 || caret > prev.Length) caret = prev.Length;
            // Assigning Text fires TextChanged, so the inserted text also reaches the view model's
            // Prompt.
            _promptArea.Text = prev.Insert(caret, text);
            _promptArea.CaretIndex = caret + text.Length;
        }

        public void SetCurveEnabled(bool enabled)
        {
            foreach (var slider in _curveSliders)
            {
                slider.Enabled = enabled;
            }
            // The toggle is written only when it differs; its handler compares with the view model
            // as well, so a push from the view model doesn't bounce back.
            if (_curveToggle != null && _curveToggle.Checked != enabled)
            {
                _curveToggle.Checked = enabled;
            }
            if (_curveHistogram != null)
            {
                // Keeps the histogram's curve state matching the sliders and the toggle.
                _curveHistogram.CurveEnabled = enabled;
            }
        }

        public void SetCurveBuffersReady(bool buffersReady)
        {
            if (_curveHistogram != null)
            {
                _curveHistogram.BuffersReady = buffersReady;
            }
        }

        public void UpdateCurveHistogram(int[] histogramData, float[] curveLut, bool buffersReady)
        {
            _curveHistogram?.UpdateData(histogramData, curveLut, buffersReady);
        }

        public void ResetCurveHistogram()
        {
            _curveHistogram?.ResetState();
        }

        public void SyncSlidersFromViewModel()
        {
            _isSyncingSliders = true;
            try
            {
                // Each getter reads the current view-model value, so this covers every slider made
                // by CreateSlider in every expander.
                foreach (var (slider, getter) in _sliderBindings)
                {
                    slider.Value = getter();
                }
            }
            finally
            {
                _isSyncingSliders = false;
            }
        }

        // =========================================================================
        //  イメージ調整セクション生成部
        // =========================================================================
        private Expander CreateInpaintExpander(Color labelTextColor)
        {
            bool darkTheme = ThemeHelper.IsDarkMode;
            // Builds the regional-edit section: a description, the region list, the run button,
            // and a header holding the eyedropper toggle.
            var content = new DynamicLayout { Spacing = new Size(5, 5), Padding = new Padding(10, 5) };

            // Always-on description
            content.AddRow(new Label
            {
                Text = Localization.Get("RegionalEditDesc"),
                Font = ThemeHelper.GetSafeFont(7.5f, FontStyle.None),
                TextColor = darkTheme ? new Color(0.6f, 0.6f, 0.6f, 1f) : Colors.Gray,
                Wrap = WrapMode.Word
            });

            // Region list (rows are managed manually, re-built on collection change)
            _inpaintRegionListLayout = new DynamicLayout
            {
                Spacing = new Size(0, 4),
            };
            content.AddRow(_inpaintRegionListLayout);

            // Inpaint execution button
            _btnInpaint = new RoundedButton
            {
                Text = Localization.Get("Inpaint") + _viewModel.InpaintCreditsLabel,
                Height = 25,
                Radius = 6,
                BackgroundColor = darkTheme ? new Color(0.25f, 0.25f, 0.25f, 1f) : Colors.White,
                BorderColor = darkTheme ? new Color(0.4f, 0.4f, 0.4f, 1f) : Colors.LightGrey
            };
            // The button only runs InpaintCommand; the label text comes from the view model and is
            // refreshed by UpdateInpaintButtonLabel.
            _btnInpaint.Click += (s, e) => _viewModel.InpaintCommand.Execute(null);
            content.AddRow(_btnInpaint);

            // Header: title + eyedropper button
            var headerLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Spacing = 5
            };
            headerLayout.Items.Add(new Label
            {
                Text = Localization.Get("RegionalEdit"),
                Font = ThemeHelper.GetSafeFont(9f, FontStyle.Bold),
                TextColor = labelTextColor,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The expanding empty panel pushes the eyedropper button to the right edge of the
            // header.
            headerLayout.Items.Add(new StackLayoutItem(new Panel(), expand: true));
            var btnInpaintEyedropper = RoundedButton.CreateIconButton("eyedropper", Localization.Get("EyedropperTooltip"), 22, 22);
            // Mouse press and release on the button are marked handled here, so they are not
            // processed further.
            btnInpaintEyedropper.MouseDown += (s, e) => { e.Handled = true; };
            btnInpaintEyedropper.MouseUp += (s, e) => { e.Handled = true; };
            btnInpaintEyedropper.Click += (s, e) =>
            {
                // ID-pass must exist before user can pick regions — otherwise eyedropper would
                // arm and then immediately fail on the first click.
                if (!btnInpaintEyedropper.IsSelected && !_hasIdPassBitmap())
                {
                    MessageBox.Show(Localization.Get("EyedropperRequiresIdPass"), MessageBoxType.Information);
                    return;
                }
                _toggleEyedropper();
            };
            // Stored so SetEyedropperSelected can show the tool's state when it is toggled
            // elsewhere.
            _btnEyedropper = btnInpaintEyedropper;
            headerLayout.Items.Add(btnInpaintEyedropper);

            _inpaintExpander = new Expander
            {
                Header = headerLayout,
                Content = content,
                Expanded = true
            };

            // Any add, remove or reset of the regions rebuilds the list; the initial call below
            // covers regions present before subscription.
            _viewModel.InpaintRegions.CollectionChanged += OnInpaintRegionsCollectionChanged;
            RebuildInpaintRegionRows();
            return _inpaintExpander;
        }

        private void OnInpaintRegionsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The rebuild is sent through the Eto application's Invoke, so it touches the controls
            // on the UI thread whichever thread changed the collection.
            Eto.Forms.Application.Instance.Invoke(() => RebuildInpaintRegionRows());
        }

        private void RebuildInpaintRegionRows()
        {
            if (_inpaintRegionListLayout == null) return;

            // Unsubscribe & dispose existing rows
            foreach (var kvp in _inpaintRegionRows)
            {
                // Handlers are detached before the rows are dropped, so old rows stop reacting to
                // their regions' property changes.
                kvp.Key.PropertyChanged -= kvp.Value.OnRegionPropertyChanged;
                kvp.Value.Dispose();
            }
            _inpaintRegionRows.Clear();
            // Clearing the layout removes the old row controls before the new ones are added.
            _inpaintRegionListLayout.Clear();

            foreach (var region in _viewModel.InpaintRegions)
            {
                // The remove action captures this region, so each row removes the exact item it
                // shows.
                var row = new InpaintRegionRow(region, () => _viewModel.RemoveInpaintRegion(region));
                region.PropertyChanged += row.OnRegionPropertyChanged;
                _inpaintRegionRows[region] = row;
                _inpaintRegionListLayout.AddRow(row.Control);
            }
            // Create builds the layout's controls after rows were added from code.
            _inpaintRegionListLayout.Create();
        }

        /// <summary>One row in the inpaint region list: color swatch + prompt textbox + remove button.</summary>
        private sealed class InpaintRegionRow
        {
            private readonly InpaintRegionItem _region;
            private readonly TextBox _promptBox;
            private readonly Drawable _swatch;

            public Control Control { get; }

            /// <summary>
            /// The swatch reads the region's color at every paint, so invalidating it is enough to
            /// show a new ColorHex.
            /// </summary>
            public InpaintRegionRow(InpaintRegionItem region, Action onRemove)
            {
                _region = region;

                _swatch = new Drawable { Width = 22, Height = 22 };
                _swatch.Paint += (s, e) =>
                {
                    // A color string that can't be parsed paints as transparent instead of
                    // throwing.
                    var color = ParseHexOrTransparent(_region.ColorHex);
                    e.Graphics.FillRectangle(color, 0, 0, _swatch.Width, _swatch.Height);
                    // The outline uses Width-1 and Height-1 so the right and bottom edges fall
                    // inside the 22×22 area.
                    e.Graphics.DrawRectangle(new Color(0f, 0f, 0f, 0.25f), 0, 0, _swatch.Width - 1, _swatch.Height - 1);
                };

                bool darkTheme = ThemeHelper.IsDarkMode;
                _promptBox = new TextBox
                {
                    Text = _region.Prompt,
                    PlaceholderText = Localization.Get("InpaintPromptPlaceholder")
                };
                if (darkTheme)
                {
                    _promptBox.BackgroundColor = new Color(0.18f, 0.18f, 0.18f, 1f);
                    _promptBox.TextColor = Colors.White;
                }
                // Every keystroke writes into the region; OnRegionPropertyChanged checks for equal
                // text, so this write doesn't echo back into the box.
                _promptBox.TextChanged += (s, e) => _region.Prompt = _promptBox.Text;

                var removeBtn = RoundedButton.CreateIconButton("trash", Localization.Get("Delete"), 22, 22);
                removeBtn.Click += (s, e) => onRemove();

                var layout = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                layout.Items.Add(_swatch);
                layout.Items.Add(new StackLayoutItem(_promptBox, expand: true));
                layout.Items.Add(removeBtn);

                Control = layout;
            }

            /// <summary>
            /// Updates are sent through Invoke so the change reaches the controls on the UI thread.
            /// Color changes repaint the swatch; prompt changes replace the box text only when it
            /// differs, which keeps typing in the box from resetting it.
            /// </summary>
            public void OnRegionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    if (e.PropertyName == nameof(InpaintRegionItem.ColorHex))
                    {
                        _swatch.Invalidate();
                    }
                    else if (e.PropertyName == nameof(InpaintRegionItem.Prompt) && _promptBox.Text != _region.Prompt)
                    {
                        _promptBox.Text = _region.Prompt;
                    }
                });
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Used by the swatch painter; Eto's Color.TryParse decides which strings are accepted.
            /// </summary>
            private static Color ParseHexOrTransparent(string hex)
            {
                if (Color.TryParse(hex, out var c)) return c;
                return Colors.Transparent;
            }
        }

        /// <summary>
        /// Creates the zoom, sketch, clipboard and save buttons. Each one just calls the delegate
        /// passed to the constructor. The three sketch buttons go into fields so the dialog can
        /// later show or hide them and set their selected state.
        /// </summary>
        private Control CreateIconBar()
        {
            var btnFit = RoundedButton.CreateIconButton("zoom-fit", Localization.Get("FitTooltip"), 24, 24);
            var btn100 = RoundedButton.CreateIconButton("zoom-actual", Localization.Get("OriginalTooltip"), 24, 24);
            _btnSketch = RoundedButton.CreateIconButton("pencil", Localization.Get("SketchTooltip"), 24, 24);
            _btnSketchColor = RoundedButton.CreateIconButton("palette", Localization.Get("PickColorTooltip"), 24, 24);
            _btnSketchClear = RoundedButton.CreateIconButton("eraser", Localization.Get("ClearSketchTooltip"), 24, 24);
            var btnCopy = RoundedButton.CreateIconButton("clipboard", Localization.Get("ClipboardTooltip"), 24, 24);
            var btnSave = RoundedButton.CreateIconButton("save", Localization.Get("SaveTooltip"), 24, 24);
            var btnSaveAs = RoundedButton.CreateIconButton("save-as", Localization.Get("SaveAsTooltip"), 24, 24);

            btnFit.Click += (s, e) => _fitToScreen();
            btn100.Click += (s, e) => _setZoom100();
            _btnSketch.Click += (s, e) => _toggleSketchMode();
            _btnSketchColor.Click += (s, e) => _pickSketchColor();
            _btnSketchClear.Click += (s, e) => _clearSketch();
            btnCopy.Click += (s, e) => _copyToClipboard();
            btnSave.Click += (s, e) => _saveImage();
            btnSaveAs.Click += (s, e) => _saveAsImage();

            var layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Padding = Padding.Empty,
                Spacing = 5,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            layout.Items.Add(btnFit);
            layout.Items.Add(btn100);
            layout.Items.Add(_btnSketch);
            layout.Items.Add(_btnSketchColor);
            layout.Items.Add(_btnSketchClear);
            layout.Items.Add(btnCopy);
            layout.Items.Add(btnSave);
            layout.Items.Add(btnSaveAs);

            var container = new StackLayout { Orientation = Orientation.Horizontal, Height = 40, Padding = Padding.Empty };
            container.VerticalContentAlignment = VerticalAlignment.Center;
            // Expanding empty panels on both sides center the button strip horizontally in the
            // 40-pixel bar.
            container.Items.Add(new StackLayoutItem(new Panel(), expand: true));
            container.Items.Add(layout);
            container.Items.Add(new StackLayoutItem(new Panel(), expand: true));
            return container;
        }

        private Control CreateRegenerationSection(Color labelTextColor, Color btnBrdColor)
        {
            bool darkTheme = ThemeHelper.IsDarkMode;
            var dl = new DynamicLayout { Spacing = new Size(5, 5), Padding = new Padding(10, 5) };

            // The upscale row is built before the regenerate button, so it sits at the top of the
            // section.
            dl.Add(CreateUpscaleRow(labelTextColor, btnBrdColor, darkTheme));

            dl.AddRow(CreateRegenerateButton());

            // Starts hidden; SetProcessing shows it while a job runs, and SetProgress fills it
            // once progress is known.
            _progressBar = new CustomProgressBar { Visible = false };
            _statusLabel = new Label { Text = "> " + Localization.Get("Ready") + " <", Font = ThemeHelper.GetSafeFont(8.5f, FontStyle.None), TextColor = darkTheme ? new Color(0.7f, 0.7f, 0.7f, 1f) : Colors.Gray, TextAlignment = TextAlignment.Center };
            dl.AddRow(_progressBar);
            dl.AddRow(_statusLabel);

            dl.AddRow(CreateModelExpander(labelTextColor));
            dl.AddRow(CreatePromptBlock(labelTextColor, darkTheme));

            return dl;
        }

        private RoundedButton CreateRegenerateButton()
        {
            _btnRegenerate = new RoundedButton
            {
                Text = Localization.Get("Regenerate"),
                Height = 30,
                BackgroundColor = new Color(0f, 0.47f, 0.83f, 1f),
                TextColor = Colors.White,
                Radius = 6
            };
            // The same button starts or cancels, chosen by IsProcessing at click time, which
            // matches the Cancel label set by UpdateRegenerateButtonLabel.
            _btnRegenerate.Click += (s, e) =>
            {
                if (_viewModel.IsProcessing)
                    _viewModel.CancelCommand.Execute(null);
                else
                    _viewModel.RegenerateCommand.Execute(null);
            };
            // Gives the button its credit suffix right away, since the initializer only set the
            // bare localized text.
            UpdateRegenerateButtonLabel();
            return _btnRegenerate;
        }

        private DynamicLayout CreateUpscaleRow(Color labelTextColor, Color btnBrdColor, bool dark)
        {
            var row = new DynamicLayout { Spacing = new Size(5, 5) };

            var btnBg = dark ? new Color(0.25f, 0.25f, 0.25f, 1f) : Colors.White;

            // The button is created here but placed by CreateUpscaleOptionsRow, which adds
            // _btnUpscale to its row and must run after this assignment.
            _btnUpscale = new RoundedButton
            {
                Text = Localization.Get("Process") + _viewModel.UpscaleCreditsLabel,
                Height = 25,
                Width = 170,
                Radius = 6,
                BackgroundColor = btnBg,
                BorderColor = btnBrdColor,
                Enabled = _viewModel.UpscaleCommand.CanExecute(null)
            };
            // Once the button is loaded, updates go through Invoke so they run on the UI thread;
            // before that, during construction, the state is set directly.
            _viewModel.UpscaleCommand.CanExecuteChanged += (s, e) =>
            {
                if (_btnUpscale.Loaded)
                {
                    Eto.Forms.Application.Instance.Invoke(() => _btnUpscale.Enabled = _viewModel.UpscaleCommand.CanExecute(null));
                }
                else
                {
                    _btnUpscale.Enabled = _viewModel.UpscaleCommand.CanExecute(null);
                }
            };
            _btnUpscale.Click += (s, e) =>
            {
                // CanExecute is checked again at click time, in case the enabled state hasn't
                // caught up yet.
                if (_viewModel.UpscaleCommand.CanExecute(null))
                {
                    _viewModel.UpscaleCommand.Execute(null);
                }
            };

            row.AddRow(CreateUpscaleOptionsRow(labelTextColor, dark));

            return row;
        }

        private DynamicLayout CreateUpscaleOptionsRow(Color labelTextColor, bool dark)
        {
            var r = new DynamicLayout { Spacing = new Size(5, 0) };
            r.BeginHorizontal();
            r.Add(new Label { Text = Localization.Get("Upscale"), Font = ThemeHelper.GetSafeFont(9f, FontStyle.Bold), TextColor = labelTextColor, VerticalAlignment = VerticalAlignment.Center });
            r.Add(null, true);
            r.Add(new Label { Text = Localization.Get("Scale") + ": ", TextColor = labelTextColor, VerticalAlignment = VerticalAlignment.Center });

            var radioTextColor = dark ? Colors.White : Colors.Black;
            _rbUpscaleX2 = new RadioButton { Checked = _viewModel.SelectedUpscaleLevel == UpscaleLevel.X2 };
            // Passing the X2 button as the controller puts both radio buttons in one group, so
            // checking one unchecks the other.
            _rbUpscaleX4 = new RadioButton(_rbUpscaleX2) { Checked = _viewModel.SelectedUpscaleLevel == UpscaleLevel.X4 };

            var lblX2 = new Label { Text = "x2", TextColor = radioTextColor, VerticalAlignment = VerticalAlignment.Center };
            var lblX4 = new Label { Text = "x4", TextColor = radioTextColor, VerticalAlignment = VerticalAlignment.Center };

            // Radio-button toggles always pair: the checked one fires Changed(true), the other
            // fires Changed(false). Drive the ViewModel off the "now checked" half so each
            // selection lands exactly once; _isSyncingUpscaleLevel suppresses programmatic syncs.
            _rbUpscaleX2.CheckedChanged += (s, e) =>
            {
                if (_isSyncingUpscaleLevel) return;
                if (_rbUpscaleX2.Checked) _viewModel.SelectedUpscaleLevel = UpscaleLevel.X2;
            };
            _rbUpscaleX4.CheckedChanged += (s, e) =>
            {
                if (_isSyncingUpscaleLevel) return;
                if (_rbUpscaleX4.Checked) _viewModel.SelectedUpscaleLevel = UpscaleLevel.X4;
            };

            r.Add(_rbUpscaleX2);
            r.Add(lblX2);
            r.Add(_rbUpscaleX4);
            r.Add(lblX4);
            r.Add(_btnUpscale);

            // Applies the view model's X2/X4 availability and syncs the checks and upscale label,
            // now that both radio buttons and _btnUpscale exist.
            ApplyUpscaleConstraintsToRadioButtons();

            r.EndHorizontal();
            return r;
        }

        /// <summary>Model selection expander containing a model dropdown.</summary>
        private Expander CreateModelExpander(Color labelTextColor)
        {
            // Model selection dropdown
            _modelDropDown = new DropDown
            {
                DataStore = new System.Collections.Generic.List<string>(
                    System.Linq.Enumerable.Select(_viewModel.AvailableModels, m => m.DisplayName))
            };
            // The index maps straight into AvailableModels, so the dropdown entries must keep that
            // order; -1 or an out-of-range index is ignored.
            _modelDropDown.SelectedIndexChanged += (_, _) =>
            {
                if (_isSyncingOptions) return;
                int idx = _modelDropDown.SelectedIndex;
                if (idx >= 0 && idx < _viewModel.AvailableModels.Count)
                {
                    _viewModel.SelectedModel = _viewModel.AvailableModels[idx];
                }
            };
            // Fills the list again under the sync flag and selects the view model's current model
            // by Id.
            RefreshModelDropDown();

            var content = new DynamicLayout { Spacing = new Size(5, 5), Padding = new Padding(10, 5) };
            content.AddRow(CreateOptionRow(Localization.Get("Model"), _modelDropDown, labelTextColor));

            _qualityDropDown = new DropDown();
            // Same mapping as the model dropdown, with indices into AvailableQualities; this
            // relies on AvailableQualityLabels being listed in the same order.
            _qualityDropDown.SelectedIndexChanged += (_, _) =>
            {
                if (_isSyncingOptions) return;
                int idx = _qualityDropDown.SelectedIndex;
                if (idx >= 0 && idx < _viewModel.AvailableQualities.Count)
                {
                    _viewModel.SelectedQuality = _viewModel.AvailableQualities[idx];
                }
            };
            // The quality dropdown starts with no data; this loads the labels and selects the
            // current quality.
            RefreshQualityDropDown();
            content.AddRow(CreateOptionRow(Localization.Get("Quality"), _qualityDropDown, labelTextColor));

            return new Expander
            {
                Header = new Label { Text = Localization.Get("Model"), Font = ThemeHelper.GetSafeFont(9f, FontStyle.Bold), TextColor = labelTextColor },
                Content = content,
                Expanded = true
            };
        }

        /// <summary>Prompt textarea with a translation toggle row.</summary>
        private DynamicLayout CreatePromptBlock(Color labelTextColor, bool dark)
        {
            var dl = new DynamicLayout { Spacing = new Size(5, 5) };

            var lblRow = new DynamicLayout { Spacing = new Size(5, 0) };
            lblRow.BeginHorizontal();
            lblRow.Add(new Label { Text = Localization.Get("Prompt"), Font = ThemeHelper.GetSafeFont(9f, FontStyle.Bold), TextColor = labelTextColor, TextAlignment = TextAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
            lblRow.Add(new Label { Text = Localization.Get("EditPromptInstruction"), Font = ThemeHelper.GetSafeFont(7.5f, FontStyle.None), TextColor = dark ? new Color(0.6f, 0.6f, 0.6f, 1f) : Colors.Gray, Wrap = WrapMode.Word, VerticalAlignment = VerticalAlignment.Center }, true);
            lblRow.EndHorizontal();
            dl.AddRow(lblRow);

            _promptArea = new TextArea { Height = 100, Width = 0, Text = _viewModel.Prompt };
            if (dark)
            {
                _promptArea.BackgroundColor = new Color(0.18f, 0.18f, 0.18f, 1f);
                _promptArea.TextColor = Colors.White;
            }
            // Each edit is copied into the view model's Prompt straight away; there is no separate
            // commit step.
            _promptArea.TextChanged += (s, e) => _viewModel.Prompt = _promptArea.Text;
            dl.AddRow(_promptArea);

            // Starts from the view model's value; SetTranslationEnabled can change it later from
            // outside.
            _translationToggle = new CustomToggle(_viewModel.EnableTranslation);
            _translationToggle.CheckedChanged += (s, e) => _viewModel.EnableTranslation = _translationToggle.Checked;

            var toggleRow = new DynamicLayout { Spacing = new Size(5, 0), Padding = new Padding(0, 5) };
            toggleRow.BeginHorizontal();
            toggleRow.Add(new Label { Text = Localization.Get("EnableTranslation"), Font = ThemeHelper.GetSafeFont(8f, FontStyle.None), TextColor = labelTextColor, VerticalAlignment = VerticalAlignment.Center }, true);
            toggleRow.Add(_translationToggle, false);
            toggleRow.EndHorizontal();

            dl.AddRow(toggleRow);
            return dl;
        }

        private static DynamicLayout CreateOptionRow(string label, Control control, Color labelTextColor)
        {
            var row = new DynamicLayout { Spacing = new Size(5, 0) };
            row.BeginHorizontal();
            // The fixed 70-pixel label width lines up the controls of stacked option rows.
            row.Add(new Label { Text = label + " : ", Width = 70, TextColor = labelTextColor, VerticalAlignment = VerticalAlignment.Center });
            row.Add(control, true);
            row.EndHorizontal();
            return row;
        }

        // ===============================
        //  色調補正セクション
        // ===============================
        private Expander CreateBasicToneExpander(Color labelTextColor)
        {
            var dl = new DynamicLayout { Spacing = new Size(5, 5), Padding = new Padding(10, 5) };

            // Arguments are label, minimum, maximum, default, a setter into the view model, and a
            // getter used by SyncSlidersFromViewModel.
            dl.Add(CreateSlider(Localization.Get("Brightness"), -100f, 100f, 0f, v => { _viewModel.Brightness = v; }, () => _viewModel.Brightness));
            dl.Add(CreateSlider(Localization.Get("Contrast"), -100f, 100f, 0f, v => { _viewModel.Contrast = v; }, () => _viewModel.Contrast));
            dl.Add(CreateSlider(Localization.Get("Shadows"), 0f, 100f, 0f, v => { _viewModel.BasicToneShadows = v; }, () => _viewModel.BasicToneShadows));

            return new Expander
            {
                Header = new Label { Text = Localization.Get("BasicTone"), Font = ThemeHelper.GetSafeFont(9f, FontStyle.Bold), TextColor = labelTextColor },
                Content = dl,
                Expanded = true
            };
        }

        private Expander CreateCurveExpander(Color labelTextColor)
        {
            bool darkTheme = ThemeHelper.IsDarkMode;
            var dl = new DynamicLayout { Spacing = new Size(5, 5), Padding = new Padding(10, 5) };

            // The handler writes only when the toggle differs from the view model. That breaks the
            // loop with SetCurveEnabled, which sets the toggle from the view-model value.
            _curveToggle = new CustomToggle(_viewModel.CurveEnabled);
            _curveToggle.CheckedChanged += (s, e) =>
            {
                if (_curveToggle.Checked != _viewModel.CurveEnabled)
                {
                    _viewModel.CurveEnabled = _curveToggle.Checked;
                }
            };
            dl.Add(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    _curveToggle,
                    new Label { Text = Localization.Get("CurveEnabled"), VerticalAlignment = VerticalAlignment.Center, TextColor = labelTextColor }
                }
            });

            var histogramBgColor = darkTheme ? new Color(0.12f, 0.12f, 0.12f, 1f) : new Eto.Drawing.Color(230f / 255f, 230f / 255f, 230f / 255f, 1f);
            // The histogram gets the parameters through a lambda, so it reads the current
            // ProcessingParams each time it asks for them.
            _curveHistogram = new CurveHistogramControl(
                _imageProcessor,
                () => _viewModel.ProcessingParams,
                histogramBgColor)
            {
                CurveEnabled = _viewModel.CurveEnabled,
                BuffersReady = _buffersReadyProvider()
            };
            // Dragging a curve point sets the matching curve property; the start and end events
            // bracket the drag as one adjustment edit, as CreateSlider does for sliders.
            _curveHistogram.CurvePointChanged += OnCurveHistogramPointChanged;
            _curveHistogram.CurvePointChangeStarted += (_, _) => _viewModel.BeginAdjustmentEdit();
            _curveHistogram.CurvePointChangeCompleted += (_, _) => _viewModel.EndAdjustmentEdit();
            dl.Add(_curveHistogram);

            var curveShadows = CreateSlider(Localization.Get("Shadows"), -100f, 100f, 0f, v => { _viewModel.CurveShadows = v; }, () => _viewModel.CurveShadows);
            var curveMidtones = CreateSlider(Localization.Get("Midtones"), -100f, 100f, 0f, v => { _viewModel.CurveMidtones = v; }, () => _viewModel.CurveMidtones);
            var curveLights = CreateSlider(Localization.Get("Lights"), -100f, 100f, 0f, v => { _viewModel.CurveLights = v; }, () => _viewModel.CurveLights);
            var curveWhites = CreateSlider(Localization.Get("Whites"), -100f, 100f, 0f, v => { _viewModel.CurveWhites = v; }, () => _viewModel.CurveWhites);
            var curveHighlights = CreateSlider(Localization.Get("Highlights"), -100f, 100f, 0f, v => { _viewModel.CurveHighlights = v; }, () => _viewModel.CurveHighlights);

            // The adding order sets the index mapping: shadows 0, midtones 1, lights 2, whites 3,
            // highlights 4, matching OnCurveHistogramPointChanged.
            _curveSliders.Add(curveShadows);
            _curveSliders.Add(curveMidtones);
            _curveSliders.Add(curveLights);
            _curveSliders.Add(curveWhites);
            _curveSliders.Add(curveHighlights);
            foreach (var slider in _curveSliders)
            {
                // The sliders start enabled only if the curve is on; SetCurveEnabled updates them
                // later.
                slider.Enabled = _viewModel.CurveEnabled;
            }

            dl.Add(curveShadows);
            dl.Add(curveMidtones);
            dl.Add(curveLights);
            dl.Add(curveWhites);
            dl.Add(curveHighlights);

            return new Expander
            {
                Header = new Label { Text = Localization.Get("Curve"), Font = ThemeHelper.GetSafeFont(9f, FontStyle.Bold), TextColor = labelTextColor },
                Content = dl,
                Expanded = false
            };
        }

        private Expander CreateColorExpander(Color labelTextColor)
        {
            var dl = new DynamicLayout { Spacing = new Size(5, 5), Padding = new Padding(10, 5) };

            dl.Add(CreateSlider(Localization.Get("Temperature"), -100f, 100f, 0f, v => { _viewModel.Temperature = v; }, () => _viewModel.Temperature));
            dl.Add(CreateSlider(Localization.Get("Tint"), -100f, 100f, 0f, v => { _viewModel.Tint = v; }, () => _viewModel.Tint));
            dl.Add(CreateSlider(Localization.Get("Vibrance"), -100f, 100f, 0f, v => { _viewModel.Vibrance = v; }, () => _viewModel.Vibrance));
            dl.Add(CreateSlider(Localization.Get("Saturation"), -100f, 100f, 0f, v => { _viewModel.Saturation = v; }, () => _viewModel.Saturation));

            return new Expander
            {
                Header = new Label { Text = Localization.Get("ColorWB"), Font = ThemeHelper.GetSafeFont(9f, FontStyle.Bold), TextColor = labelTextColor },
                Content = dl,
                Expanded = false
            };
        }

        private Expander CreateEffectsExpander(Color labelTextColor)
        {
            var dl = new DynamicLayout { Spacing = new Size(5, 5), Padding = new Padding(10, 5) };

            dl.Add(CreateSlider(Localization.Get("BloomIntensity"), 0f, 100f, 0f, v => { _viewModel.BloomIntensity = v; }, () => _viewModel.BloomIntensity));
            dl.Add(CreateSlider(Localization.Get("BloomRadius"), 0f, 100f, 0f, v => { _viewModel.BloomRadius = v; }, () => _viewModel.BloomRadius));
            dl.Add(CreateSlider(Localization.Get("Vignette"), 0f, 100f, 0f, v => { _viewModel.VignetteAmount = v; }, () => _viewModel.VignetteAmount));

            return new Expander
            {
                Header = new Label { Text = Localization.Get("RenderingEffects"), Font = ThemeHelper.GetSafeFont(9f, FontStyle.Bold), TextColor = labelTextColor },
                Content = dl,
                Expanded = false
            };
        }

        /// <summary>
        /// Creates a slider with a 0.1 step, registers its getter for SyncSlidersFromViewModel, and
        /// brackets each drag with BeginAdjustmentEdit and EndAdjustmentEdit.
        /// </summary>
        private CustomSlider CreateSlider(string label, float min, float max, float def, Action<float> onValue, Func<float> getValue)
        {
            var slider = new CustomSlider(label, min, max, def)
            {
                Increment = 0.1f
            };
            _sliderBindings[slider] = getValue;
            slider.ValueChangeStarted += (s, e) => _viewModel.BeginAdjustmentEdit();
            slider.ValueChangeCompleted += (s, e) => _viewModel.EndAdjustmentEdit();

            slider.ValueChanged += (s, e) =>
            {
                // Changes made by SyncSlidersFromViewModel are skipped, so loading values from the
                // view model doesn't write them straight back.
                if (!_isSyncingSliders)
                {
                    onValue(slider.Value);
                }
            };
            return slider;
        }

        /// <summary>
        /// Point indices follow the _curveSliders order; any index outside 0..4 is ignored. Only
        /// the view model is updated here, and the sliders follow when the dialog next syncs them.
        /// </summary>
        private void OnCurveHistogramPointChanged(object sender, CurvePointChangedEventArgs e)
        {
            switch (e.PointIndex)
            {
                case 0: _viewModel.CurveShadows = e.Value; break;
                case 1: _viewModel.CurveMidtones = e.Value; break;
                case 2: _viewModel.CurveLights = e.Value; break;
                case 3: _viewModel.CurveWhites = e.Value; break;
                case 4: _viewModel.CurveHighlights = e.Value; break;
            }
        }
    }
}
