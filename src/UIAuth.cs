/*
 * Sets up the three auth panels and switches between them; the panels report back through the
 * callbacks handed to them in InitAsync. A login or registration success writes the returned
 * LoginResponse as JSON to session.json under Application.persistentDataPath and passes it to
 * GameEntry as the current session. InitAsync reads that file back into the login panel on the
 * next start. Logout undoes both steps before it calls the server. A finished password reset
 * returns to the login panel with the email and a message.
 */
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The sign-in screens: log-in, registration and password reset, one shown at a time. Keeps the
/// signed-in session in a file so the next start can restore it.
/// </summary>
public sealed class UIAuth : AddressableInstance<UIAuth>
{
    [SerializeField] private UILogin login;
    [SerializeField] private UIRegister register;
    [SerializeField] private UIResetPassword resetPassword;

    private AuthApiClient _api;

    protected override Transform Parent => UIManager.Instance.mainContainer;

    private static string SessionPath => Path.Combine(Application.persistentDataPath, "session.json");

    public void InitAsync()
    {
        _api = new AuthApiClient();
        login.Initialize(_api, OnLoginSucceeded, ShowRegister, ShowResetPassword, GameEntry.Instance.EnterGame,
            LogoutAsync, DeleteStoredSession);
        register.Initialize(_api, OnRegisterSucceeded, ShowLoginPanel);
        resetPassword.Initialize(_api, OnPasswordResetSucceeded, ShowLoginPanel);

        // The login panel is shown first, so the restore below lands on the visible panel.
        ShowLoginPanel();
        if (File.Exists(SessionPath))
            login.RestoreSession(JsonUtility.FromJson<LoginResponse>(File.ReadAllText(SessionPath)));
    }

    public void ShowLogin(string loginName, string message)
    {
        gameObject.SetActive(true);
        ShowLoginPanel();
        login.PrepareLogin(loginName, message);
    }

    /// <summary>
    /// The stored session is cleared whatever the server answers; null when no one is signed in.
    /// </summary>
    public async Task<ApiResponse<MessageResponse>> LogoutAsync()
    {
        string token = GameEntry.Instance.AccessToken;
        // The token is read before the session is set to null below, then used for the server
        // request.
        DeleteStoredSession();
        GameEntry.Instance.SetSession(null);
        if (string.IsNullOrEmpty(token))
            return null;
        // _api is assigned only in InitAsync, so a logout with a token needs InitAsync to have
        // run.
        return await _api.LogoutAsync(token);
    }

    private void OnLoginSucceeded(ApiResponse<LoginResponse> response)
    {
        StoreSession(response.Value);
        login.ShowAuthenticated(response.Value.nickname);
    }

    private void OnRegisterSucceeded(ApiResponse<LoginResponse> response)
    {
        StoreSession(response.Value);
        // Registration ends on the login panel, switched to its signed-in view, with the register
        // panel hidden.
        ShowLoginPanel();
        login.ShowAuthenticated(response.Value.nickname);
    }

    private void OnPasswordResetSucceeded(string email)
    {
        ShowLoginPanel();
        login.PrepareLogin(email, "密码已重置，请使用新密码登录");
    }

    private void StoreSession(LoginResponse session)
    {
        File.WriteAllText(SessionPath, JsonUtility.ToJson(session));
        GameEntry.Instance.SetSession(session);
    }

    private void DeleteStoredSession()
    {
        // File.Delete does nothing when the file is missing, so logging out with no stored session
        // does not throw.
        File.Delete(SessionPath);
    }

    private void ShowLoginPanel()
    {
        ShowPanel(login);
        login.ClearStatus();
    }

    private void ShowRegister()
    {
        ShowPanel(register);
        register.ClearStatus();
    }

    private void ShowResetPassword()
    {
        ShowPanel(resetPassword);
        resetPassword.ClearStatus();
    }

    private void ShowPanel(MonoBehaviour panel)
    {
        // Each panel is active only when it is the one passed in; any other MonoBehaviour hides
        // all three.
        login.gameObject.SetActive(panel == login);
        register.gameObject.SetActive(panel == register);
        resetPassword.gameObject.SetActive(panel == resetPassword);
    }
}
