/*
 * Builds the collapsible Input panel, with two dropdowns for viewport and display mode and three
 * toggles for edges, depth and ID pass, backed by MainPanelViewModel and its Viewport section.
 * Data moves both ways: ViewBinder callbacks push view-model values into the controls, and the
 * handlers attached in WireControlEvents push user changes back. Each handler returns early while
 * the binder feeding its control reports IsApplying, so changes made during that time are not
 * written to the view model. Dropdown entries are matched to view-model strings through
 * SelectDropDownValue, and both binders are disposed with the panel.
 */
using System.Linq;
using obviVel.Core.ViewModels;
using obviVel.Rhino.UI.Bindings;
using obviVel.Rhino.UI.Controls;
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI.Sections;

/// <summary>
/// Collapsible Input section with Viewport, DisplayMode, and Edges / ZDepth / IDPass toggles.
/// </summary>
internal sealed class InputExpanderControl : Panel
{
    /// <summary>
    /// The toggles bind to the main view model, and the dropdowns bind to its Viewport section,
    /// which is read once in the constructor.
    /// </summary>
    private readonly MainPanelViewModel _viewModel;
    private readonly ViewportSectionViewModel _viewport;
    /// <summary>
    /// There is one binder per source object, and each handler checks the IsApplying of the binder
    /// that feeds its own control.
    /// </summary>
    private readonly ViewBinder _mainBinder;
    private readonly ViewBinder _viewportBinder;
    private readonly DropDown _viewportDropDown;
    private readonly DropDown _displayModeDropDown;
    private readonly CustomToggle _edgesToggle;
    private readonly CustomToggle _depthToggle;
    private readonly CustomToggle _idPassToggle;

    public InputExpanderControl(MainPanelViewModel viewModel, Font subHeaderFont)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(subHeaderFont);

        _viewModel = viewModel;
        _viewport = viewModel.Viewport;

        // These are the starting lists. The Viewports and DisplayModes bindings later replace
        // these DataStores and select the current value again.
        _viewportDropDown = new DropDown { DataStore = _viewport.Viewports };
        _displayModeDropDown = new DropDown { DataStore = _viewport.DisplayModes };
        _edgesToggle = new CustomToggle(_viewModel.UseEdges);
        _depthToggle = new CustomToggle(_viewModel.UseDepth);
        _idPassToggle = new CustomToggle(_viewModel.UseIdPass);

        var layout = new DynamicLayout
        {
            Spacing = new Size(2, 2),
            Padding = new Padding(2, 2)
        };

        var viewportRow = new DynamicLayout { Spacing = new Size(5, 0) };
        viewportRow.BeginHorizontal();
        // The same fixed 115 label width on every row lines up the dropdowns and the toggle
        // caption in one column.
        viewportRow.Add(new Label
        {
            Text = Localization.Get("Viewport") + " : ",
            Width = 115,
            VerticalAlignment = VerticalAlignment.Center
        });
        viewportRow.Add(_viewportDropDown, true);
        viewportRow.EndHorizontal();
        layout.AddRow(viewportRow);

        var displayModeRow = new DynamicLayout { Spacing = new Size(5, 0) };
        displayModeRow.BeginHorizontal();
        displayModeRow.Add(new Label
        {
            Text = Localization.Get("DisplayMode") + " : ",
            Width = 115,
            VerticalAlignment = VerticalAlignment.Center
        });
        displayModeRow.Add(_displayModeDropDown, true);
        displayModeRow.EndHorizontal();
        layout.AddRow(displayModeRow);

        var toggleRow = new DynamicLayout { Spacing = new Size(5, 0) };
        toggleRow.BeginHorizontal();
        toggleRow.Add(new Label
        {
            Text = Localization.Get("GeometryControl"),
            Width = 115,
            VerticalAlignment = VerticalAlignment.Center
        });
        // A null control with scaling on fills the rest of the row, so the caption stays at the
        // left.
        toggleRow.Add(null, true);
        toggleRow.EndHorizontal();
        layout.AddRow(toggleRow);

        var togglesTable = new TableLayout
        {
            Spacing = new Size(2, 0),
            Rows =
            {
                new TableRow(
                    new TableCell(TogglePair(Localization.Get("Edges"), _edgesToggle), true),
                    new TableCell(TogglePair(Localization.Get("ZDepth"), _depthToggle), true),
                    new TableCell(TogglePair(Localization.Get("IDPass"), _idPassToggle), true)
                )
            }
        };

        var togglesGroupBox = new GroupBox
        {
            Content = new Panel { Padding = Padding.Empty, Content = togglesTable },
            Enabled = true,
            Visible = true
        };
        layout.AddRow(togglesGroupBox);

        Content = new Expander
        {
            Header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Padding = new Padding(2),
                Items =
                {
                    new Label { Text = Localization.Get("Input"), Font = subHeaderFont, VerticalAlignment = VerticalAlignment.Center }
                }
            },
            Content = layout,
            Expanded = true
        };

        WireControlEvents();

        _mainBinder = new ViewBinder(_viewModel);
        _mainBinder
            .Bind(() => _viewModel.UseEdges, v => _edgesToggle.Checked = v)
            .Bind(() => _viewModel.UseDepth, v => _depthToggle.Checked = v)
            .Bind(() => _viewModel.UseIdPass, v => _idPassToggle.Checked = v);

        _viewportBinder = new ViewBinder(_viewport);
        _viewportBinder
            .Bind(() => _viewport.Viewports, vps => {
                // After the list is replaced, SelectedViewport is looked up in the new list so the
                // dropdown shows it if it is present.
                _viewportDropDown.DataStore = vps;
                SelectDropDownValue(_viewportDropDown, _viewport.SelectedViewport);
            })
            .Bind(() => _viewport.SelectedViewport, v => SelectDropDownValue(_viewportDropDown, v))
            .Bind(() => _viewport.DisplayModes, dms => {
                _displayModeDropDown.DataStore = dms;
                SelectDropDownValue(_displayModeDropDown, _viewport.SelectedDisplayMode);
            })
            .Bind(() => _viewport.SelectedDisplayMode, v => SelectDropDownValue(_displayModeDropDown, v));
    }

    private void WireControlEvents()
    {
        // Each mouse press on the viewport dropdown runs RefreshViewportsCommand with a null
        // parameter. A changed list reaches the control through the Viewports binding.
        _viewportDropDown.MouseDown += (_, _) => _viewport.RefreshViewportsCommand.Execute(null);
        _viewportDropDown.SelectedIndexChanged += (_, _) =>
        {
            // While _viewportBinder reports IsApplying, the selection change is not copied to
            // SelectedViewport.
            if (_viewportBinder.IsApplying) return;
            // Only string values are written, so a null SelectedValue (no selection) is ignored.
            if (_viewportDropDown.SelectedValue is string value)
                _viewport.SelectedViewport = value;
        };

        _displayModeDropDown.SelectedIndexChanged += (_, _) =>
        {
            if (_viewportBinder.IsApplying) return;
            if (_displayModeDropDown.SelectedValue is string value)
                _viewport.SelectedDisplayMode = value;
        };

        // Each toggle copies its Checked state to the matching view-model flag, unless _mainBinder
        // reports IsApplying.
        _edgesToggle.CheckedChanged += (_, _) => {
            if (_mainBinder.IsApplying) return;
            _viewModel.UseEdges = _edgesToggle.Checked;
        };
        _depthToggle.CheckedChanged += (_, _) => {
            if (_mainBinder.IsApplying) return;
            _viewModel.UseDepth = _depthToggle.Checked;
        };
        _idPassToggle.CheckedChanged += (_, _) => {
            if (_mainBinder.IsApplying) return;
            _viewModel.UseIdPass = _idPassToggle.Checked;
        };
    }

    /// <summary>
    /// Builds one horizontal pair with the label first and the toggle second, centred vertically.
    /// It is used for each of the three table cells.
    /// </summary>
    private static StackLayout TogglePair(string labelText, CustomToggle toggle)
    {
        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                new Label { Text = labelText },
                toggle
            }
        };
    }

    private static void SelectDropDownValue(DropDown dropDown, string value)
    {
        // A null or empty value returns at once and leaves the current selection untouched rather
        // than clearing it.
        if (string.IsNullOrEmpty(value)) return;
        for (var i = 0; i < dropDown.DataStore.Count(); i++)
        {
            // Items are compared by ToString and the first match wins. With DataStore ["Top",
            // "Perspective"] and value "Perspective", index 1 is selected. If nothing matches,
            // SelectedIndex is left as it was.
            if (dropDown.DataStore.ElementAt(i)?.ToString() == value)
            {
                dropDown.SelectedIndex = i;
                return;
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Both binders are disposed only on explicit disposal, before the base panel.
            _mainBinder.Dispose();
            _viewportBinder.Dispose();
        }
        base.Dispose(disposing);
    }
}
