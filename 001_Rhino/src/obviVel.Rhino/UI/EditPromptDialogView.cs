/*
 * Shows a modal prompt editor that closes with true after the save command runs and with false
 * from the close button. The name and content boxes write every edit into the view model. The view
 * model's PropertyChanged updates Name, Content and IsNameEditable on the UI thread, and a text
 * control is only rewritten when its text differs, so an edit is not echoed back into its own
 * control. The save button follows SaveCommand.CanExecute through CanExecuteChanged. Disposing the
 * dialog unsubscribes from the view model and disposes it, so the dialog owns the view model.
 */
using obviVel.Core.ViewModels;
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI;

/// <summary>
/// AI 생성 본문 전용 — 내장(Name 읽기 전용) 또는 프리셋(Name 편집 가능) 프롬프트 보기/편집 창.
/// 전체 UI를 DynamicLayout으로 한 번 구성하고 숨김/표시 전환은 하지 않는다.
/// </summary>
public class EditPromptDialogView : Dialog<bool>
{
    private readonly EditPromptViewModel _viewModel;
    private readonly TextBox _nameBox;
    private readonly TextArea _contentArea;
    private readonly Button _saveBtn;
    private readonly Button _closeBtn;

    /// <summary>
    /// 인스턴스를 생성하고 UI를 설정합니다.
    /// </summary>
    /// <param name="viewModel">뷰모델</param>
    public EditPromptDialogView(EditPromptViewModel viewModel)
    {
        _viewModel = viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        Title = Localization.Get("EditPrompt");
        Resizable = true;
        Padding = new Padding(16);
        MinimumSize = new Size(420, 300);

        var labelFont = ThemeHelper.GetSafeFont(9, FontStyle.None, "Aptos", "Apple SD Gothic Neo", "Malgun Gothic");

        _nameBox = new TextBox { Text = _viewModel.Name, Height = 24, Enabled = _viewModel.IsNameEditable };
        // Each keystroke goes straight to the view model, and the PropertyChanged that comes back
        // is ignored because the text already matches.
        _nameBox.TextChanged += (_, _) => _viewModel.Name = _nameBox.Text;

        _contentArea = new TextArea { Text = _viewModel.Content, Width = 0, Height = 200 };
        _contentArea.Font = new Font(SystemFont.Default, 9);
        // Same one-way push as the name box. The area is added below with both scale flags, so it
        // is the row that grows when the window is resized.
        _contentArea.TextChanged += (_, _) => _viewModel.Content = _contentArea.Text;

        _saveBtn = new Button { Text = Localization.Get("Save"), Height = 28 };
        // Sets only the starting state; later changes arrive through the CanExecuteChanged handler
        // below.
        _saveBtn.Enabled = _viewModel.SaveCommand.CanExecute(null);
        _saveBtn.Click += (_, _) =>
        {
            // Checked again so that a click while saving is not allowed can never close the dialog
            // with true without saving.
            if (!_viewModel.SaveCommand.CanExecute(null)) return;
            _viewModel.SaveCommand.Execute(null);
            Close(true);
        };
        // The event may be raised off the UI thread, so the Enabled update goes through
        // Application.Instance.Invoke.
        _viewModel.SaveCommand.CanExecuteChanged += (_, _) =>
            Application.Instance.Invoke(() => _saveBtn.Enabled = _viewModel.SaveCommand.CanExecute(null));

        _closeBtn = new Button { Text = Localization.Get("Close"), Height = 28 };
        _closeBtn.Click += (_, _) => Close(false);

        var layout = new DynamicLayout { Spacing = new Size(5, 6) };
        layout.AddRow(new Label { Text = Localization.Get("PromptName"), Font = labelFont });
        layout.AddRow(_nameBox);
        layout.AddRow(new Label { Text = Localization.Get("Prompt"), Font = labelFont });
        layout.Add(_contentArea, true, true);

        var rightButtons = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Items = { _saveBtn, _closeBtn },
        };
        layout.AddRow(rightButtons);
        Content = layout;

        // Enter and Escape trigger these buttons, so they run the same save and close handlers as
        // a mouse click.
        DefaultButton = _saveBtn;
        AbortButton = _closeBtn;
    }

    private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Application.Instance.Invoke(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(EditPromptViewModel.Name):
                    if (_nameBox.Text != _viewModel.Name) _nameBox.Text = _viewModel.Name;
                    break;
                case nameof(EditPromptViewModel.Content):
                    if (_contentArea.Text != _viewModel.Content) _contentArea.Text = _viewModel.Content;
                    break;
                case nameof(EditPromptViewModel.IsNameEditable):
                    _nameBox.Enabled = _viewModel.IsNameEditable;
                    break;
            }
        });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The handler is detached before the view model is disposed, so a late notification
            // cannot reach controls that are being torn down.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Dispose();
        }

        base.Dispose(disposing);
    }
}
