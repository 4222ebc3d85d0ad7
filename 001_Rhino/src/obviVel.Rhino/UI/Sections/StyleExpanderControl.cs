/*
 * Builds the style section of a panel: three preset dropdowns, a read-only combined style prompt,
 * a reference image gallery, an editable prompt with preset and eyedropper actions, and a
 * translation toggle, all inside an expander. Two ViewBinder instances push view-model values into
 * the controls. Control events write back to the view model unless the matching binder is
 * currently applying a value, which keeps updates from echoing back and forth. Preset dropdowns
 * are filled from observable collections and refilled on the UI thread whenever those collections
 * change. Dispose detaches the view-model, gallery and collection handlers and disposes both
 * binders.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq.Expressions;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.ViewModels;
using obviVel.Rhino.UI.Bindings;
using obviVel.Rhino.UI.Controls;
using Eto.Drawing;
using Eto.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace obviVel.Rhino.UI.Sections;

/// <summary>
/// Style expander view. Holds the Category / Scene / StyleType dropdowns,
/// prompt display, reference gallery, user prompt area, translation toggle,
/// preset list / import / add / eyedropper actions, and pushes values into
/// <see cref="MainPanelViewModel"/> via <see cref="ViewBinder"/> while
/// listening to its property/command events.
/// </summary>
internal sealed class StyleExpanderControl : Panel
{
    private readonly IServiceProvider _services;
    private readonly MainPanelViewModel _viewModel;
    private readonly StylePresetSelectionsViewModel _presets;
    private readonly ViewBinder _mainBinder;
    private readonly ViewBinder _presetsBinder;
    private readonly DropDown _categoryDropDown;
    private readonly DropDown _sceneDropDown;
    private readonly DropDown _styleTypeDropDown;
    private readonly TextArea _stylePromptDisplay;
    private readonly TextArea _userPromptArea;
    private readonly CustomToggle _translationToggle;
    private readonly ReferenceGalleryControl _referenceGallery;
    /// <summary>
    /// Each dropdown's collection subscription is recorded here with its exact handler delegate,
    /// because local functions cannot be unsubscribed later without that reference; Dispose walks
    /// this list.
    /// </summary>
    private readonly List<(ObservableCollection<StylePresetItem> Source, NotifyCollectionChangedEventHandler Handler)> _presetCollectionHandlers = new();

    public StyleExpanderControl(
        IServiceProvider services,
        MainPanelViewModel viewModel,
        Font subHeaderFont,
        Font normalFont)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(subHeaderFont);
        ArgumentNullException.ThrowIfNull(normalFont);

        _services = services;
        _viewModel = viewModel;
        // The preset selections object is read once from the view model, and all three dropdowns
        // and the second binder work against this cached instance.
        _presets = viewModel.Presets;
        _categoryDropDown = new DropDown();
        _sceneDropDown = new DropDown();
        _styleTypeDropDown = new DropDown();
        _stylePromptDisplay = new TextArea
        {
            ReadOnly = true,
            Height = 64,
            Text = _presets.CombinedStylePrompt,
            Font = new Font(SystemFont.Default, 8f),
            Wrap = true,
            Width = 0
        };
        _referenceGallery = new ReferenceGalleryControl(_viewModel.References);
        _userPromptArea = new TextArea { Height = 75, Width = 0 };
        _translationToggle = new CustomToggle(_viewModel.EnableTranslation);

        // Colors are applied before layout so the text areas and gallery start with theme colors;
        // the same method is public so it can be called again when the theme changes.
        ApplyTheme(ThemeHelper.IsDarkMode);

        var layout = new DynamicLayout
        {
            Spacing = new Size(2, 2),
            Padding = new Padding(2, 2)
        };

        var categoryRow = new DynamicLayout { Spacing = new Size(5, 0) };
        categoryRow.BeginHorizontal();
        categoryRow.Add(new Label { Text = Localization.Get("Category") + " : ", Width = 115, VerticalAlignment = VerticalAlignment.Center });
        categoryRow.Add(_categoryDropDown, xscale: true);
        categoryRow.EndHorizontal();
        layout.AddRow(categoryRow);

        var sceneRow = new DynamicLayout { Spacing = new Size(5, 0) };
        sceneRow.BeginHorizontal();
        sceneRow.Add(new Label { Text = Localization.Get("Scene") + " : ", Width = 115, VerticalAlignment = VerticalAlignment.Center });
        sceneRow.Add(_sceneDropDown, xscale: true);
        sceneRow.EndHorizontal();
        layout.AddRow(sceneRow);

        var styleTypeRow = new DynamicLayout { Spacing = new Size(5, 0) };
        styleTypeRow.BeginHorizontal();
        styleTypeRow.Add(new Label { Text = Localization.Get("StyleType") + " : ", Width = 115, VerticalAlignment = VerticalAlignment.Center });
        styleTypeRow.Add(_styleTypeDropDown, xscale: true);
        styleTypeRow.EndHorizontal();
        layout.AddRow(styleTypeRow);

        layout.Add(_stylePromptDisplay, xscale: true, yscale: false);

        var addReferenceButton = RoundedButton.CreateIconButton("plus", Localization.Get("AddReference"), width: 26, height: 24);
        addReferenceButton.Click += OnAddReferenceClicked;
        var removeReferenceButton = RoundedButton.CreateIconButton("minus", Localization.Get("RemoveReference"), width: 26, height: 24);
        removeReferenceButton.Click += OnRemoveReferenceClicked;
        layout.AddRow(CreateHeaderRow(Localization.Get("ReferenceImages"), normalFont, addReferenceButton, removeReferenceButton));
        layout.Add(_referenceGallery, xscale: true, yscale: false);

        var showListBtn = RoundedButton.CreateIconButton("prompt-list", Localization.Get("PromptListTooltip"), width: 24, height: 22);
        showListBtn.Click += OnShowPromptListClicked;
        var importPromptButton = RoundedButton.CreateIconButton("prompt-import", Localization.Get("ImportPromptTooltip"), width: 24, height: 22);
        importPromptButton.Click += OnImportPromptClicked;
        var addPromptPresetButton = RoundedButton.CreateIconButton("prompt-add", Localization.Get("AddPromptTooltip"), width: 24, height: 22);
        addPromptPresetButton.Click += OnAddPromptPresetClicked;
        var eyedropperButton = RoundedButton.CreateIconButton("eyedropper", Localization.Get("EyedropperTooltip"), width: 26, height: 22);
        eyedropperButton.Click += OnEyedropperClicked;
        layout.AddRow(CreateHeaderRow(
            Localization.Get("Prompt"),
            normalFont,
            showListBtn,
            importPromptButton,
            addPromptPresetButton,
            eyedropperButton));

        layout.Add(_userPromptArea, xscale: true, yscale: true);
        layout.AddRow(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                new Label { Text = Localization.Get("EnableTranslation"), Font = normalFont },
                _translationToggle
            }
        });
        layout.AddRow(null);

        var expander = new Expander
        {
            Header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Padding = new Padding(2),
                Items = { new Label { Text = Localization.Get("Style"), Font = subHeaderFont, VerticalAlignment = VerticalAlignment.Center } }
            },
            Content = layout,
            Expanded = true
        };
        Content = expander;

        // The dropdowns and prompt handlers are wired before the binders are created. Their change
        // handlers read the binders' IsApplying only when an event actually fires, which happens
        // after construction.
        WireDropDowns();
        WirePromptControls();

        _referenceGallery.ImageReferenceDoubleClicked += OnReferenceImageDoubleClicked;
        // The eyedropper result arrives as an event on the view model, so this subscription must
        // be removed in Dispose or the view model keeps this control reachable.
        _viewModel.EyedropperColorPicked += OnEyedropperColorPicked;

        _mainBinder = new ViewBinder(_viewModel);
        _mainBinder
            .Bind<string>(() => _viewModel.UserPrompt, v =>
            {
                // Text is only replaced when it differs, so applying an unchanged value does not
                // reset the text area or raise another TextChanged.
                if (_userPromptArea.Text != v)
                {
                    _userPromptArea.Text = v;
                }
            })
            .Bind<bool>(() => _viewModel.EnableTranslation, v =>
            {
                _translationToggle.Checked = v;
            });

        _presetsBinder = new ViewBinder(_presets);
        _presetsBinder
            .Bind<StylePresetItem?>(() => _presets.SelectedCategory, v => SyncSelection(_categoryDropDown, _presets.Categories, v))
            .Bind<StylePresetItem?>(() => _presets.SelectedScene, v => SyncSelection(_sceneDropDown, _presets.Scenes, v))
            .Bind<StylePresetItem?>(() => _presets.SelectedStyle, v => SyncSelection(_styleTypeDropDown, _presets.Styles, v))
            .Bind<string>(() => _presets.CombinedStylePrompt, v =>
            {
                // The read-only prompt display is updated only on a real change, mirroring the
                // user prompt binding above.
                if (_stylePromptDisplay.Text != v)
                {
                    _stylePromptDisplay.Text = v;
                }
            });
    }

    /// <summary>
    /// Builds a single header row: a bold section label on the left, the supplied
    /// action controls packed to the right (no expand). Used for the "Reference
    /// images" and "Prompt" headers via <see cref="DynamicLayout.AddRow"/>.
    /// </summary>
    private static TableLayout CreateHeaderRow(string labelText, Font font, params Control[] actions)
    {
        var row = new TableRow(
            new TableCell(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Label { Text = labelText, Font = font, VerticalAlignment = VerticalAlignment.Center }
                }
            }, scaleWidth: true));
        // Each action control gets its own non-scaling cell, so the label cell, which does scale,
        // absorbs all spare width.
        foreach (var action in actions)
        {
            row.Cells.Add(new TableCell(action, scaleWidth: false));
        }

        return new TableLayout(row) { Spacing = new Size(2, 0) };
    }

    public void ApplyTheme(bool dark)
    {
        BackgroundColor = ThemePalette.PanelBackground(dark);

        _stylePromptDisplay.BackgroundColor = ThemePalette.InputBackground(dark);
        _stylePromptDisplay.TextColor = ThemePalette.MutedText(dark);
        _userPromptArea.BackgroundColor = ThemePalette.InputBackground(dark);
        _userPromptArea.TextColor = ThemePalette.PrimaryText(dark);
        _referenceGallery.ApplyTheme(dark);
        // The custom toggle paints itself, so it is invalidated to redraw with the new palette,
        // and then the whole content tree is invalidated as well.
        _translationToggle.Invalidate();
        ThemeHelper.InvalidateVisualTree(Content);
    }

    private void WireDropDowns()
    {
        // Each dropdown receives its source collection plus a getter and setter for the matching
        // selection, so one helper serves Category, Scene and StyleType alike.
        BindPresetDropDown(_categoryDropDown, _presets.Categories, () => _presets.SelectedCategory, p => _presets.SelectedCategory = p);
        BindPresetDropDown(_sceneDropDown, _presets.Scenes, () => _presets.SelectedScene, p => _presets.SelectedScene = p);
        BindPresetDropDown(_styleTypeDropDown, _presets.Styles, () => _presets.SelectedStyle, p => _presets.SelectedStyle = p);
    }

    private void WirePromptControls()
    {
        // Typing writes the text into UserPrompt. While the main binder is pushing a value into
        // the text area, the guard skips that write so the view model is not set back to the value
        // it just sent.
        _userPromptArea.TextChanged += (_, _) =>
        {
            if (_mainBinder.IsApplying)
            {
                return;
            }
            _viewModel.UserPrompt = _userPromptArea.Text;
        };
        // The same guard applies to the toggle, so a binder-driven change to Checked is not
        // written back to EnableTranslation.
        _translationToggle.CheckedChanged += (_, _) =>
        {
            if (_mainBinder.IsApplying)
            {
                return;
            }
            _viewModel.EnableTranslation = _translationToggle.Checked;
        };
    }

    private void BindPresetDropDown(
        DropDown dropDown,
        ObservableCollection<StylePresetItem> source,
        Func<StylePresetItem?> getSelected,
        Action<StylePresetItem?> setSelected)
    {
        // Rebuilds the dropdown items as preset labels, in collection order, so a dropdown index
        // equals an index into source. It then reselects the current preset by Id.
        void RepopulateFromCollection()
        {
            // Repopulation is queued on the UI thread and may run after the control has been
            // disposed; in that case it does nothing.
            if (IsDisposed)
            {
                return;
            }
            dropDown.DataStore = source.Select(p => p.Label).ToList();
            SyncSelection(dropDown, source, getSelected());
            // If the collection became empty while a preset is still selected, the selection is
            // cleared so the view model does not hold a preset that is no longer listed.
            if (source.Count == 0 && getSelected() is not null)
            {
                setSelected(null);
            }
        }

        // Collection changes are queued with AsyncInvoke instead of being handled inline, so the
        // refill always runs on the UI thread, after the change has finished.
        void OnCollectionChanged(object? _, NotifyCollectionChangedEventArgs __) => Application.Instance.AsyncInvoke(RepopulateFromCollection);

        source.CollectionChanged += OnCollectionChanged;
        _presetCollectionHandlers.Add((source, OnCollectionChanged));
        // The initial fill runs before SelectedIndexChanged is attached below, so setting the
        // starting index does not write a selection back into the view model. At this point
        // _presetsBinder does not exist yet.
        RepopulateFromCollection();

        dropDown.SelectedIndexChanged += (_, _) =>
        {
            // Index changes caused by the presets binder applying a selection are ignored, which
            // prevents a loop between the binder and this handler.
            if (_presetsBinder.IsApplying)
            {
                return;
            }

            var idx = dropDown.SelectedIndex;
            // The index is -1 when nothing is selected. It can also be out of range when source
            // has changed but the queued repopulation has not run yet, so such indexes are
            // skipped.
            if (idx < 0 || idx >= source.Count)
            {
                return;
            }

            var preset = source[idx];
            // The setter runs only when the Id differs, so choosing the preset that is already
            // selected does not raise another selection change.
            if (getSelected()?.Id != preset.Id)
            {
                setSelected(preset);
            }
        };
    }

    /// <summary>
    /// Matches by Id, not by reference, so an equal preset from a rebuilt collection still finds
    /// its row. For example, with three items and no selection the index becomes 0; with an empty
    /// source it becomes -1; and a selected Id that is not found falls back to 0.
    /// </summary>
    private static void SyncSelection(DropDown dropDown, ObservableCollection<StylePresetItem> source, StylePresetItem? selected)
    {
        if (selected is null)
        {
            dropDown.SelectedIndex = source.Count > 0 ? 0 : -1;
            return;
        }

        for (var i = 0; i < source.Count; i++)
        {
            if (source[i].Id == selected.Id)
            {
                dropDown.SelectedIndex = i;
                return;
            }
        }

        dropDown.SelectedIndex = source.Count > 0 ? 0 : -1;
    }

    private void OnAddReferenceClicked(object? sender, EventArgs e)
    {
        // Several files may be picked, and the dialog only returns existing files; each one is
        // passed to the view model in the order the dialog returns them.
        using var dialog = new OpenFileDialog
        {
            MultiSelect = true,
            CheckFileExists = true
        };
        dialog.Filters.Add(new FileFilter("Images", ".png", ".jpg", ".jpeg"));
        if (dialog.ShowDialog(this) != DialogResult.Ok)
        {
            return;
        }
        foreach (var fileName in dialog.Filenames)
        {
            _viewModel.AddReference(fileName);
        }
    }

    private void OnRemoveReferenceClicked(object? sender, EventArgs e)
    {
        // Selected gallery items are removed first. With no selection, the last reference is
        // removed, so four references with none selected leave the first three.
        var selected = _referenceGallery.SelectedReferences;
        if (selected.Count > 0)
        {
            // ToList takes a snapshot before any removal starts, so removals do not run against
            // the sequence being enumerated.
            foreach (var reference in selected.ToList())
            {
                _viewModel.RemoveReference(reference);
            }
            _referenceGallery.ClearSelection();
        }
        else if (_viewModel.References.Count > 0)
        {
            _viewModel.RemoveReference(_viewModel.References[^1]);
        }
    }

    private void OnReferenceImageDoubleClicked(string fileName)
    {
        // Double-clicking a gallery image inserts a tag naming the file into the prompt at the
        // caret.
        InsertAtCaret($"[IMAGE: {fileName}]");
    }

    private void OnEyedropperClicked(object? sender, EventArgs e)
    {
        _viewModel.EyedropperCommand.Execute(null);
    }

    private void OnEyedropperColorPicked(string hex)
    {
        // The picked color is inserted on the UI thread through AsyncInvoke, after a check that
        // the control still exists. With a hex value of #FF0000, the fallback template produces
        // "color(#FF0000) region is".
        Application.Instance.AsyncInvoke(() =>
        {
            if (IsDisposed)
            {
                return;
            }
            var template = Localization.Get("EyedropperColor", "color({0}) region is");
            var text = string.Format(template, hex);
            InsertAtCaret(text);
        });
    }

    private void InsertAtCaret(string text)
    {
        // A caret outside the text is clamped to the end. For example, with text "abc" and caret
        // 10, inserting "X" gives "abcX" with the caret at 4. Setting Text raises TextChanged,
        // which passes the new prompt on to the view model.
        var caret = _userPromptArea.CaretIndex;
        var current = _userPromptArea.Text ?? "";
        if (caret < 0 || caret > current.Length)
        {
            caret = current.Length;
        }
        _userPromptArea.Text = current.Insert(caret, text);
        _userPromptArea.CaretIndex = caret + text.Length;
    }

    private void OnShowPromptListClicked(object? sender, EventArgs e)
    {
        // The list view model is created through ActivatorUtilities, which resolves its
        // constructor arguments from the service provider.
        var listVm = ActivatorUtilities.CreateInstance<PromptPresetListViewModel>(_services);
        // While the modal dialog is open, ApplyRequested from the list applies content right away.
        // The finally block detaches it even if the dialog throws, so this short-lived view model
        // holds no reference to the control.
        listVm.ApplyRequested += ApplyPresetContent;
        try
        {
            using var dlg = new PromptListDialogView(listVm);
            var chosen = dlg.ShowModal(this);
            // The dialog's return value is also applied, but only when it is non-empty; null or an
            // empty string leaves the prompt unchanged.
            if (!string.IsNullOrEmpty(chosen))
            {
                ApplyPresetContent(chosen);
            }
        }
        finally
        {
            listVm.ApplyRequested -= ApplyPresetContent;
        }
    }

    private void ApplyPresetContent(string content)
    {
        // Invoke runs synchronously on the UI thread, because ApplyRequested may be raised from
        // elsewhere. The text area and UserPrompt are both set, so the view model gets the content
        // directly.
        Application.Instance.Invoke(() =>
        {
            if (IsDisposed)
            {
                return;
            }
            _userPromptArea.Text = content;
            _viewModel.UserPrompt = content;
        });
    }

    private void OnImportPromptClicked(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            MultiSelect = false,
            CheckFileExists = true
        };
        dialog.Filters.Add(new FileFilter("Text", ".txt"));
        if (dialog.ShowDialog(this) != DialogResult.Ok || string.IsNullOrEmpty(dialog.FileName))
        {
            return;
        }
        try
        {
            // TrimEnd strips trailing whitespace and newlines from the file. Any read failure is
            // shown as an error message, and the prompt is left as it was.
            var content = File.ReadAllText(dialog.FileName).TrimEnd();
            _userPromptArea.Text = content;
            _viewModel.UserPrompt = content;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, MessageBoxType.Error);
        }
    }

    /// <summary>
    /// Runs as an async void event handler, so every exception from the service is caught here.
    /// ConfigureAwait(true) resumes on the UI context, so the message boxes are shown from the UI
    /// thread.
    /// </summary>
    private async void OnAddPromptPresetClicked(object? sender, EventArgs e)
    {
        var content = _userPromptArea.Text ?? "";
        // A blank prompt is not saved; the user gets an information box instead.
        if (string.IsNullOrWhiteSpace(content))
        {
            MessageBox.Show(this, Localization.Get("DetailedPromptPlaceholder"), MessageBoxType.Information);
            return;
        }
        var name = PromptInputDialog.Show(
            this,
            Localization.Get("CreateNewPromptPreset"),
            Localization.Get("PromptName"),
            "");
        // Cancelling or entering only whitespace ends here. Otherwise the name is trimmed before
        // it is saved.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        var service = _services.GetRequiredService<IPromptPresetService>();
        try
        {
            await service.CreateAsync(name.Trim(), content).ConfigureAwait(true);
        }
        catch (PromptPresetConflictException)
        {
            MessageBox.Show(this, Localization.Get("PromptAlreadyExists"), MessageBoxType.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, MessageBoxType.Error);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Handlers on the long-lived view model, the gallery and the preset collections are
            // removed, and the binders are disposed, so none of them can call back into a disposed
            // control.
            _viewModel.EyedropperColorPicked -= OnEyedropperColorPicked;
            _referenceGallery.ImageReferenceDoubleClicked -= OnReferenceImageDoubleClicked;
            foreach (var (source, handler) in _presetCollectionHandlers)
            {
                source.CollectionChanged -= handler;
            }
            _presetCollectionHandlers.Clear();
            _mainBinder.Dispose();
            _presetsBinder.Dispose();
        }
        base.Dispose(disposing);
    }
}
