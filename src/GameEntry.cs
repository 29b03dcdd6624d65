/*
 * Runs the boot flow around a signed-in session. On start it loads and initializes the UI, and the
 * login screen stores the session through SetSession. EnterGame must come after that: it hands the
 * session's token and nickname to a freshly loaded GameManager, connects, and swaps the auth
 * screen for the game overlay once the local player is ready. The appearance editor opens over a
 * running game, and CompleteAppearanceSelection writes the choice into both the session and the
 * local player before closing the editor. ReturnToLogin unloads the editor, game overlay and
 * GameManager before logging out.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The boot scene's root: loads the UI, holds the signed-in session, and moves between the login
/// screen, the game and the appearance editor.
/// </summary>
public sealed class GameEntry : MonoBehaviour
{
    /// <summary>
    /// Awake assigns it, so whichever GameEntry awoke last is the one returned.
    /// </summary>
    public static GameEntry Instance { get; private set; }

    public Transform sceneContainer;

    /// <summary>
    /// Null while signed out.
    /// </summary>
    public LoginResponse Session { get; private set; }
    public string AccessToken => Session?.token;

    private void Awake()
    {
        Instance = this;
    }

    private async void Start()
    {
        try
        {
            await UIManager.LoadAsync();
            UIManager.InitAsync();
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    public void SetSession(LoginResponse session)
    {
        Session = session;
    }

    public async void EnterGame()
    {
        UILoading loading = null;
        try
        {
            loading = await UILoading.LoadAsync();
            loading.Show("正在进入游戏…");
            float shownAt = Time.unscaledTime;

            GameManager gameManager = await GameManager.LoadAsync();
            // Throws when Session is null; the catch below logs it and hides the loading screen.
            gameManager.SetAuthenticatedSession(AccessToken, Session.nickname);
            gameManager.Connect();
            // Both conditions must hold. For example, with a minimum of 1 second and the player
            // ready after 0.3 seconds, the loading screen stays up until 1 second has passed.
            while (!gameManager.IsLocalPlayerReady || Time.unscaledTime - shownAt < loading.MinimumDisplayDuration)
                await Task.Yield();

            UIGame uiGame = await UIGame.LoadAsync();
            uiGame.Init();
            // The auth screen is hidden only after the game overlay is initialized, so a failure
            // before this point leaves the login side visible.
            UIAuth.Instance.gameObject.SetActive(false);
            loading.Hide();
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
            // Null when UILoading.LoadAsync itself failed.
            if (loading)
                loading.Hide();
        }
    }

    public async void OpenAppearanceEditor()
    {
        try
        {
            SelectAppearance preview = await SelectAppearance.LoadAsync();
            // Without a local player position, the preview keeps its own position.
            if (GameManager.Instance.TryGetLocalPlayerPosition(out Vector3 position))
                preview.transform.position = position;
            await UISelectAppearance.LoadAsync();
            GameManager.Instance.SetAppearanceSelectionActive(true);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    public void CompleteAppearanceSelection(string appearance)
    {
        // Assumes a signed-in session; this line throws while signed out.
        Session.appearance = appearance;
        GameManager.Instance.UpdateLocalAppearance(appearance);
        UISelectAppearance.Unload();
        SelectAppearance.Unload();
        GameManager.Instance.SetAppearanceSelectionActive(false);
    }

    /// <summary>
    /// The in-game log-out: leaves the world, then signs out as the login screen's log-out button
    /// does.
    /// </summary>
    public async void ReturnToLogin()
    {
        try
        {
            // Read before teardown so the login screen can be prefilled with the same username.
            string login = Session?.username;
            // GameManager may already be unloaded, so the clear is skipped in that case.
            if (GameManager.Instance)
                GameManager.Instance.ClearAuthenticatedSession();
            UISelectAppearance.Unload();
            SelectAppearance.Unload();
            UIGame.Unload();
            GameManager.Unload();
            UIAuth.Instance.ShowLogin(login, "退出中…");
            ApiResponse<MessageResponse> response = await UIAuth.Instance.LogoutAsync();
            // Same outcome as the login screen's log-out: only a server-side failure other than an
            // already invalid session is reported.
            UIAuth.Instance.ShowLogin(login, response == null || response.Success || response.StatusCode == 401
                ? string.Empty
                : "服务端退出失败，本地登录状态已清除");
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }
}
