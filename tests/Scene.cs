using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the boot scene as the player does: a fresh scene per test, objects found by the end of
/// their hierarchy path, buttons clicked and fields typed.
/// </summary>
static class Scene
{
    public static readonly string SessionFile = Path.Combine(Application.persistentDataPath, "session.json");

    public static void Load(bool mobile = false, bool keepSession = false)
    {
        EngineLoop.Reset();
        if (!keepSession)
            File.Delete(SessionFile);
        Application.isMobilePlatform = mobile;
        Content.LoadScene();
        Until(() => UIAuth.Instance && UILoading.Instance);
    }

    public static void Until(Func<bool> condition, float seconds = 10f)
    {
        Assert.True(EngineLoop.RunUntil(condition, seconds), "timed out");
    }

    public static T Find<T>(string path) where T : Component
    {
        return EngineLoop.SceneObjects
            .Where(o => o.activeInHierarchy && ("/" + PathOf(o.transform)).EndsWith("/" + path))
            .Select(o => o.GetComponent<T>())
            .FirstOrDefault(c => c != null);
    }

    public static bool Active(string path) => Find<Transform>(path) != null;

    public static void Click(string path)
    {
        Button button = Find<Button>(path);
        Assert.True(button != null && button.interactable, path + " cannot be clicked");
        button.onClick.Invoke();
    }

    public static void Type(string path, string text)
    {
        InputField field = Find<InputField>(path);
        field.text = text;
        field.onEndEdit.Invoke(text);
    }

    public static string Text(string path) => Find<Text>(path).text;

    /// <summary>
    /// The last code the server stand-in "mailed" to this address.
    /// </summary>
    public static string MailCode(string email)
    {
        string mailbox = Path.Combine(Environment.GetEnvironmentVariable("SERVER_DATA"), "mail.log");
        Until(() => File.Exists(mailbox) && File.ReadAllText(mailbox).Contains(" " + email + ":"));
        return Regex.Matches(File.ReadAllText(mailbox), Regex.Escape(email) + @": (\d+)").Last().Groups[1].Value;
    }

    public static string NewName() => "u" + Guid.NewGuid().ToString("N").Substring(0, 10);

    /// <summary>
    /// Registers a new account through the register screen; the session panel then greets it.
    /// </summary>
    public static string Register(string password = "abcdef12")
    {
        string name = NewName();
        Click("registerButton");
        Type("usernameInput", name);
        Type("nicknameInput", "N" + name);
        Type("emailInput", name + "@example.com");
        Click("sendCodeButton");
        Type("codeInput", MailCode(name + "@example.com"));
        Type("passwordInput", password);
        Type("confirmPasswordInput", password);
        // The code is in the mailbox before the send-code reply has re-enabled the buttons.
        Until(() => Find<Button>("register/registerButton").interactable);
        Click("register/registerButton");
        Until(() => Active("sessionPanel/nameText"));
        return name;
    }

    /// <summary>
    /// Registers, enters the world and waits for the game overlay.
    /// </summary>
    public static string EnterWorld()
    {
        string name = Register();
        Click("enterGameButton");
        Until(() => UIGame.Instance && GameManager.Instance.IsLocalPlayerReady && !UILoading.Instance.gameObject.activeSelf, 20f);
        return name;
    }

    private static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;
}
