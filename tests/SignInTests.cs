/*
 * Sign-in screen tests that drive the boot scene through Scene's clicks and typing, each one
 * against the running server in a freshly loaded scene. Most tests first create an account with
 * Scene.Register and then call Scene.Load again, which deletes the saved session so the next scene
 * opens at the login panel; passing keepSession instead lets the new scene sign in from the file.
 * Status texts are awaited with Scene.Until because the checks behind them answer later, while
 * assertions made straight after a click show work the click handler does at once.
 */
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SignInTests
{
    /// <summary>
    /// Expected status text when a stored token is refused at start-up; the stored session is then
    /// deleted.
    /// </summary>
    private const string Expired = "登录状态已失效，请重新登录";
    /// <summary>
    /// Expected status text when start-up sign-in fails for any other reason; the stored session is
    /// kept.
    /// </summary>
    private const string NetworkMessage = "自动登录失败，请检查网络后重试";

    [Fact]
    public void RegisterShowsTheIndicatorsAndTheServersAnswerThenSignsIn()
    {
        Scene.Load();
        string name = Scene.NewName(), email = name + "@example.com";
        Scene.Click("registerButton");
        Scene.Type("usernameInput", name);
        // The availability check answers later, so the test waits for its status text before
        // reading the username indicator.
        Scene.Until(() => Scene.Text("register/statusText") == "用户名可用");
        Assert.Equal("validSprite", Indicator("usernameValidity"));
        Scene.Type("nicknameInput", "小" + name);
        Scene.Type("emailInput", email);
        Scene.Click("sendCodeButton");
        Scene.Type("codeInput", Scene.MailCode(email));
        Scene.Type("passwordInput", "abcdefgh");
        // Letters only is a single character class, so the indicator turns invalid; adding one
        // digit makes it valid.
        Assert.Equal("invalidSprite", Indicator("passwordValidity"));
        Scene.Type("passwordInput", "abcdefg1");
        Scene.Type("confirmPasswordInput", "abcdefg2");
        // Password and confirmation differ only in their last character, so only the confirmation
        // indicator is invalid.
        Assert.Equal(("validSprite", "invalidSprite"), (Indicator("passwordValidity"), Indicator("confirmPasswordValidity")));
        Scene.Type("confirmPasswordInput", "abcdefg1");
        Assert.Equal("validSprite", Indicator("confirmPasswordValidity"));
        ClickWhenReady("register/registerButton");
        Scene.Until(() => Scene.Active("sessionPanel/nameText"));
        // The greeting uses the nickname, while the saved session holds the username.
        Assert.Equal("小" + name + "，你好", Scene.Text("nameText"));
        Assert.Contains(name, File.ReadAllText(Scene.SessionFile));
    }

    [Fact]
    public void RegisterRefusesATakenNameAWrongCodeAndAWeakPasswordBeforeSending()
    {
        Scene.Load();
        // Registering leaves the account signed in; logging out returns to the login panel so a
        // second registration can start with that name already taken.
        string taken = Scene.Register();
        Scene.Click("logoutButton");
        Scene.Until(() => Scene.Active("loginPanel"));
        Scene.Click("registerButton");
        Scene.Type("usernameInput", taken);
        Scene.Until(() => Scene.Text("register/statusText") == "用户名已被占用");
        Assert.Equal("invalidSprite", Indicator("usernameValidity"));

        string name = Scene.NewName();
        Scene.Type("usernameInput", name);
        Scene.Type("emailInput", name + "@example.com");
        Scene.Click("sendCodeButton");
        // The returned code is discarded; the call only waits until a code has been mailed for
        // this address.
        Scene.MailCode(name + "@example.com");
        Scene.Type("codeInput", "000000");
        Scene.Type("passwordInput", "abcdefgh");
        Scene.Type("confirmPasswordInput", "abcdefgh");
        ClickWhenReady("register/registerButton");
        // Read without waiting: the weak password is refused in the click handler before any
        // request is made.
        Assert.Equal("密码需为 8-128 个字符，并包含字母、数字、特殊符号中的至少两种。", Scene.Text("register/statusText"));
        Scene.Type("passwordInput", "abcdefg1");
        Scene.Type("confirmPasswordInput", "abcdefg1");
        Scene.Click("register/registerButton");
        // With a valid password the request is sent, and the server refuses the typed code.
        Scene.Until(() => Scene.Text("register/statusText") == "验证码错误或已过期");
    }

    [Fact]
    public void LoginShowsTheServersMessageForAWrongPasswordAndEmptyFieldsThenSignsIn()
    {
        Scene.Load();
        string name = Scene.Register();
        // Reloading deletes the session written by registration, so this scene starts at the login
        // panel.
        Scene.Load();
        Login("", "");
        Scene.Until(() => Scene.Text("login/statusText") == "请输入账号和密码");
        Login(name, "abcdefg9");
        Scene.Until(() => Scene.Text("login/statusText") == "用户名或密码错误");
        Login(name, "abcdef12");
        Scene.Until(() => Scene.Active("sessionPanel/nameText"));
        Assert.Equal("N" + name + "，你好", Scene.Text("nameText"));
        Assert.Contains(name, File.ReadAllText(Scene.SessionFile));
    }

    [Fact]
    public void ASavedSessionSignsInOnTheNextStart()
    {
        Scene.Load();
        string name = Scene.Register();
        // keepSession leaves the registered account's session file in place, so the new scene
        // signs in from it without the login form.
        Scene.Load(keepSession: true);
        Scene.Until(() => Scene.Active("sessionPanel/nameText") && Scene.Text("nameText") == "N" + name + "，你好");
        Assert.Equal(name, GameEntry.Instance.Session.username);
    }

    [Fact]
    public void ASessionTheServerNoLongerKnowsIsDeleted()
    {
        // A session file holding a token the server never issued, written before the scene loads
        // so that start-up sign-in reads it.
        File.WriteAllText(Scene.SessionFile, "{\"token\":\"made-up\",\"nickname\":\"X\"}");
        Scene.Load(keepSession: true);
        Scene.Until(() => Scene.Text("login/statusText") == Expired);
        Assert.True(Scene.Active("loginPanel"));
        Assert.False(File.Exists(Scene.SessionFile));
    }

    /// <summary>
    /// Any other failure keeps the session for a later start: here the server refuses the oversized header (431).
    /// </summary>
    [Fact]
    public void ASessionThatFailsForAnotherReasonThan401IsKept()
    {
        // A 40000-character token makes the Authorization header too large; the exact file content
        // is compared afterwards to show the file was left untouched.
        string stored = "{\"token\":\"" + new string('a', 40000) + "\",\"nickname\":\"X\"}";
        File.WriteAllText(Scene.SessionFile, stored);
        Scene.Load(keepSession: true);
        Scene.Until(() => Scene.Text("login/statusText") == NetworkMessage);
        Assert.True(Scene.Active("loginPanel"));
        Assert.Equal(stored, File.ReadAllText(Scene.SessionFile));
    }

    [Fact]
    public void PasswordResetSignsInWithTheNewPasswordAndNotTheOld()
    {
        Scene.Load();
        string name = Scene.Register(), email = name + "@example.com";
        Scene.Load();
        Scene.Click("forgotPasswordButton");
        Scene.Type("emailInput", email);
        Scene.Click("sendCodeButton");
        Scene.Until(() => Scene.Text("resetPassword/statusText") == "验证码已发送至 " + email);
        Scene.Type("codeInput", Scene.MailCode(email));
        Scene.Type("passwordInput", "newpass34");
        Scene.Type("confirmPasswordInput", "newpass34");
        Scene.Click("resetButton");
        Scene.Until(() => Scene.Active("loginPanel"));
        // The reset screen hands its email to the login field and sets the reset message.
        Assert.Equal(email, Scene.Find<InputField>("loginInput").text);
        Assert.Equal("密码已重置，请使用新密码登录", Scene.Text("login/statusText"));
        Login(email, "abcdef12");
        Scene.Until(() => Scene.Text("login/statusText") == "用户名或密码错误");
        Login(email, "newpass34");
        Scene.Until(() => Scene.Active("sessionPanel/nameText"));
    }

    [Fact]
    public void LogoutReturnsToLoginDeletesTheSessionAndEndsTheTokenAndExitQuits()
    {
        Scene.Load();
        Scene.Register();
        // Captured before logout so the same token can be checked against the server afterwards.
        string token = GameEntry.Instance.AccessToken;
        bool quit = false;
        void OnQuit() => quit = true;
        // The handler is removed right after the click, so the flag records only a quit raised
        // during that click and later tests don't see the handler.
        Application.Quitting += OnQuit;
        Scene.Click("exitButton");
        Application.Quitting -= OnQuit;
        Assert.True(quit);
        Scene.Click("logoutButton");
        Scene.Until(() => Scene.Active("loginPanel") && Scene.Find<Button>("loginButton").interactable);
        Assert.False(Scene.Active("sessionPanel"));
        Assert.False(File.Exists(Scene.SessionFile));
        // The server answers 401 for the old token, so logout ended it on the server as well as
        // deleting it locally.
        Assert.Equal(401, Await(new AuthApiClient().GetCurrentUserAsync(token)).StatusCode);
    }

    [Fact]
    public void ALoginWhileOneIsRunningIsIgnored()
    {
        Scene.Load();
        string name = Scene.Register();
        Scene.Load();
        Login(name, "abcdefg9");
        // The first request is still running, so the button is disabled.
        Assert.False(Scene.Find<Button>("loginButton").interactable);
        Scene.Type("passwordInput", "abcdef12");
        // onClick is invoked directly because Scene.Click would fail on a disabled button; this
        // second login, with the right password, must be ignored.
        Scene.Find<Button>("loginButton").onClick.Invoke();
        Scene.Until(() => Scene.Text("login/statusText") == "用户名或密码错误");
        // Only the first request's answer arrives; the session panel staying hidden for a second
        // shows that the ignored click sent nothing.
        Assert.False(EngineLoop.RunUntil(() => Scene.Active("sessionPanel"), 1f));
    }

    /// <summary>
    /// Valid passwords mix at least two of letters, digits and special characters; one class alone,
    /// or an empty string, fails.
    /// </summary>
    [Theory]
    [InlineData("abcdefg1", true)]
    [InlineData("abcdefg!", true)]
    [InlineData("1234567!", true)]
    [InlineData("abcdefgh", false)]
    [InlineData("12345678", false)]
    [InlineData("!@#$%^&*", false)]
    [InlineData("", false)]
    public void PasswordRule(string password, bool valid)
    {
        Assert.Equal(valid, AuthFormValidator.IsValidPassword(password));
    }

    [Theory]
    [InlineData(7, false)]
    [InlineData(128, true)]
    [InlineData(129, false)]
    public void PasswordRuleLength(int length, bool valid)
    {
        // One digit plus letters always gives two classes, so only the length decides: 7 fails,
        // 128 passes, 129 fails.
        Assert.Equal(valid, AuthFormValidator.IsValidPassword("1" + new string('a', length - 1)));
    }

    /// <summary>
    /// Sprite name of the indicator's icon, or "hidden" when the indicator is not active in the
    /// hierarchy.
    /// </summary>
    private static string Indicator(string path) =>
        Scene.Active(path) ? Scene.Find<Image>(path + "/icon").sprite.name : "hidden";

    private static void Login(string login, string password)
    {
        Scene.Type("loginInput", login);
        Scene.Type("passwordInput", password);
        Scene.Click("loginButton");
    }

    /// <summary>
    /// Waits for the button to become interactable, since a pending reply keeps it disabled and
    /// Scene.Click asserts that it can be clicked.
    /// </summary>
    private static void ClickWhenReady(string path)
    {
        Scene.Until(() => Scene.Find<Button>(path).interactable);
        Scene.Click(path);
    }

    /// <summary>
    /// Runs the engine loop until the task finishes, so Result no longer blocks, and a task still
    /// running after ten seconds fails as a timeout.
    /// </summary>
    private static T Await<T>(Task<T> task)
    {
        Scene.Until(() => task.IsCompleted);
        return task.Result;
    }
}
