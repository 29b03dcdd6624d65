/*
 * Drives the login screen and the signed-in session screen, switching between two panels.
 * Initialize must run before any button click or RestoreSession: it stores the owner's callbacks
 * and the API client. Successes and requests to navigate leave through those callbacks, and the
 * owner calls back in through ShowAuthenticated and PrepareLogin. One _busy flag lets only one
 * request run at a time. The Begin methods set it and disable the buttons, and EndRequest, always
 * reached through finally, clears it and restores them.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public sealed class UILogin : MonoBehaviour
{
    [Header("Login")]
    [SerializeField] GameObject loginPanel;
    [SerializeField] InputField loginInput;
    [SerializeField] InputField passwordInput;
    [SerializeField] Button loginButton;
    [SerializeField] Button registerButton;
    [SerializeField] Button forgotPasswordButton;
    [SerializeField] Text statusText;

    [Header("Session")]
    [SerializeField] GameObject sessionPanel;
    [SerializeField] Text nameText;
    [SerializeField] Button enterGameButton;
    [SerializeField] Button logoutButton;
    [SerializeField] Button exitButton;

    private AuthApiClient _api;
    /// <summary>
    /// The callbacks may be null. Each is called with ?. so a missing one is skipped.
    /// </summary>
    private Action<ApiResponse<LoginResponse>> _loginSucceeded;
    private Action _registerRequested;
    private Action _forgotPasswordRequested;
    private Action _enterGameRequested;
    private Func<Task<ApiResponse<MessageResponse>>> _logoutAsync;
    private Action _storedSessionRejected;
    private bool _initialized;
    /// <summary>
    /// Set while a login, logout or session check is in flight. A second click is ignored rather
    /// than queued.
    /// </summary>
    private bool _busy;
    private Text _loginButtonText;
    private string _loginButtonDefaultText;

    /// <summary>
    /// May be called again to swap in new callbacks. The listeners are added only once, because
    /// they read these fields at click time.
    /// </summary>
    public void Initialize(AuthApiClient api,
                           Action<ApiResponse<LoginResponse>> loginSucceeded,
                           Action registerRequested,
                           Action forgotPasswordRequested,
                           Action enterGameRequested,
                           Func<Task<ApiResponse<MessageResponse>>> logoutAsync,
                           Action storedSessionRejected)
    {
        _api = api;
        _loginSucceeded = loginSucceeded;
        _registerRequested = registerRequested;
        _forgotPasswordRequested = forgotPasswordRequested;
        _enterGameRequested = enterGameRequested;
        _logoutAsync = logoutAsync;
        _storedSessionRejected = storedSessionRejected;

        if (_initialized)
            return;

        _initialized = true;
        _loginButtonText = loginButton.GetComponentInChildren<Text>();
        // The label is kept so EndRequest can put it back after BeginLoginRequest changes it. It
        // is empty when the button has no Text child.
        _loginButtonDefaultText = _loginButtonText != null ? _loginButtonText.text : string.Empty;
        loginButton.onClick.AddListener(Login);
        registerButton.onClick.AddListener(() => _registerRequested?.Invoke());
        forgotPasswordButton.onClick.AddListener(() => _forgotPasswordRequested?.Invoke());
        enterGameButton.onClick.AddListener(() => _enterGameRequested?.Invoke());
        logoutButton.onClick.AddListener(Logout);
        // The exit button is left out of SetButtonsInteractable, so it stays clickable during a
        // request.
        exitButton.onClick.AddListener(Application.Quit);
        ShowAuthenticatedPanel(false);
    }

    /// <summary>
    /// Checks a saved token against /auth/me, showing the session panel while it waits. async void,
    /// so every exception must be caught here or nothing would observe it.
    /// </summary>
    public async void RestoreSession(LoginResponse storedSession)
    {
        ShowAuthenticatedPanel(true);
        if (!BeginRequest("登录中…")) return;
        try
        {
            var response = await _api.GetCurrentUserAsync(storedSession.token);
            if (!response.Success)
            {
                ShowAuthenticatedPanel(false);
                // Only a 401 tells the owner to discard the saved session. A network failure
                // (status 0) or another error keeps it, so a later retry can still use it.
                if (response.StatusCode == 401)
                {
                    _storedSessionRejected?.Invoke();
                    statusText.text = "登录状态已失效，请重新登录";
                }
                else
                {
                    statusText.text = "自动登录失败，请检查网络后重试";
                }
                return;
            }

            // The saved token is kept and only the profile fields are refreshed. The merged object
            // is then reported as if it were a fresh login. nameText is not set here: it changes
            // only through ShowAuthenticated.
            var profile = response.Value;
            storedSession.userId = profile.userId;
            storedSession.username = profile.username;
            storedSession.email = profile.email;
            storedSession.nickname = profile.nickname;
            storedSession.appearance = profile.appearance;
            _loginSucceeded?.Invoke(ApiResponse<LoginResponse>.Ok(storedSession));
        }
        catch (Exception e)
        {
            ShowAuthenticatedPanel(false);
            statusText.text = "自动登录失败，请稍后重试";
            Debug.LogException(e);
        }
        finally
        {
            EndRequest();
        }
    }

    public void ShowAuthenticated(string nickname)
    {
        statusText.text = string.Empty;
        // The nickname is shown with a fixed greeting suffix. A null nickname leaves just the
        // suffix.
        nameText.text = nickname + "，你好";
        ShowAuthenticatedPanel(true);
    }

    public void PrepareLogin(string login, string message)
    {
        // Fills in the login name and clears the password, so the user only has to type the
        // password again.
        loginInput.text = login;
        passwordInput.text = string.Empty;
        ShowAuthenticatedPanel(false);
        statusText.text = message;
    }

    public void ClearStatus()
    {
        statusText.text = string.Empty;
    }

    private async void Login()
    {
        if (!BeginLoginRequest()) return;
        try
        {
            // The fields are sent as typed, without trimming or empty checks. The server's error
            // text is shown as it is.
            var response = await _api.LoginAsync(loginInput.text, passwordInput.text);
            if (!response.Success)
            {
                statusText.text = response.Error;
                return;
            }

            // Panels are not switched here: the owner decides what follows a successful login.
            _loginSucceeded?.Invoke(response);
        }
        catch (Exception e)
        {
            statusText.text = "登录失败，请稍后重试";
            Debug.LogException(e);
        }
        finally
        {
            EndRequest();
        }
    }

    /// <summary>
    /// Unlike BeginRequest, this clears the status line and shows progress on the login button
    /// label instead.
    /// </summary>
    private bool BeginLoginRequest()
    {
        if (_busy) return false;
        _busy = true;
        SetButtonsInteractable(false);
        statusText.text = string.Empty;
        if (_loginButtonText != null)
            _loginButtonText.text = "登录中";
        return true;
    }

    /// <summary>
    /// Local sign-out happens whatever the server replies. The owner's delegate performs the actual
    /// logout call.
    /// </summary>
    private async void Logout()
    {
        if (!BeginRequest("退出中…")) return;
        try
        {
            var response = await _logoutAsync();
            ShowAuthenticatedPanel(false);
            passwordInput.text = string.Empty;
            // A null response, a success or a 401 (the token is already invalid on the server) all
            // count as a clean logout. Only other failures show a warning.
            statusText.text = response == null || response.Success || response.StatusCode == 401
                ? string.Empty
                : "服务端退出失败，本地登录状态已清除";
        }
        catch (Exception e)
        {
            ShowAuthenticatedPanel(false);
            passwordInput.text = string.Empty;
            statusText.text = "退出登录失败，本地登录状态已清除";
            Debug.LogException(e);
        }
        finally
        {
            EndRequest();
        }
    }

    private bool BeginRequest(string message)
    {
        if (_busy) return false;
        _busy = true;
        SetButtonsInteractable(false);
        statusText.text = message;
        return true;
    }

    /// <summary>
    /// Resets the button label even after BeginRequest, which never changed it. Restoring the saved
    /// default is harmless then.
    /// </summary>
    private void EndRequest()
    {
        _busy = false;
        SetButtonsInteractable(true);
        if (_loginButtonText != null)
            _loginButtonText.text = _loginButtonDefaultText;
    }

    private void SetButtonsInteractable(bool interactable)
    {
        loginButton.interactable = interactable;
        registerButton.interactable = interactable;
        forgotPasswordButton.interactable = interactable;
        enterGameButton.interactable = interactable;
        logoutButton.interactable = interactable;
    }

    private void ShowAuthenticatedPanel(bool authenticated)
    {
        // Exactly one of the two panels is active at any time.
        loginPanel.SetActive(!authenticated);
        sessionPanel.SetActive(authenticated);
    }
}
