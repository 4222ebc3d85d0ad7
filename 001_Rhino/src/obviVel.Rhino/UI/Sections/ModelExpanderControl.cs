/*
 * Builds the collapsible Model panel, with one dropdown listing the DisplayName of each entry in
 * AvailableModels and kept in step with SelectedModel. Each DataStore is built from
 * AvailableModels in its own order, so dropdown positions map one-to-one to list indexes. User
 * picks are written back by index, while binder callbacks rebuild the list or select again by
 * model Id. The handler skips writes while the binder reports IsApplying.
 */
using System.Linq;
using obviVel.Core.Models;
using obviVel.Core.ViewModels;
using obviVel.Rhino.UI.Bindings;
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI.Sections;

/// <summary>
/// Collapsible Model section with a dropdown for model selection.
/// </summary>
internal sealed class ModelExpanderControl : Panel
{
    private readonly MainPanelViewModel _viewModel;
    private readonly ViewBinder _binder;
    private readonly DropDown _modelDropDown;

    public ModelExpanderControl(MainPanelViewModel viewModel, Font subHeaderFont)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(subHeaderFont);

        _viewModel = viewModel;

        _modelDropDown = new DropDown
        {
            DataStore = _viewModel.AvailableModels.Select(m => m.DisplayName).ToList()
        };

        var layout = new DynamicLayout
        {
            Spacing = new Size(2, 2),
            Padding = new Padding(2, 2)
        };

        var modelRow = new DynamicLayout { Spacing = new Size(5, 0) };
        modelRow.BeginHorizontal();
        modelRow.Add(new Label
        {
            Text = Localization.Get("Model") + " : ",
            Width = 115,
            VerticalAlignment = VerticalAlignment.Center
        });
        modelRow.Add(_modelDropDown, true);
        modelRow.EndHorizontal();
        layout.AddRow(modelRow);

        Content = new Expander
        {
            Header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Padding = new Padding(2),
                Items =
                {
                    new Label { Text = Localization.Get("Model"), Font = subHeaderFont, VerticalAlignment = VerticalAlignment.Center }
                }
            },
            Content = layout,
            Expanded = true
        };

        _binder = new ViewBinder(_viewModel);

        _modelDropDown.SelectedIndexChanged += (_, _) =>
        {
            if (_binder.IsApplying) return;
            // The index is range-checked against AvailableModels, so -1 (no selection) or any
            // out-of-range index leaves SelectedModel unchanged.
            var index = _modelDropDown.SelectedIndex;
            if (index >= 0 && index < _viewModel.AvailableModels.Count)
                _viewModel.SelectedModel = _viewModel.AvailableModels[index];
        };

        // A change to AvailableModels rebuilds the whole list, and a change to SelectedModel only
        // moves the selection.
        _binder.Bind(() => _viewModel.AvailableModels, _ => RefreshModelDropDown());
        _binder.Bind(() => _viewModel.SelectedModel, _ => UpdateSelectedIndex());

        // This explicit call sets the list and the starting selection when the panel is built.
        RefreshModelDropDown();
    }

    private void RefreshModelDropDown()
    {
        // The list is rebuilt in AvailableModels order, which keeps each dropdown index equal to
        // the model index used by the selection handler.
        _modelDropDown.DataStore = _viewModel.AvailableModels.Select(m => m.DisplayName).ToList();
        UpdateSelectedIndex();
    }

    private void UpdateSelectedIndex()
    {
        for (var i = 0; i < _viewModel.AvailableModels.Count; i++)
        {
            // Models are matched by Id. With models [A id 1, B id 2] and SelectedModel id 2, the
            // loop sets index 1.
            if (_viewModel.AvailableModels[i].Id == _viewModel.SelectedModel.Id)
            {
                _modelDropDown.SelectedIndex = i;
                return;
            }
        }
        // If no model has the selected Id, the dropdown selection is cleared.
        _modelDropDown.SelectedIndex = -1;
    }

    protected override void Dispose(bool disposing)
    {
        // The binder is disposed only on explicit disposal, before the base panel.
        if (disposing) _binder.Dispose();
        base.Dispose(disposing);
    }
}
