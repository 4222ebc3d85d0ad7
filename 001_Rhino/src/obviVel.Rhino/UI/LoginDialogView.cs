/*
 * Collects an email and password into a LoginViewModel. The dialog closes with true when the view
 * model raises LoginSucceeded and with false from the cancel button. The text boxes write each
 * change into the view model. View-model property changes come back on the UI thread to switch the
 * busy state, show a localized error and update the fields. The view model asks for the sign-up
 * page through OpenUrlRequested, and the dialog hands that URL to the OS shell. Disposing removes
 * all three subscriptions and disposes the view model.
 */
using obviVel.Core.Services;
using obviVel.Core.ViewModels;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace obviVel.Rhino.UI;

/// <summary>
/// 이메일/비밀번호로 로그인하는 다이얼로그 창 (SignUp 링크 포함).
/// </summary>
public class LoginDialogView : Dialog<bool>
{
    private readonly LoginViewModel _viewModel;
    private readonly TextBox _emailBox;
    private readonly PasswordBox _passwordBox;
    private readonly Label _errorLabel;
    private readonly Button _loginBtn;
    private readonly LinkButton _signupLink;
    private readonly Button _cancelBtn;

    /// <summary>
    /// 인스턴스를 생성하고 UI를 설정합니다.
    /// </summary>
    /// <param name="viewModel">뷰모델</param>
    public LoginDialogView(LoginViewModel viewModel)
    {
        _viewModel = viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.LoginSucceeded += OnLoginSucceeded;
        _viewModel.OpenUrlRequested += OnOpenUrlRequested;

        Title = Localization.Get("LoginDialogTitle");
        Resizable = true;
        Padding = new Eto.Drawing.Padding(20);
        MinimumSize = new Eto.Drawing.Size(320, 0);

        var titleFont = ThemeHelper.GetSafeFont(11, FontStyle.Bold, "Aptos", "Apple SD Gothic Neo", "Malgun Gothic");
        var labelFont = ThemeHelper.GetSafeFont(9, FontStyle.None, "Aptos", "Apple SD Gothic Neo", "Malgun Gothic");

        _emailBox = new TextBox { Text = _viewModel.Email, PlaceholderText = "you@example.com", Height = 24 };
        _emailBox.TextChanged += (_, _) => _viewModel.Email = _emailBox.Text;

        _passwordBox = new PasswordBox { Height = 24 };
        // Unlike the email box, this box does not start from the view model's value; only its
        // changes flow into the view model.
        _passwordBox.TextChanged += (_, _) => _viewModel.Password = _passwordBox.Text;

        // 두 줄 높이를 미리 확보해 오류 표시 시 레이아웃이 밀리지 않도록 함.
        _errorLabel = new Label
        {
            TextColor = Colors.Red,
            Font = labelFont,
            Text = "",
            Visible = true,
            Wrap = WrapMode.Word,
            Height = (int)Math.Ceiling(labelFont.LineHeight * 2) + 2,
        };

        _loginBtn = new Button { Text = Localization.Get("LoginAction"), Height = 32 };
        // The click does not check CanExecute first. A second login during a running one is
        // prevented only by disabling the button while IsLoading is true.
        _loginBtn.Click += (_, _) => _viewModel.LoginCommand.Execute(null);

        _signupLink = new LinkButton { Text = "SignUp", TextColor = Color.FromArgb(30, 136, 229, 255), Font = labelFont };
        _signupLink.Click += (_, _) => _viewModel.OpenSignupCommand.Execute(null);

        _cancelBtn = new Button { Text = Localization.Get("Cancel"), Height = 32 };
        _cancelBtn.Click += (_, _) => Close(false);

        var layout = new DynamicLayout { Spacing = new Eto.Drawing.Size(5, 8) };
        layout.AddRow(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Items = { new Label { Text = Localization.Get("LoginDialogTitle"), Font = titleFont } },
        });
        layout.AddRow(new Label { Text = Localization.Get("LoginDialogEmail"), Font = labelFont });
        layout.AddRow(_emailBox);
        layout.AddRow(new Label { Text = Localization.Get("LoginDialogPassword"), Font = labelFont });
        layout.AddRow(_passwordBox);
        // The error row is always visible and has a fixed two-line height, so changing its text
        // does not move the buttons below it.
        layout.AddRow(_errorLabel);

        layout.AddRow(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Items = { _signupLink },
        });

        var buttons = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Items = { new StackLayoutItem(_loginBtn, true), new StackLayoutItem(_cancelBtn, true) },
        };
        layout.AddRow(buttons);

        Content = layout;
        DefaultButton = _loginBtn;
        AbortButton = _cancelBtn;
    }

    private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Application.Instance.Invoke(() =>
        {
            switch (e.PropertyName)
            {
                // While loading, the inputs and the login button are disabled and the button shows
                // the in-progress text. All of these go back to normal when IsLoading turns false.
                case nameof(LoginViewModel.IsLoading):
                    _loginBtn.Enabled = !_viewModel.IsLoading;
                    _loginBtn.Text = _viewModel.IsLoading
                        ? Localization.Get("LoginInProgress")
                        : Localization.Get("LoginAction");
                    _emailBox.Enabled = !_viewModel.IsLoading;
                    _passwordBox.Enabled = !_viewModel.IsLoading;
                    break;
                case nameof(LoginViewModel.ErrorKind):
                    // A kind without a resource key resolves to an empty string, which clears the
                    // label instead of hiding it.
                    _errorLabel.Text = ResolveErrorText(_viewModel.ErrorKind);
                    break;
                case nameof(LoginViewModel.Email):
                    // Written only when the values differ, so typing in the box does not loop back
                    // into the box. Password below follows the same rule.
                    if (_emailBox.Text != _viewModel.Email) _emailBox.Text = _viewModel.Email;
                    break;
                case nameof(LoginViewModel.Password):
                    if (_passwordBox.Text != _viewModel.Password) _passwordBox.Text = _viewModel.Password;
                    break;
            }
        });
    }

    private static string ResolveErrorText(LoginErrorKind kind)
    {
        var key = LoginErrorMessage.ResourceKey(kind);
        // A null key means the kind has no message to show. For example, the None kind gives an
        // empty string when LoginErrorMessage maps it to null.
        return key == null ? "" : Localization.Get(key);
    }

    /// <summary>
    /// The event may come from the login's background work, so the close is sent to the UI thread.
    /// </summary>
    private void OnLoginSucceeded()
    {
        Application.Instance.Invoke(() =>
        {
            Close(true);
        });
    }

    private void OnOpenUrlRequested(string url)
    {
        try
        {
            // UseShellExecute makes the OS open the URL with its default handler rather than run
            // it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // Any failure is shown with the exception message inserted into the localized format,
            // and the dialog stays open.
            MessageBox.Show(string.Format(Localization.Get("OpenWebPageError"), ex.Message), MessageBoxType.Information);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // All three subscriptions made in the constructor are removed before the view model is
            // disposed.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.LoginSucceeded -= OnLoginSucceeded;
            _viewModel.OpenUrlRequested -= OnOpenUrlRequested;
            _viewModel.Dispose();
        }

        base.Dispose(disposing);
    }
}
