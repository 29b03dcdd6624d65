/*
 * Drives a registration form. It sends an email verification code, checks username availability
 * when editing ends, and submits the account, with progress and server messages shown in one
 * status text and success reported through the callback given to Initialize. A busy flag lets only
 * one send or register request run at a time and disables the three buttons meanwhile. A counter
 * discards username checks whose answers arrive after the name was edited or a request started.
 * Password and confirmation indicators are recomputed on every keystroke.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public sealed class UIRegister : MonoBehaviour
{
    [SerializeField] private InputField usernameInput;
    [SerializeField] private UIValidity usernameValidity;
    [SerializeField] private InputField nicknameInput;
    [SerializeField] private InputField emailInput;
    [SerializeField] private InputField codeInput;
    [SerializeField] private InputField passwordInput;
    [SerializeField] private UIValidity passwordValidity;
    [SerializeField] private InputField confirmPasswordInput;
    [SerializeField] private UIValidity confirmPasswordValidity;
    [SerializeField] private Button sendCodeButton;
    [SerializeField] private Button registerButton;
    [SerializeField] private Button backButton;
    [SerializeField] private Text statusText;

    private AuthApiClient _api;
    private Action<ApiResponse<LoginResponse>> _registerSucceeded;
    private Action _backRequested;
    private bool _initialized;
    private bool _busy;
    /// <summary>
    /// Incremented by each edit, each check and each request start. A check applies its result only
    /// if the value it captured is still the current one.
    /// </summary>
    private int _usernameCheckVersion;

    public void Initialize(
        AuthApiClient api,
        Action<ApiResponse<LoginResponse>> registerSucceeded,
        Action backRequested)
    {
        _api = api;
        _registerSucceeded = registerSucceeded;
        _backRequested = backRequested;

        // Repeat calls only swap the API client and callbacks. Listeners are added once, and the
        // back-button lambda reads the field, so it always calls the latest callback.
        if (_initialized)
            return;

        _initialized = true;
        sendCodeButton.onClick.AddListener(SendCode);
        registerButton.onClick.AddListener(Register);
        backButton.onClick.AddListener(() => _backRequested?.Invoke());
        usernameInput.onValueChanged.AddListener(OnUsernameChanged);
        usernameInput.onEndEdit.AddListener(CheckUsernameAvailability);
        passwordInput.onValueChanged.AddListener(_ => RefreshPasswordValidity());
        confirmPasswordInput.onValueChanged.AddListener(_ => RefreshConfirmPasswordValidity());
        RefreshValidity();
    }

    public void ClearStatus()
    {
        statusText.text = string.Empty;
    }

    private async void SendCode()
    {
        if (!BeginRequest("正在发送验证码…"))
            return;

        try
        {
            var response = await _api.SendRegisterCodeAsync(emailInput.text);
            statusText.text = response.Success ? response.Value.message : response.Error;
        }
        catch (Exception exception)
        {
            statusText.text = "验证码发送失败，请稍后重试。";
            Debug.LogException(exception);
        }
        finally
        {
            EndRequest();
        }
    }

    private async void CheckUsernameAvailability(string value)
    {
        var username = value.Trim();
        var checkVersion = ++_usernameCheckVersion;

        // An empty name, or one entered while a request is running, hides the indicator instead of
        // querying the server.
        if (string.IsNullOrEmpty(username) || _busy)
        {
            usernameValidity.Hide();
            return;
        }

        statusText.text = "正在检查用户名…";

        try
        {
            var response = await _api.GetUsernameAvailabilityAsync(username);

            // Drops a reply that arrives after the form moved on, for example when the user typed
            // again while the check was awaited.
            if (_busy || checkVersion != _usernameCheckVersion || usernameInput.text.Trim() != username)
                return;

            statusText.text = response.Success ? response.Value.message : response.Error;
            usernameValidity.Show(response.Success && response.Value.available);
        }
        catch (Exception exception)
        {
            if (checkVersion == _usernameCheckVersion)
                statusText.text = "用户名检查失败，请稍后重试。";
            Debug.LogException(exception);
        }
    }

    private void OnUsernameChanged(string value)
    {
        _usernameCheckVersion++;
        usernameValidity.Hide();
    }

    private async void Register()
    {
        // Password rules and the match are checked before BeginRequest, so an invalid form neither
        // disables the buttons nor contacts the server.
        if (!AuthFormValidator.IsValidPassword(passwordInput.text))
        {
            statusText.text = "密码需为 8-128 个字符，并包含字母、数字、特殊符号中的至少两种。";
            return;
        }

        if (passwordInput.text != confirmPasswordInput.text)
        {
            statusText.text = "两次输入的密码不一致。";
            return;
        }

        if (!BeginRequest("正在创建账号…"))
            return;

        try
        {
            var response = await _api.RegisterAsync(
                usernameInput.text,
                passwordInput.text,
                emailInput.text,
                nicknameInput.text,
                codeInput.text);

            if (!response.Success)
            {
                statusText.text = response.Error;
                return;
            }

            // The finally block re-enables the buttons after this callback returns, and also after
            // the failure return above.
            _registerSucceeded?.Invoke(response);
        }
        catch (Exception exception)
        {
            statusText.text = "账号创建失败，请稍后重试。";
            Debug.LogException(exception);
        }
        finally
        {
            EndRequest();
        }
    }

    private bool BeginRequest(string message)
    {
        if (_busy)
            return false;

        _busy = true;
        // Invalidates any username check still awaiting its reply, so its result cannot overwrite
        // this request's status text.
        _usernameCheckVersion++;
        SetButtonsInteractable(false);
        statusText.text = message;
        return true;
    }

    private void EndRequest()
    {
        _busy = false;
        SetButtonsInteractable(true);
    }

    private void SetButtonsInteractable(bool interactable)
    {
        sendCodeButton.interactable = interactable;
        registerButton.interactable = interactable;
        backButton.interactable = interactable;
    }

    private void RefreshValidity()
    {
        usernameValidity.Hide();
        RefreshPasswordValidity();
        RefreshConfirmPasswordValidity();
    }

    private void RefreshPasswordValidity()
    {
        if (string.IsNullOrEmpty(passwordInput.text))
        {
            passwordValidity.Hide();
            // The confirmation indicator also depends on the password, so it is redrawn whenever
            // the password changes, even to empty.
            RefreshConfirmPasswordValidity();
            return;
        }

        passwordValidity.Show(AuthFormValidator.IsValidPassword(passwordInput.text));
        RefreshConfirmPasswordValidity();
    }

    private void RefreshConfirmPasswordValidity()
    {
        if (string.IsNullOrEmpty(confirmPasswordInput.text))
        {
            confirmPasswordValidity.Hide();
            return;
        }

        // Confirmation shows as valid only when the password itself passes the rules and both
        // fields match exactly.
        var valid = AuthFormValidator.IsValidPassword(passwordInput.text)
            && passwordInput.text == confirmPasswordInput.text;

        confirmPasswordValidity.Show(valid);
    }
}
