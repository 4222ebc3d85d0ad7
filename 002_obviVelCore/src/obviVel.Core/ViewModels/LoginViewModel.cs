/*
 * Holds the sign-in form and runs one login at a time through IAuthService. It turns every
 * failure, whether a result without success, a cancellation or an exception, into a LoginErrorKind
 * instead of throwing. LoginCommand is disabled while IsLoading is true. Disposing cancels any
 * login still in flight.
 */
using obviVel.Core.Services;

namespace obviVel.Core.ViewModels;

// Signs in through IAuthService; the view shows the text for ErrorKind
// (LoginErrorMessage) and closes on LoginSucceeded.
public class LoginViewModel : ViewModelBase
{
    private readonly IAuthService _authService;
    private readonly IApiSettings _apiSettings;
    /// <summary>
    /// One token for the view model's whole life, cancelled only in Dispose; a login can't be
    /// cancelled separately.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private string _email;
    private string _password = "";
    private bool _isLoading;
    private LoginErrorKind _errorKind;

    public LoginViewModel(IAuthService authService, IApiSettings apiSettings)
    {
        _authService = authService;
        _apiSettings = apiSettings;
        // Prefilled with the last stored email, or empty when none is stored.
        _email = apiSettings.UserEmail ?? "";
        // Disabled while a login is running. AsyncRelayCommand re-checks this on execute, so a
        // second click does nothing.
        LoginCommand = new AsyncRelayCommand(LoginAsync, () => !_isLoading);
        OpenSignupCommand = new RelayCommand(() => OpenUrlRequested?.Invoke(SignupUrl));
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value ?? "");
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value ?? "");
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                LoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public LoginErrorKind ErrorKind
    {
        get => _errorKind;
        private set => SetProperty(ref _errorKind, value);
    }

    /// <summary>
    /// Trailing slashes are trimmed first, so a base ending in "/" still gives a single "/" before
    /// "signup".
    /// </summary>
    public string SignupUrl => _apiSettings.WebBaseUrl.TrimEnd('/') + "/signup";

    public AsyncRelayCommand LoginCommand { get; }
    public RelayCommand OpenSignupCommand { get; }

    public event Action? LoginSucceeded;
    public event Action<string>? OpenUrlRequested;

    private async Task LoginAsync()
    {
        // Checked before IsLoading is set, so no request is made. An email of only spaces fails,
        // but a password of only spaces passes.
        if (string.IsNullOrWhiteSpace(_email) || string.IsNullOrEmpty(_password))
        {
            ErrorKind = LoginErrorKind.ValidationFailed;
            return;
        }

        IsLoading = true;
        // Clears the previous error so the view doesn't show it during the new attempt.
        ErrorKind = LoginErrorKind.None;
        try
        {
            // Only the email is trimmed; the password is sent exactly as typed.
            var result = await _authService.LoginAsync(_email.Trim(), _password, _cts.Token);
            if (result.Success)
            {
                LoginSucceeded?.Invoke();
                return;
            }

            // A failed result that reports None is shown as Unknown; otherwise LoginErrorMessage
            // would give null and the view would show no text.
            ErrorKind = result.ErrorKind == LoginErrorKind.None ? LoginErrorKind.Unknown : result.ErrorKind;
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // Only a cancellation of this view model's own token reaches here, which happens after
            // Dispose. Other cancellations, such as an HttpClient timeout surfacing as
            // TaskCanceledException, fall through and become Timeout.
            ErrorKind = LoginErrorKind.Canceled;
        }
#pragma warning disable CA1031 // every failure ends as a message in the dialog
        catch (Exception ex)
        {
            ErrorKind = ex switch
            {
                HttpRequestException => LoginErrorKind.NetworkError,
                TimeoutException or OperationCanceledException => LoginErrorKind.Timeout,
                UriFormatException => LoginErrorKind.InvalidAddress,
                _ => LoginErrorKind.Unknown,
            };
        }
#pragma warning restore CA1031
        finally
        {
            // Runs after LoginSucceeded has been raised as well, so handlers still see IsLoading
            // true.
            IsLoading = false;
        }
    }

    public override void Dispose()
    {
        // Cancels a login still running before the source is disposed.
        _cts.Cancel();
        _cts.Dispose();
        base.Dispose();
    }
}
