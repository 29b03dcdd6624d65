/*
 * Drives a day-night cycle and a five-state weather system, writing the results into the sun, moon
 * and lightning lights, RenderSettings, global shader floats, the main camera and a per-instance
 * copy of the skybox material. Awake records the scene's prior render settings, swaps the meshes
 * of water-shader renderers for generated grids, clones the skybox and applies an initial state;
 * OnDestroy restores those records and destroys the generated meshes and material. Each Update
 * advances TimeOfDay and may advance the weather on a timer or on the F6 key. It then eases
 * weather and cloud values toward per-weather targets, decays or triggers lightning, and pushes
 * everything out through ApplyEnvironment. LateUpdate keeps the weather rig above the camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

public sealed class IslandEnvironment : MonoBehaviour
{
    /// <summary>
    /// Renderers under this object whose shared material uses a shader with exactly this name get
    /// their mesh replaced in RebuildCurvedWaterMeshes.
    /// </summary>
    private const string WaterShaderName = "IxnoTor/Water";
    /// <summary>
    /// Target world-space edge length of each generated water grid; CreateWaterMesh divides it by
    /// the transform's lossy scale so the world size stays 512 whatever the scale.
    /// </summary>
    private const float WaterMeshWorldSize = 512f;
    /// <summary>
    /// Quads per side of the water grid: 128 gives 129 x 129 = 16641 vertices and 128 * 128 * 6 =
    /// 98304 triangle indices.
    /// </summary>
    private const int WaterMeshSegments = 128;
    private const float CloudScale = 1.05f;

    public enum WeatherType
    {
        Sunny,
        Cloudy,
        Foggy,
        Rainy,
        Storm
    }

    [Header("Day / Night")]
    [SerializeField, Min(20f)] private float dayLength = 180f;
    /// <summary>
    /// Initial TimeOfDay; by the solarAngle formula 0 is midnight, 0.25 is sunrise at the horizon,
    /// 0.5 is noon and 0.75 is sunset. The default 0.3 puts the sun at sin(0.1π) ≈ 0.31 above the
    /// horizon.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float startingTime = 0.3f;

    [Header("Scene References")]
    [SerializeField] private Transform lightTransform;
    [SerializeField, FormerlySerializedAs("sun")] private Light sunlight;
    [SerializeField] private Light moonlight;
    [SerializeField] private Light lightningLight;
    [SerializeField] private Transform weatherRig;
    [SerializeField] private ParticleSystem rainParticles;

    [Header("Sky")]
    [SerializeField] private Material skyboxMaterial;

    [Header("Weather")]
    [SerializeField] private WeatherType startingWeather = WeatherType.Sunny;
    [SerializeField] private bool automaticWeather = true;
    /// <summary>
    /// Seconds each weather lasts before the automatic advance; the countdown is also reset
    /// whenever SetWeather runs, including manual F6 switches.
    /// </summary>
    [SerializeField, Min(10f)] private float weatherDuration = 30f;
    /// <summary>
    /// Rate per second at which _weatherBlend moves toward its target; the rain and fog rates are
    /// multiples of it (1800 and 0.025), so with 0.35 a full change from clear to storm takes about
    /// 1/0.35 ≈ 2.9 s.
    /// </summary>
    [SerializeField, Min(0.1f)] private float weatherTransitionSpeed = 0.35f;
    /// <summary>
    /// Time for cloud values to close about 99% of the gap to their targets;
    /// UpdateWeatherTransition never uses less than 5 s.
    /// </summary>
    [SerializeField, Min(5f)] private float cloudFormationTransitionDuration = 10f;
    [SerializeField] private Color lightningColor = new(0.68f, 0.82f, 1f);
    [SerializeField, Min(0f)] private float lightningIntensity = 2.2f;

    public WeatherType CurrentWeather { get; private set; }
    public float TimeOfDay { get; private set; }

    private Camera _targetCamera;
    private Material _runtimeSkyboxMaterial;
    private float _weatherTimer;
    /// <summary>
    /// Runs from 0 for clear weather to 1 for storm; it darkens the lights, sky and fog and fades
    /// the stars.
    /// </summary>
    private float _weatherBlend;
    private float _rainRate;
    private float _fogDensity;
    private float _cloudCoverage;
    private float _cloudStorminess;
    private float _cloudSpeed;
    private Vector2 _cloudOffset;
    private Vector2 _cloudDetailOffset;
    private Vector2 _cloudWindDirection = new Vector2(0.83f, 0.37f).normalized;
    /// <summary>
    /// Random per-weather offsets from RollCloudVariation, added to the target coverage and
    /// multiplied into the target cloud speed, so repeated visits to one weather look different.
    /// </summary>
    private float _cloudCoverageVariation;
    private float _cloudSpeedVariation = 1f;
    private Vector2 _targetCloudWindDirection = new Vector2(0.83f, 0.37f).normalized;
    /// <summary>
    /// Time.time at which the next storm strike fires; it is only read while the weather is Storm.
    /// </summary>
    private float _nextLightningAt;
    /// <summary>
    /// Flash strength, falling from 1 at a strike down to 0; the lightning light and the skybox
    /// shader both read it.
    /// </summary>
    private float _lightningFlash;
    /// <summary>
    /// Scene-authored moonlight values read in Awake, used as the full-night baseline and scaled
    /// down by daylight and weather.
    /// </summary>
    private float _moonlightIntensity;
    private Color _moonlightColor = Color.white;
    /// <summary>
    /// Cached property IDs shared by ApplyEnvironment, CaptureRenderSettings and OnDestroy, so
    /// reads, writes and restores all hit the same global shader properties.
    /// </summary>
    private static readonly int ShadowsIntensityId = Shader.PropertyToID("_ShadowsIntensity");
    private static readonly int RimIntensityId = Shader.PropertyToID("_RimIntensity");
    private static readonly int WeatherWindMultiplierId = Shader.PropertyToID("_WeatherWindMultiplier");
    private static readonly int SkyTopColorId = Shader.PropertyToID("_TopColor");
    private static readonly int SkyHorizonColorId = Shader.PropertyToID("_HorizonColor");
    private static readonly int SkyBottomColorId = Shader.PropertyToID("_BottomColor");
    private static readonly int SkyStarIntensityId = Shader.PropertyToID("_StarIntensity");
    private static readonly int SkyCloudCoverageId = Shader.PropertyToID("_CloudCoverage");
    private static readonly int SkyCloudOpacityId = Shader.PropertyToID("_CloudOpacity");
    private static readonly int SkyCloudSoftnessId = Shader.PropertyToID("_CloudSoftness");
    private static readonly int SkyCloudScaleId = Shader.PropertyToID("_CloudScale");
    private static readonly int SkyCloudOffsetId = Shader.PropertyToID("_CloudOffset");
    private static readonly int SkyCloudDetailOffsetId = Shader.PropertyToID("_CloudDetailOffset");
    private static readonly int SkyCloudLightColorId = Shader.PropertyToID("_CloudLightColor");
    private static readonly int SkyCloudDarkColorId = Shader.PropertyToID("_CloudDarkColor");
    private static readonly int SkyCloudStorminessId = Shader.PropertyToID("_CloudStorminess");
    private static readonly int SkyLightningFlashId = Shader.PropertyToID("_LightningFlash");
    /// <summary>
    /// Meshes created at runtime and owned by this component; OnDestroy destroys each non-null one.
    /// </summary>
    private readonly List<Mesh> _generatedWaterMeshes = new List<Mesh>();

    // Snapshots taken before we take ownership so OnDestroy can restore
    // whatever the scene had originally.
    private bool _capturedRenderSettings;
    private bool _originalFog;
    private FogMode _originalFogMode;
    private float _originalFogDensity;
    private float _originalFogStart;
    private float _originalFogEnd;
    private Color _originalFogColor;
    private AmbientMode _originalAmbientMode;
    private Color _originalAmbientLight;
    private Material _originalSkyboxMaterial;
    private Light _originalSun;
    private CameraClearFlags _originalClearFlags;
    private Color _originalBackgroundColor;
    private float _originalShadowsIntensity;
    private float _originalRimIntensity;
    private float _originalWeatherWindMultiplier;

    private void Awake()
    {
        // Only the camera tagged main at Awake is tracked; if none exists, the camera clear
        // settings and the weather rig follow are skipped for this component's whole life.
        _targetCamera = Camera.main;
        TimeOfDay = startingTime;
        CurrentWeather = startingWeather;
        // immediate: true sets the wind direction straight to its rolled target, so the first
        // frames don't swing from the default heading.
        RollCloudVariation(CurrentWeather, immediate: true);
        _weatherTimer = weatherDuration;
        // The first strike comes 4-8 s after load, even when starting in Storm.
        _nextLightningAt = Time.time + UnityEngine.Random.Range(4f, 8f);
        // Must run after _targetCamera is set, so the camera flags are recorded, and before the
        // skybox swap and ApplyEnvironment, so the snapshot holds the scene's values rather than
        // this component's.
        CaptureRenderSettings();
        RebuildCurvedWaterMeshes();
        if (skyboxMaterial)
        {
            // Cloned so the per-frame SetColor and SetFloat calls change this copy instead of the
            // shared asset; OnDestroy destroys the copy.
            _runtimeSkyboxMaterial = new Material(skyboxMaterial) { name = skyboxMaterial.name + " (Runtime)" };
            RenderSettings.skybox = _runtimeSkyboxMaterial;
        }

        _moonlightColor = moonlight.color;
        _moonlightIntensity = moonlight.intensity;
        if (lightningLight)
        {
            // Starts disabled and never casts shadows; ApplyEnvironment toggles it each frame from
            // the flash value.
            lightningLight.enabled = false;
            lightningLight.shadows = LightShadows.None;
        }

        // Applied once here so the first rendered frame already shows the starting time and
        // weather.
        ApplyEnvironment();

        // Rain keeps playing in every weather; dry weather sets its emission rate to 0 instead of
        // stopping it.
        if (rainParticles && !rainParticles.isPlaying)
        {
            rainParticles.Play(true);
        }
    }

    private void Update()
    {
        // Mathf.Repeat wraps the value into [0,1): with dayLength 180 and a 0.02 s frame, 0.9999
        // plus 0.000111 gives 1.0000111, which wraps to 0.0000111.
        TimeOfDay = Mathf.Repeat(TimeOfDay + Time.deltaTime / dayLength, 1f);

        if (Input.GetKeyDown(KeyCode.F6))
        {
            // F6 advances the weather by hand; it also resets the timer through SetWeather, so the
            // next automatic change is a full weatherDuration away.
            SelectNextWeather();
        }

        if (automaticWeather)
        {
            _weatherTimer -= Time.deltaTime;
            // SelectNextWeather resets _weatherTimer, so this fires once per weatherDuration
            // rather than on every frame after expiry.
            if (_weatherTimer <= 0f)
            {
                SelectNextWeather();
            }
        }

        // Order matters: the transition and lightning steps update the state fields that
        // ApplyEnvironment then writes out in the same frame.
        UpdateWeatherTransition();
        UpdateLightning();
        ApplyEnvironment();
    }

    private void LateUpdate()
    {
        // Placing the rig 9 units above the camera with a world-aligned rotation keeps rain around
        // the viewer without tilting as the camera turns.
        if (weatherRig && _targetCamera)
        {
            weatherRig.position = _targetCamera.transform.position + Vector3.up * 9f;
            weatherRig.rotation = Quaternion.identity;
        }
    }

    public void SetWeather(WeatherType weather)
    {
        // Only the targets change here; the visible change happens gradually in
        // UpdateWeatherTransition.
        CurrentWeather = weather;
        _weatherTimer = weatherDuration;
        RollCloudVariation(weather, immediate: false);
        // Entering Storm schedules the first strike 2-5 s out, replacing any time left over from
        // earlier.
        if (weather == WeatherType.Storm)
        {
            _nextLightningAt = Time.time + UnityEngine.Random.Range(2f, 5f);
        }
    }

    public void SelectNextWeather()
    {
        // Cycles in declaration order and wraps: with five values, Storm (4) + 1 = 5, and 5 % 5 =
        // 0 gives Sunny.
        int count = Enum.GetValues(typeof(WeatherType)).Length;
        SetWeather((WeatherType)(((int)CurrentWeather + 1) % count));
    }

    private void UpdateWeatherTransition()
    {
        float targetBlend;
        float targetRain;
        float targetFog;
        float targetCoverage;
        float targetStorminess;
        float targetCloudSpeed;

        // Sunny and Cloudy both fall to default and share its targets; they differ only in the
        // coverage spread RollCloudVariation picks (±0.09 versus ±0.07).
        switch (CurrentWeather)
        {
            case WeatherType.Rainy:
                targetBlend = 0.45f;
                targetRain = 650f;
                targetFog = 0.004f;
                targetCoverage = 0.72f;
                targetStorminess = 0.52f;
                targetCloudSpeed = 0.018f;
                break;
            case WeatherType.Storm:
                targetBlend = 1f;
                targetRain = 1500f;
                targetFog = 0.011f;
                targetCoverage = 0.94f;
                targetStorminess = 1f;
                targetCloudSpeed = 0.055f;
                break;
            case WeatherType.Foggy:
                targetBlend = 0.7f;
                targetRain = 0f;
                targetFog = 0.02f;
                targetCoverage = 0.46f;
                targetStorminess = 0.28f;
                targetCloudSpeed = 0.006f;
                break;
            default:
                targetBlend = 0f;
                targetRain = 0f;
                targetFog = 0f;
                targetCoverage = 0.2f;
                targetStorminess = 0f;
                targetCloudSpeed = 0.01f;
                break;
        }

        // Linear easing by a fixed step per second: rain moves 1800 * 0.35 = 630 per second, so 0
        // to Storm's 1500 takes about 2.4 s, while fog moves 0.00875 per second and reaches
        // Foggy's 0.02 in about 2.3 s.
        float speed = weatherTransitionSpeed * Time.deltaTime;
        _weatherBlend = Mathf.MoveTowards(_weatherBlend, targetBlend, speed);
        _rainRate = Mathf.MoveTowards(_rainRate, targetRain, 1800f * speed);
        _fogDensity = Mathf.MoveTowards(_fogDensity, targetFog, 0.025f * speed);
        // The random variation is applied to the targets, so the offset eases in along with the
        // weather; Storm gives 0.94 + 0.035 = 0.975 at most, and the clamp keeps results within
        // [0,1].
        targetCoverage = Mathf.Clamp01(targetCoverage + _cloudCoverageVariation);
        targetCloudSpeed *= _cloudSpeedVariation;

        // Frame-rate-independent exponential blend: 4.6 is about ln(100), so after
        // cloudFormationTransitionDuration seconds only e^-4.6 ≈ 1% of the gap remains. With 10 s
        // and a 0.02 s frame, cloudBlend = 1 - e^-0.0092 ≈ 0.0092.
        float cloudBlend = 1f - Mathf.Exp(-4.6f * Time.deltaTime / Mathf.Max(cloudFormationTransitionDuration, 5f));
        _cloudCoverage = Mathf.Lerp(_cloudCoverage, targetCoverage, cloudBlend);
        _cloudStorminess = Mathf.Lerp(_cloudStorminess, targetStorminess, cloudBlend);
        _cloudSpeed = Mathf.Lerp(_cloudSpeed, targetCloudSpeed, cloudBlend);
        // Renormalized because lerping two unit vectors shortens the result; without it the offset
        // step below would slow down while the direction turns.
        _cloudWindDirection = Vector2.Lerp(_cloudWindDirection, _targetCloudWindDirection, cloudBlend).normalized;
        // Integrate advection instead of multiplying Time.time. A changing wind
        // direction can rotate the large mass without snapping its origin.
        _cloudOffset += _cloudWindDirection * (_cloudSpeed * Time.deltaTime);
        // The wind rotated 90 degrees, so the detail layer drifts sideways at 18% of the main
        // speed and shears against the large mass.
        Vector2 shearDirection = new Vector2(-_cloudWindDirection.y, _cloudWindDirection.x);
        _cloudDetailOffset += shearDirection * (_cloudSpeed * 0.18f * Time.deltaTime);

        if (rainParticles)
        {
            // The emission and velocity modules are struct handles; assigning through them writes
            // to the particle system.
            var emission = rainParticles.emission;
            emission.rateOverTime = _rainRate;

            var velocity = rainParticles.velocityOverLifetime;
            // Sideways drift is stronger in Storm (7) than in any other weather (2), and it
            // switches instantly rather than easing.
            velocity.x = CurrentWeather == WeatherType.Storm ? 7f : 2f;
        }
    }

    private void RollCloudVariation(WeatherType weather, bool immediate)
    {
        // Spread of the random coverage offset: ±0.035 for Storm, ±0.09 for Sunny and ±0.07 for
        // every other weather.
        float maxOffset = weather == WeatherType.Storm ? 0.035f :
            weather == WeatherType.Sunny ? 0.09f : 0.07f;
        _cloudCoverageVariation = UnityEngine.Random.Range(-maxOffset, maxOffset);
        _cloudSpeedVariation = UnityEngine.Random.Range(0.78f, 1.28f);

        // Wind heading within ±55 degrees of +X; cos and sin already give a unit vector.
        float yaw = UnityEngine.Random.Range(-55f, 55f) * Mathf.Deg2Rad;
        _targetCloudWindDirection = new Vector2(Mathf.Cos(yaw), Mathf.Sin(yaw)).normalized;
        // Non-immediate rolls only move the target; UpdateWeatherTransition turns the current
        // direction toward it over the cloud transition time.
        if (immediate)
        {
            _cloudWindDirection = _targetCloudWindDirection;
        }
    }

    private void UpdateLightning()
    {
        // Decays at 7 per second, so a strike at 1 falls below the 0.001 light threshold in about
        // 0.14 s; the decay runs in every weather, so a flash finishes after leaving Storm.
        _lightningFlash = Mathf.MoveTowards(_lightningFlash, 0f, Time.deltaTime * 7f);
        if (CurrentWeather != WeatherType.Storm || Time.time < _nextLightningAt)
        {
            return;
        }

        _lightningFlash = 1f;
        // The next strike comes 3.5-8 s after this one.
        _nextLightningAt = Time.time + UnityEngine.Random.Range(3.5f, 8f);
    }

    private void ApplyEnvironment()
    {
        // Height of the sun relative to the horizon. 1 = noon, -1 = midnight.
        float solarAngle = Mathf.Sin(TimeOfDay * Mathf.PI * 2f - Mathf.PI * 0.5f);
        // Fades from night to day as the sun rises from 0.18 below to 0.22 above the horizon; at
        // solarAngle 0 the inverse lerp gives 0.45 and SmoothStep gives about 0.43.
        float daylight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.18f, 0.22f, solarAngle));
        // Peaks at the horizon and reaches 0 once |solarAngle| is 1/3.5 ≈ 0.29 or more;
        // multiplying by daylight suppresses the pre-dawn side, so solarAngle 0 gives 1 * 0.43 ≈
        // 0.43.
        float twilight = Mathf.Clamp01(1f - Mathf.Abs(solarAngle) * 3.5f) * daylight;
        // The lights switch at the horizon while daylight already ramps up from -0.18, so just
        // before sunrise the moon is on with its intensity scaled down by the partial daylight.
        bool dayTime = solarAngle >= 0f;

        Color nightColor = new(0.025f, 0.045f, 0.11f);
        Color dayColor = new(0.28f, 0.62f, 0.9f);
        Color twilightColor = new(0.95f, 0.37f, 0.19f);
        Color sky = Color.Lerp(nightColor, dayColor, daylight);
        sky = Color.Lerp(sky, twilightColor, twilight * 0.65f);
        // Pulled toward grey by up to 78% in Storm; this color feeds the ambient light, the fog
        // color and the camera background.
        sky = Color.Lerp(sky, new Color(0.17f, 0.2f, 0.24f), _weatherBlend * 0.78f);

        // Pitch is -90 at midnight, 0 at sunrise (0.25) and 90, straight down, at noon (0.5); the
        // -32 yaw stays fixed.
        if (lightTransform)
        {
            // Sweeps the sun around the horizon once every dayLength seconds.
            lightTransform.rotation = Quaternion.Euler(TimeOfDay * 360f - 90f, -32f, 0f);
        }

        // Bad weather halves both the sun and the moon at full blend.
        float weatherLightScale = Mathf.Lerp(1f, 0.5f, _weatherBlend);
        Color sunColor = Color.Lerp(new Color(0.24f, 0.32f, 0.55f), Color.white, daylight);
        sunColor = Color.Lerp(sunColor, new Color(1f, 0.55f, 0.3f), twilight * 0.8f);
        sunlight.enabled = dayTime;
        sunlight.color = sunColor;
        // The sun keeps a 0.04 floor; clear noon gives 1.14 and Storm noon gives 0.57.
        sunlight.intensity = (0.04f + daylight * 1.1f) * weatherLightScale;

        moonlight.enabled = !dayTime;
        moonlight.color = _moonlightColor;
        moonlight.intensity = _moonlightIntensity * (1f - daylight) * weatherLightScale;
        // RenderSettings.sun follows whichever of the two lights is enabled.
        RenderSettings.sun = dayTime ? sunlight : moonlight;

        if (lightningLight)
        {
            lightningLight.enabled = _lightningFlash > 0.001f;
            lightningLight.color = lightningColor;
            lightningLight.intensity = _lightningFlash * lightningIntensity;
        }

        UpdateSky(daylight, twilight);

        // Overwritten every frame, so the scene-authored ambient and fog settings only return when
        // OnDestroy restores the snapshot.
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = sky * Mathf.Lerp(0.38f, 0.72f, daylight);
        // Fog turns on only above a density of 0.0001, so clear weather ends with fog disabled
        // rather than at zero density.
        RenderSettings.fog = _fogDensity > 0.0001f;
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogDensity = _fogDensity;
        RenderSettings.fogColor = Color.Lerp(sky, new Color(0.62f, 0.66f, 0.68f), _weatherBlend);
        // Shadows run from 0.72 at night to 1 in full daylight.
        Shader.SetGlobalFloat(ShadowsIntensityId, Mathf.Lerp(0.72f, 1f, daylight));
        Shader.SetGlobalFloat(RimIntensityId, 1f);
        // A per-weather multiplier that switches instantly, unlike the eased values.
        Shader.SetGlobalFloat(
            WeatherWindMultiplierId,
            CurrentWeather == WeatherType.Storm ? 2.2f :
            CurrentWeather == WeatherType.Rainy ? 1.35f : 1f);

        if (_targetCamera)
        {
            // Without a runtime skybox the camera clears to the computed sky color instead.
            _targetCamera.clearFlags = _runtimeSkyboxMaterial ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
            _targetCamera.backgroundColor = sky;
        }
    }

    private void UpdateSky(float daylight, float horizonWarmth)
    {
        // There is no skybox copy when no skyboxMaterial was assigned, so the sky and cloud shader
        // properties are skipped; ApplyEnvironment still sets the camera background.
        if (!_runtimeSkyboxMaterial)
        {
            return;
        }

        Color nightTop = new(0.002f, 0.004f, 0.012f);
        Color nightHorizon = new(0.012f, 0.02f, 0.04f);
        Color nightBottom = new(0.001f, 0.003f, 0.008f);

        Color dayTop = new(0.16f, 0.48f, 0.82f);
        Color dayHorizon = new(0.52f, 0.74f, 0.9f);
        Color dayBottom = new(0.08f, 0.18f, 0.24f);

        Color twilight = new(0.95f, 0.31f, 0.12f);
        Color stormTop = new(0.055f, 0.07f, 0.09f);
        Color stormHorizon = new(0.13f, 0.15f, 0.17f);
        Color stormBottom = new(0.025f, 0.032f, 0.04f);

        Color top = Color.Lerp(nightTop, dayTop, daylight);
        Color horizon = Color.Lerp(nightHorizon, dayHorizon, daylight);
        Color bottom = Color.Lerp(nightBottom, dayBottom, daylight);

        // horizonWarmth is the twilight value from ApplyEnvironment; it tints only the horizon
        // band.
        horizon = Color.Lerp(horizon, twilight, horizonWarmth * 0.8f);
        top = Color.Lerp(top, stormTop, _weatherBlend * 0.88f);
        horizon = Color.Lerp(horizon, stormHorizon, _weatherBlend * 0.82f);
        bottom = Color.Lerp(bottom, stormBottom, _weatherBlend * 0.9f);

        _runtimeSkyboxMaterial.SetColor(SkyTopColorId, top);
        _runtimeSkyboxMaterial.SetColor(SkyHorizonColorId, horizon);
        _runtimeSkyboxMaterial.SetColor(SkyBottomColorId, bottom);
        // Stars fade with daylight squared and bad weather cubed: a clear night gives 1.35, and a
        // Rainy night (blend 0.45) gives 1.35 * 0.55³ ≈ 0.22.
        _runtimeSkyboxMaterial.SetFloat(
            SkyStarIntensityId,
            Mathf.Pow(1f - daylight, 2f) * Mathf.Pow(1f - _weatherBlend, 3f) * 1.35f);

        // Cloud colors take the same daylight and twilight factors, then are pulled toward dark
        // grey by storminess, which eases on the slower cloud blend rather than with
        // _weatherBlend.
        Color cloudLight = Color.Lerp(new Color(0.34f, 0.39f, 0.48f), new Color(0.94f, 0.97f, 1f), daylight);
        cloudLight = Color.Lerp(cloudLight, new Color(1f, 0.57f, 0.32f), horizonWarmth * 0.58f);
        Color cloudDark = Color.Lerp(new Color(0.055f, 0.07f, 0.12f), new Color(0.46f, 0.53f, 0.6f), daylight);
        Color stormyLight = Color.Lerp(cloudLight, new Color(0.22f, 0.24f, 0.27f), _cloudStorminess * 0.78f);
        Color stormyDark = Color.Lerp(cloudDark, new Color(0.075f, 0.085f, 0.1f), _cloudStorminess * 0.82f);
        _runtimeSkyboxMaterial.SetFloat(SkyCloudCoverageId, _cloudCoverage);
        // Stormier clouds are more opaque and have harder edges: storminess from 0 to 1 maps
        // opacity from 0.72 to 0.96 and softness from 0.16 to 0.08.
        _runtimeSkyboxMaterial.SetFloat(
            SkyCloudOpacityId,
            Mathf.Lerp(0.72f, 0.96f, _cloudStorminess));
        _runtimeSkyboxMaterial.SetFloat(
            SkyCloudSoftnessId,
            Mathf.Lerp(0.16f, 0.08f, _cloudStorminess));
        _runtimeSkyboxMaterial.SetFloat(SkyCloudScaleId, CloudScale);
        // The offsets are running totals accumulated in UpdateWeatherTransition, passed in xy with
        // zw unused.
        _runtimeSkyboxMaterial.SetVector(
            SkyCloudOffsetId,
            new Vector4(_cloudOffset.x, _cloudOffset.y, 0f, 0f));
        _runtimeSkyboxMaterial.SetVector(
            SkyCloudDetailOffsetId,
            new Vector4(_cloudDetailOffset.x, _cloudDetailOffset.y, 0f, 0f));
        _runtimeSkyboxMaterial.SetColor(SkyCloudLightColorId, stormyLight);
        _runtimeSkyboxMaterial.SetColor(SkyCloudDarkColorId, stormyDark);
        _runtimeSkyboxMaterial.SetFloat(SkyCloudStorminessId, _cloudStorminess);
        _runtimeSkyboxMaterial.SetFloat(SkyLightningFlashId, _lightningFlash);
    }

    private void CaptureRenderSettings()
    {
        // The guard keeps the first snapshot; a later call would otherwise record values this
        // component had already written.
        if (_capturedRenderSettings)
        {
            return;
        }

        _capturedRenderSettings = true;
        _originalFog = RenderSettings.fog;
        _originalFogMode = RenderSettings.fogMode;
        _originalFogDensity = RenderSettings.fogDensity;
        _originalFogStart = RenderSettings.fogStartDistance;
        _originalFogEnd = RenderSettings.fogEndDistance;
        _originalFogColor = RenderSettings.fogColor;
        _originalAmbientMode = RenderSettings.ambientMode;
        _originalAmbientLight = RenderSettings.ambientLight;
        _originalSkyboxMaterial = RenderSettings.skybox;
        _originalSun = RenderSettings.sun;
        // The global floats are read before ApplyEnvironment first sets them.
        _originalShadowsIntensity = Shader.GetGlobalFloat(ShadowsIntensityId);
        _originalRimIntensity = Shader.GetGlobalFloat(RimIntensityId);
        _originalWeatherWindMultiplier = Shader.GetGlobalFloat(WeatherWindMultiplierId);

        // Camera flags are captured only when a main camera exists; OnDestroy restores them under
        // the same check.
        if (_targetCamera)
        {
            _originalClearFlags = _targetCamera.clearFlags;
            _originalBackgroundColor = _targetCamera.backgroundColor;
        }
    }

    private void RebuildCurvedWaterMeshes()
    {
        // Passing true includes inactive children.
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
        {
            Material material = renderer.sharedMaterial;
            // Matched by exact shader name; renderers without a material or shader are skipped.
            if (!material || !material.shader || material.shader.name != WaterShaderName)
            {
                continue;
            }

            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (!filter)
            {
                continue;
            }

            Mesh mesh = CreateWaterMesh(filter.transform);
            // Assigned to sharedMesh, so the filter now references the generated mesh; the
            // previous mesh asset itself is not modified.
            filter.sharedMesh = mesh;
            _generatedWaterMeshes.Add(mesh);
        }
    }

    private static Mesh CreateWaterMesh(Transform waterTransform)
    {
        int verticesPerSide = WaterMeshSegments + 1;
        Vector3[] vertices = new Vector3[verticesPerSide * verticesPerSide];
        Vector3[] normals = new Vector3[vertices.Length];
        Vector4[] tangents = new Vector4[vertices.Length];
        Vector2[] uv = new Vector2[vertices.Length];
        int[] triangles = new int[WaterMeshSegments * WaterMeshSegments * 6];

        Vector3 scale = waterTransform.lossyScale;
        // The local size compensates for scale so the world edge stays 512: with lossy scale x = 2
        // the local width is 256. Abs handles mirrored scale, and the 0.0001 floor avoids dividing
        // by zero.
        float sizeX = WaterMeshWorldSize / Mathf.Max(Mathf.Abs(scale.x), 0.0001f);
        float sizeZ = WaterMeshWorldSize / Mathf.Max(Mathf.Abs(scale.z), 0.0001f);

        for (int z = 0; z < verticesPerSide; z++)
        {
            float normalizedZ = z / (float)WaterMeshSegments;
            for (int x = 0; x < verticesPerSide; x++)
            {
                float normalizedX = x / (float)WaterMeshSegments;
                // Row-major index with rows of 129 vertices along z, centred on the local origin
                // and spanning -size/2 to +size/2.
                int index = z * verticesPerSide + x;
                vertices[index] = new Vector3(
                    (normalizedX - 0.5f) * sizeX,
                    0f,
                    (normalizedZ - 0.5f) * sizeZ);
                normals[index] = Vector3.up;
                // The tangent runs along +X with w = -1, the same for every vertex since the grid
                // is flat.
                tangents[index] = new Vector4(1f, 0f, 0f, -1f);
                // UVs span 0 to 1 across the grid, whatever its world size.
                uv[index] = new Vector2(normalizedX, normalizedZ);
            }
        }

        int tri = 0;
        for (int z = 0; z < WaterMeshSegments; z++)
        {
            for (int x = 0; x < WaterMeshSegments; x++)
            {
                // b is the vertex one row up in z; each quad becomes two triangles, (a, b, a+1)
                // and (a+1, b, b+1), wound clockwise when seen from +Y so they face up in Unity.
                int a = z * verticesPerSide + x;
                int b = a + verticesPerSide;
                triangles[tri++] = a;
                triangles[tri++] = b;
                triangles[tri++] = a + 1;
                triangles[tri++] = a + 1;
                triangles[tri++] = b;
                triangles[tri++] = b + 1;
            }
        }

        Mesh mesh = new Mesh
        {
            name = "Curved Water Mesh (Runtime)",
            vertices = vertices,
            normals = normals,
            tangents = tangents,
            uv = uv,
            triangles = triangles
        };
        // Bounds are recomputed from the vertex positions.
        mesh.RecalculateBounds();
        return mesh;
    }

    private void OnDestroy()
    {
        // Runs even if render settings were never captured, so the generated meshes are freed
        // either way.
        foreach (Mesh generatedMesh in _generatedWaterMeshes)
        {
            if (generatedMesh)
            {
                Destroy(generatedMesh);
            }
        }

        if (!_capturedRenderSettings)
        {
            return;
        }

        RenderSettings.fog = _originalFog;
        RenderSettings.fogMode = _originalFogMode;
        RenderSettings.fogDensity = _originalFogDensity;
        RenderSettings.fogStartDistance = _originalFogStart;
        RenderSettings.fogEndDistance = _originalFogEnd;
        RenderSettings.fogColor = _originalFogColor;
        RenderSettings.ambientMode = _originalAmbientMode;
        RenderSettings.ambientLight = _originalAmbientLight;
        // The skybox is restored before the runtime copy is destroyed below, so RenderSettings is
        // not left pointing at a destroyed material.
        RenderSettings.skybox = _originalSkyboxMaterial;
        RenderSettings.sun = _originalSun;
        Shader.SetGlobalFloat(ShadowsIntensityId, _originalShadowsIntensity);
        Shader.SetGlobalFloat(RimIntensityId, _originalRimIntensity);
        Shader.SetGlobalFloat(WeatherWindMultiplierId, _originalWeatherWindMultiplier);

        if (_targetCamera)
        {
            _targetCamera.clearFlags = _originalClearFlags;
            _targetCamera.backgroundColor = _originalBackgroundColor;
        }

        if (_runtimeSkyboxMaterial)
        {
            Destroy(_runtimeSkyboxMaterial);
        }
    }
}
