/*
 * Drives a password reset form. It requests a reset code for an email address, then submits the
 * code with a new password and hands the email to the caller on success. Only one request runs at
 * a time. While it runs, the three buttons are disabled and the status text shows progress, the
 * server's error, or a fallback message if an exception is thrown. Password and confirmation
 * indicators update on every keystroke.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public sealed class UIResetPassword : MonoBehaviour
{
    [SerializeField] private InputField emailInput;
    [SerializeField] private InputField codeInput;
    [SerializeField] private InputField passwordInput;
    [SerializeField] private UIValidity passwordValidity;
    [SerializeField] private InputField confirmPasswordInput;
    [SerializeField] private UIValidity confirmPasswordValidity;
    [SerializeField] private Button sendCodeButton;
    [SerializeField] private Button resetButton;
    [SerializeField] private Button backButton;
    [SerializeField] private Text statusText;

    private AuthApiClient _api;
    private Action<string> _passwordResetSucceeded;
    private Action _backRequested;
    private bool _initialized;
    private bool _busy;

    public void Initialize(
        AuthApiClient api,
        Action<string> passwordResetSucceeded,
        Action backRequested)
    {
        _api = api;
        _passwordResetSucceeded = passwordResetSucceeded;
        _backRequested = backRequested;

        // Calling again replaces the client and callbacks but does not add listeners a second
        // time, so a click never fires twice.
        if (_initialized)
            return;

        _initialized = true;
        sendCodeButton.onClick.AddListener(SendCode);
        resetButton.onClick.AddListener(ResetPassword);
        backButton.onClick.AddListener(() => _backRequested?.Invoke());
        passwordInput.onValueChanged.AddListener(_ => RefreshPasswordValidity());
        confirmPasswordInput.onValueChanged.AddListener(_ => RefreshConfirmPasswordValidity());
        RefreshValidity();
    }

    public void ClearStatus()
    {
        statusText.text = string.Empty;
    }

    /// <summary>
    /// Exceptions are caught here because an async void method has no task for a caller to observe,
    /// and finally always restores the buttons.
    /// </summary>
    private async void SendCode()
    {
        if (!BeginRequest("发送验证码…"))
            return;

        try
        {
            var response = await _api.SendResetCodeAsync(emailInput.text);
            statusText.text = response.Success ? response.Value.message : response.Error;
        }
        catch (Exception exception)
        {
            statusText.text = "验证码发送失败，请稍后重试";
            Debug.LogException(exception);
        }
        finally
        {
            EndRequest();
        }
    }

    private async void ResetPassword()
    {
        // The local checks come before BeginRequest, so a rejected password leaves the buttons
        // enabled and sends nothing.
        if (!AuthFormValidator.IsValidPassword(passwordInput.text))
        {
            statusText.text = "密码需为 8-128 个字符，并包含字母、数字、特殊符号中的至少两种。";
            return;
        }

        if (passwordInput.text != confirmPasswordInput.text)
        {
            statusText.text = "两次输入的密码不一致";
            return;
        }

        if (!BeginRequest("正在重置密码…"))
            return;

        try
        {
            var response = await _api.ResetPasswordAsync(emailInput.text, codeInput.text, passwordInput.text);
            if (!response.Success)
            {
                statusText.text = response.Error;
                return;
            }

            // The email text is read after the await, so it is whatever the field holds when the
            // reply arrives.
            _passwordResetSucceeded?.Invoke(emailInput.text);
        }
        catch (Exception exception)
        {
            statusText.text = "密码重置失败，请稍后重试";
            Debug.LogException(exception);
        }
        finally
        {
            EndRequest();
        }
    }

    private bool BeginRequest(string message)
    {
        // A second click while a request is pending makes this return false, which the callers
        // treat as a silent no-op.
        if (_busy)
            return false;

        _busy = true;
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
        resetButton.interactable = interactable;
        backButton.interactable = interactable;
    }

    private void RefreshValidity()
    {
        RefreshPasswordValidity();
        RefreshConfirmPasswordValidity();
    }

    private void RefreshPasswordValidity()
    {
        if (string.IsNullOrEmpty(passwordInput.text))
        {
            passwordValidity.Hide();
            // The confirmation result depends on the password as well, so it is recomputed even
            // when the password is cleared.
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

        // When the confirmation is not empty, the indicator shows invalid if the password breaks
        // the rules, even when both fields match.
        var valid = AuthFormValidator.IsValidPassword(passwordInput.text)
            && passwordInput.text == confirmPasswordInput.text;

        confirmPasswordValidity.Show(valid);
    }
}
