using UnityEngine;
using Xunit;

public class BootTests
{
    [Fact]
    public void SceneStartsOnTheLoginPanelWithTheLoadingScreenHidden()
    {
        Scene.Load();
        foreach (string path in new[] { "loginInput", "passwordInput", "loginButton", "registerButton", "forgotPasswordButton" })
            Assert.True(Scene.Active("loginPanel/" + path), path);
        Assert.False(Scene.Active("sessionPanel"));
        Assert.False(UILoading.Instance.gameObject.activeSelf);
    }
}
