// Stand-in for Unity's rendering, lighting and animation API: plain state where Unity would render or animate.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Flat = 3 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightShadows { None }
    public enum FogMode { ExponentialSquared = 3 }

    public sealed class Camera : Behaviour
    {
        private Matrix4x4? _cullingMatrix;

        public static Camera main
        {
            get
            {
                // Unity returns the first enabled camera tagged MainCamera; this stub checks no
                // tag and returns the first active, enabled Camera in scene order.
                foreach (GameObject go in EngineLoop.SceneObjects)
                {
                    Camera camera = go.GetComponent<Camera>();
                    if (camera && camera.isActiveAndEnabled) return camera;
                }
                return null;
            }
        }

        /// <summary>
        /// Field of view and both clip planes are fixed in this stub and cannot be set, unlike
        /// Unity's Camera, where all three are writable.
        /// </summary>
        public float fieldOfView { get; } = 60f;
        public float nearClipPlane { get; } = 0.3f;
        public float farClipPlane { get; } = 1000f;
        public float aspect => Screen.height > 0 ? Screen.width / (float)Screen.height : 1f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);

        // Unity's camera space looks down -Z: the inverse of the transform with the Z row negated.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Quaternion q = transform.rotation;
                Vector3 p = transform.position, r = q * Vector3.right, u = q * Vector3.up, f = -(q * Vector3.forward);
                return new Matrix4x4
                {
                    m00 = r.x, m01 = r.y, m02 = r.z, m03 = 0f - Vector3.Dot(r, p),
                    m10 = u.x, m11 = u.y, m12 = u.z, m13 = 0f - Vector3.Dot(u, p),
                    m20 = f.x, m21 = f.y, m22 = f.z, m23 = 0f - Vector3.Dot(f, p),
                    m33 = 1f
                };
            }
        }

        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        public Matrix4x4 cullingMatrix
        {
            get => _cullingMatrix ?? projectionMatrix * worldToCameraMatrix;
            set => _cullingMatrix = value;
        }

        public void ResetCullingMatrix() => _cullingMatrix = null;
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static Color fogColor { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }

        static RenderSettings() => Reset();

        // Stand-in only: a new scene's lighting settings.
        public static void Reset()
        {
            fog = false;
            fogMode = FogMode.ExponentialSquared;
            fogDensity = 0.01f;
            fogStartDistance = 0f;
            fogEndDistance = 300f;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            ambientMode = AmbientMode.Skybox;
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
            skybox = null;
            sun = null;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly List<string> s_Names = new List<string>();
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, object> s_Globals = new Dictionary<string, object>();

        private Shader() { }

        // Stand-in only: the global shader properties set so far, by name (float or Vector4).
        public static IReadOnlyDictionary<string, object> Globals => s_Globals;

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    id = s_Names.Count;
                    s_Ids.Add(name, id);
                    s_Names.Add(name);
                }
                return id;
            }
        }

        internal static string NameOf(int id) { lock (s_Ids) return s_Names[id]; }

        public static Shader Find(string name)
        {
            // Any name yields a Shader here, made on first request and then cached; Unity's
            // Shader.Find returns null for a shader it cannot find.
            if (!s_Found.TryGetValue(name, out Shader shader) || !shader)
                s_Found[name] = shader = new Shader { name = name };
            return shader;
        }

        public static void SetGlobalFloat(int nameID, float value) => s_Globals[NameOf(nameID)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals[NameOf(nameID)] = value;
        public static float GetGlobalFloat(int nameID) =>
            s_Globals.TryGetValue(NameOf(nameID), out object value) && value is float f ? f : 0f;

        // Stand-in only: forget every global (the ids stay).
        public static void ResetGlobals() => s_Globals.Clear();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
        }

        public Shader shader { get; set; }

        // Stand-in only: the properties set so far, by name (float, Color or Vector4).
        public IReadOnlyDictionary<string, object> Properties => _properties;

        public void SetColor(int nameID, Color value) => _properties[Shader.NameOf(nameID)] = value;
        public void SetFloat(int nameID, float value) => _properties[Shader.NameOf(nameID)] = value;
        public void SetVector(int nameID, Vector4 value) => _properties[Shader.NameOf(nameID)] = value;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        private float _rateOverTime = 10f;
        private float _velocityX;

        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play only sets isPlaying and ignores withChildren; Unity would also start emitting
        /// particles, and by default start child systems too.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;

        public EmissionModule emission => new EmissionModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public override string ToString() => constant.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;
            internal EmissionModule(ParticleSystem system) { _system = system; }
            public MinMaxCurve rateOverTime { get => _system._rateOverTime; set => _system._rateOverTime = value.constant; }
            public override string ToString() => $"rateOverTime {rateOverTime}";
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _system;
            internal VelocityOverLifetimeModule(ParticleSystem system) { _system = system; }
            public MinMaxCurve x { get => _system._velocityX; set => _system._velocityX = value.constant; }
            public override string ToString() => $"x {x}";
        }
    }

    public sealed class Avatar : Object
    {
        public Avatar() { name = "Placeholder Humanoid Avatar"; }
        /// <summary>
        /// Both flags are fixed at true here, whereas Unity reports them from the avatar asset.
        /// </summary>
        public bool isValid => true;
        public bool isHuman => true;
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
        public override string ToString() => $"body {bodyPosition} {bodyRotation}, {(muscles == null ? 0 : muscles.Length)} muscles";
    }

    public static class HumanTrait
    {
        public static int MuscleCount => 95;
    }

    public sealed class Animator : Behaviour
    {
        public Avatar avatar { get; } = new Avatar();

        // Stand-in only: the state last started with Play, and the pose last set through a HumanPoseHandler.
        public string playingState { get; private set; }
        public HumanPose humanPose { get; internal set; }

        /// <summary>
        /// Only the state name is recorded and nothing animates, unlike Unity's Animator.
        /// </summary>
        public void Play(string stateName) => playingState = stateName;
    }

    public sealed class HumanPoseHandler : System.IDisposable
    {
        private readonly Animator _animator;

        /// <summary>
        /// The avatar argument is ignored in this stub; poses go to the Animator on root, and
        /// without one SetHumanPose silently drops them, where Unity would drive the avatar's
        /// bones.
        /// </summary>
        public HumanPoseHandler(Avatar avatar, Transform root) { _animator = root ? root.GetComponent<Animator>() : null; }

        public void SetHumanPose(ref HumanPose humanPose)
        {
            if (!_animator) return;
            HumanPose copy = humanPose;
            copy.muscles = humanPose.muscles == null ? null : (float[])humanPose.muscles.Clone();
            _animator.humanPose = copy;
        }

        public void Dispose() { }
    }

    public sealed class AnimationClip : Object { }

    public sealed class Sprite : Object { }
}
