/*
 * Builds a fixed-size waiting window with a spinning indicator above the view model's message,
 * using the current dark or light panel background. The title and message are read once in the
 * constructor and nothing subscribes to the view model, so later changes to it are not shown. The
 * window owns the view model and disposes it with itself.
 */
using obviVel.Core.ViewModels;
using obviVel.Rhino.UI.Controls;
using Eto.Forms;

namespace obviVel.Rhino.UI;

/// <summary>
/// 이미지 생성 대기 중 팝업 — 불변 구성 + TableLayout으로 수직 중앙 정렬
/// </summary>
public sealed class GeneratingPopupView : Eto.Forms.Form
{
    private readonly GeneratingPopupViewModel _viewModel;

    /// <summary>
    /// GeneratingPopupView 생성자
    /// </summary>
    public GeneratingPopupView(GeneratingPopupViewModel viewModel)
    {
        _viewModel = viewModel;

        Title = viewModel.Title;
        Resizable = false;
        Maximizable = false;
        Minimizable = false;
        ShowInTaskbar = false;
        // The window is 300 by 160 and cannot be resized, so the centring rows below only share
        // out this fixed height.
        ClientSize = new Eto.Drawing.Size(300, 160);

        BackgroundColor = ThemePalette.PanelBackground(ThemeHelper.IsDarkMode);

        // Content panel
        var spinner = new CircularSpinner();

        var messageLabel = new Eto.Forms.Label
        {
            Text = viewModel.Message,
            TextAlignment = TextAlignment.Center,
            TextColor = Eto.Drawing.Color.FromRgb(0x0078D4),
        };

        var contentPanel = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 12,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Items = { spinner, messageLabel },
        };

        // TableLayout으로 완전한 수직 중앙 정렬 확보
        var root = new TableLayout();
        root.Padding = new Eto.Drawing.Padding(16);
        // The empty scaled rows above and below split the leftover height equally, which keeps the
        // unscaled middle row with the spinner and message vertically centred.
        root.Rows.Add(new TableRow(new TableCell(new Panel(), scaleWidth: true)) { ScaleHeight = true });
        root.Rows.Add(new TableRow(new TableCell(contentPanel, scaleWidth: true)));
        root.Rows.Add(new TableRow(new TableCell(new Panel(), scaleWidth: true)) { ScaleHeight = true });

        Content = root;
    }

    protected override void Dispose(bool disposing)
    {
        // The view model is disposed here because it belongs to the window.
        if (disposing) _viewModel.Dispose();
        base.Dispose(disposing);
    }
}
