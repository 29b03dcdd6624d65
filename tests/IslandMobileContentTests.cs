using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using Xunit;
using Object = UnityEngine.Object;
using Weather = IslandEnvironment.WeatherType;

/// <summary>
/// The island's day and weather, the mobile touch controls, character content through Addressables.
/// </summary>
public class IslandMobileContentTests
{
    [Fact]
    public void IslandRunsTheDayAndTheWeatherOnF6WithFogRainAndLightning()
    {
        Scene.Load();
        IslandEnvironment island = Scene.Find<IslandEnvironment>("IslandEnvironment");
        Light sun = Scene.Find<Light>("sunlight"), moon = Scene.Find<Light>("moonlight"), lightning = Scene.Find<Light>("lightningLight");
        float morning = island.TimeOfDay, clearSun = sun.intensity;
        Assert.Same(sun, RenderSettings.sun);
        F6();
        F6();
        Step(4f);
        Assert.Equal(Weather.Foggy, island.CurrentWeather);
        Assert.True(RenderSettings.fog);
        F6();
        Step(4f);
        Assert.Equal(Weather.Rainy, island.CurrentWeather);
        Assert.Equal(650f, Scene.Find<ParticleSystem>("rainParticles").emission.rateOverTime.constant);
        Assert.Equal(1.35f, (float)Shader.Globals["_WeatherWindMultiplier"]);
        F6();
        Assert.Equal(Weather.Storm, island.CurrentWeather);
        // A strike comes 2 to 5 s into a storm and fades within 0.25 s.
        float stormAt = Time.time;
        for (int i = 0; i < 120 && !lightning.enabled; i++)
            EngineLoop.Frame(0.05f);
        Assert.InRange(Time.time - stormAt, 2f, 5.1f);
        Step(0.25f);
        Assert.False(lightning.enabled);
        Assert.Equal(2.2f, (float)Shader.Globals["_WeatherWindMultiplier"]);
        Assert.True(sun.intensity < clearSun * 0.6f);
        F6();
        Assert.Equal(Weather.Sunny, island.CurrentWeather);
        Assert.True(island.TimeOfDay > morning);
        while (island.TimeOfDay < 0.8f)
            Step(1f);
        Assert.False(sun.enabled);
        Assert.Same(moon, RenderSettings.sun);
        Assert.Equal(0.72f, (float)Shader.Globals["_ShadowsIntensity"], 3);
    }

    [Fact]
    public void WaterRenderersWithTheWaterShaderGetTheGeneratedMesh()
    {
        Scene.Load();
        IslandEnvironment island = Scene.Find<IslandEnvironment>("IslandEnvironment");
        AddRenderer(island, "water", "IxnoTor/Water");
        AddRenderer(island, "rock", "Standard");
        IslandEnvironment copy = Object.Instantiate(island);

        Mesh water = copy.transform.Find("water").GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(129 * 129, water.vertices.Length);
        // 512 world units across at any scale.
        Assert.Equal(new Vector3(256f, 0f, 128f), water.bounds.size);
        Assert.Null(copy.transform.Find("rock").GetComponent<MeshFilter>().sharedMesh);
        Assert.Null(island.transform.Find("water").GetComponent<MeshFilter>().sharedMesh);
        Object.Destroy(copy.gameObject);
        EngineLoop.Frame();
        Assert.True(water == null);
    }

    [Fact]
    public void MobileGameShowsScaledTouchControlsThatMoveThePlayerAndTurnTheCamera()
    {
        Scene.Load(mobile: true);
        string name = Scene.EnterWorld();
        MobileJoystick joystick = Scene.Find<MobileJoystick>("joystick");
        Assert.Equal(Vector3.one * 1.5f, joystick.transform.localScale);
        Assert.False(Screen.autorotateToPortrait || Screen.autorotateToPortraitUpsideDown);
        Assert.True(Screen.autorotateToLandscapeLeft && Screen.autorotateToLandscapeRight);

        PlayerController me = Characters().Single(p => p.PlayerName == "N" + name);
        float startZ = me.transform.position.z;
        // The top rim of the 100-unit stick at scale 1.5: full forward.
        joystick.OnPointerDown(At(0f, 75f));
        EngineLoop.Run(0.5f);
        joystick.OnPointerUp(At(0f, 75f));
        Assert.True(me.transform.position.z - startZ > 1f);
        Scene.Click("btnJump");
        Scene.Until(() => me.JumpSequence == 1);

        Transform camera = CameraController.Instance.transform;
        float yaw = camera.rotation.eulerAngles.y;
        Swipe(2, 300f, 600f);
        Assert.Equal(yaw, camera.rotation.eulerAngles.y, 2);
        Swipe(1, 1500f, 1600f);
        Assert.Equal(yaw + 12f, camera.rotation.eulerAngles.y, 2);
    }

    [Fact]
    public void ContentServiceLeasesTheCatalogAndClipsAndInstantiatesAndReleasesCharacters()
    {
        Scene.Load();
        AddressableAssetLease<CharacterContentCatalog> catalog = Await(CharacterContentService.LoadCatalogAsync());
        Assert.Equal(CharacterDisplayNames.AnimationChineseNames.Count, catalog.Asset.Animations.Count);
        CharacterAnimationEntry dance = catalog.Asset.FindAnimation("ANIM-DANCE-1/dance-1");
        AddressableAssetLease<AnimationClip> clip = Await(CharacterContentService.LoadAnimationAsync(dance));
        Assert.NotNull(clip.Asset);
        clip.Dispose();
        Assert.Throws<ObjectDisposedException>(() => clip.Asset);
        catalog.Dispose();

        Transform stage = new GameObject("stage").transform;
        GameObject character = Await(CharacterContentService.InstantiateAsync(Entry("characters/player"), stage));
        Assert.Same(stage, character.transform.parent);
        Assert.NotNull(character.GetComponent<PlayerController>());
        Assert.True(CharacterContentService.ReleaseInstance(character));
        EngineLoop.Frame();
        Assert.True(character == null);

        Assert.Equal(0L, Await(CharacterContentService.GetDownloadSizeAsync("characters/player")));
        var progress = new List<float>();
        Await(CharacterContentService.DownloadDependenciesAsync("characters/player", progress.Add));
        Assert.Equal(1f, progress.Last());
    }

    [Fact]
    public void AKeyThatIsNotThereFailsWithTheAddressablesErrorInside()
    {
        Scene.Load();
        AssertMissing(CharacterContentService.LoadAnimationAsync(new CharacterAnimationEntry("x", "x", "anim-x/x")));
        AssertMissing(CharacterContentService.InstantiateAsync(Entry("characters/none"), null));
        AssertMissing(CharacterContentService.GetDownloadSizeAsync("characters/none"));
        AssertMissing(CharacterContentService.DownloadDependenciesAsync("characters/none"));
        Task noPrefab = CharacterContentService.InstantiateAsync(Entry(""), null);
        Assert.IsType<InvalidOperationException>(noPrefab.Exception.InnerException);
    }

    [Fact]
    public void PreviewPresenterShowsACharacterReplacesItKeepsItOnAFailedLoadAndClears()
    {
        Scene.Load();
        var presenter = new GameObject("preview").AddComponent<CharacterPreviewPresenter>();
        Await(presenter.ShowAsync(Entry("characters/player")));
        PlayerController first = Characters().Single();
        Assert.Same(presenter.transform, first.transform.parent);
        Await(presenter.ShowAsync(Entry("characters/player")));
        EngineLoop.Frame();
        PlayerController second = Characters().Single();
        Assert.NotSame(first, second);

        AssertMissing(presenter.ShowAsync(Entry("characters/none")));
        EngineLoop.Frame();
        Assert.Same(second, Characters().Single());
        presenter.Clear();
        EngineLoop.Frame();
        Assert.Empty(Characters());
    }

    [Fact]
    public void WeatherTurnsAfterItsDurationAndF6RestartsTheCountdown()
    {
        Scene.Load();
        IslandEnvironment island = Scene.Find<IslandEnvironment>("IslandEnvironment");
        F6();
        Step(29.5f);
        Assert.Equal(Weather.Cloudy, island.CurrentWeather);
        Step(1f);
        Assert.Equal(Weather.Foggy, island.CurrentWeather);
        Step(20f);
        F6();
        Step(29.5f);
        Assert.Equal(Weather.Rainy, island.CurrentWeather);
        Step(1f);
        Assert.Equal(Weather.Storm, island.CurrentWeather);
    }

    [Theory]
    [InlineData(8f, 0f)]
    [InlineData(29.5f, 0.5f)]
    [InlineData(50f, 1f)]
    [InlineData(80f, 1f)]
    public void JoystickDropsTheDeadZoneAndRescalesTheRestUpToTheRim(float x, float expected)
    {
        Scene.Load();
        var joystick = new GameObject("stick").AddComponent<MobileJoystick>();
        joystick.OnPointerDown(At(0f, 0f));
        joystick.OnDrag(At(x, 0f));
        Assert.Equal(expected, joystick.Value.x, 3);
        joystick.OnPointerUp(At(x, 0f));
        Assert.Equal(Vector2.zero, joystick.Value);
    }

    [Theory]
    [InlineData(true, 2400, 1080, 120, 0, 2160, 1030, 0.05f, 0f, 0.95f, 0.9537f)]
    [InlineData(false, 2400, 1080, 120, 0, 2160, 1030, 0.5f, 0.5f, 0.5f, 0.5f)]
    public void MainContainerIsAnchoredToTheSafeAreaOnMobileOnly(bool mobile, int width, int height,
        float x, float y, float w, float h, float minX, float minY, float maxX, float maxY)
    {
        Scene.Load(mobile);
        Screen.SetSize(width, height);
        Screen.SetSafeArea(new Rect(x, y, w, h));
        EngineLoop.Frame();
        RectTransform container = Scene.Find<RectTransform>("mainContainer");
        Assert.Equal(new[] { minX, minY, maxX, maxY },
            new[] { container.anchorMin.x, container.anchorMin.y, container.anchorMax.x, container.anchorMax.y }.Select(v => (float)Math.Round(v, 4)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AStalePreviewLoadIsReleased(bool showAgain)
    {
        Scene.Load();
        var presenter = new GameObject("preview").AddComponent<CharacterPreviewPresenter>();
        Task stale = presenter.ShowAsync(Entry("characters/player"));
        Task next = showAgain ? presenter.ShowAsync(Entry("characters/player")) : Task.CompletedTask;
        if (!showAgain)
            presenter.Clear();
        Scene.Until(() => stale.IsCompleted && next.IsCompleted);
        EngineLoop.Frame();
        Assert.Equal(showAgain ? 1 : 0, Characters().Count());
    }

    private static void Step(float seconds)
    {
        for (int i = 0; i < seconds * 20f - 0.5f; i++)
            EngineLoop.Frame(0.05f);
    }

    private static void F6()
    {
        Input.SetKeyDown(KeyCode.F6);
        EngineLoop.Frame(0.05f);
    }

    private static void AddRenderer(IslandEnvironment island, string name, string shader)
    {
        var go = new GameObject(name);
        go.transform.SetParent(island.transform, false);
        go.transform.localScale = new Vector3(2f, 1f, 4f);
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader));
    }

    private static PointerEventData At(float x, float y) => new PointerEventData(EventSystem.current) { position = new Vector2(x, y) };

    private static void Swipe(int finger, float fromX, float toX)
    {
        foreach ((TouchPhase phase, float x) in new[] { (TouchPhase.Began, fromX), (TouchPhase.Moved, toX) })
        {
            Input.AddTouch(new Touch { fingerId = finger, phase = phase, position = new Vector2(x, 500f) });
            EngineLoop.Frame(1f / 60f);
        }
    }

    private static CharacterPrefabEntry Entry(string address) =>
        new CharacterPrefabEntry(address, address, CharacterSlot.Body, new AssetReferenceGameObject(address));

    private static IEnumerable<PlayerController> Characters() =>
        EngineLoop.SceneObjects.Select(o => o.GetComponent<PlayerController>()).Where(p => p != null).ToList();

    private static T Await<T>(Task<T> task)
    {
        Await((Task)task);
        return task.Result;
    }

    private static void Await(Task task)
    {
        Scene.Until(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    private static void AssertMissing(Task task)
    {
        Scene.Until(() => task.IsCompleted);
        var failure = Assert.IsType<InvalidOperationException>(task.Exception?.InnerException);
        Assert.IsType<InvalidKeyException>(failure.InnerException);
    }
}
