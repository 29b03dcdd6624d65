// Stand-in for the Unity engine's small types: script attributes, input and screen enums, and a physics scene with no colliders.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Declares the attributes, enums and small types that scripts compile against. Attribute
    /// arguments other than RequireComponent's type are dropped, and there are no colliders.
    /// </summary>
    public sealed class SerializeField : Attribute { }
    public sealed class DisallowMultipleComponent : Attribute { }

    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min) { }
    }

    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public sealed class RequireComponent : Attribute
    {
        internal readonly Type type;
        public RequireComponent(Type requiredComponent) { type = requiredComponent; }
    }

    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    public class MissingComponentException : Exception
    {
        public MissingComponentException(string message) : base(message) { }
    }

    public enum KeyCode
    {
        F6 = 287
    }

    public enum TouchPhase { Began, Moved, Ended = 3, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public enum ScreenOrientation { LandscapeLeft = 3, AutoRotation = 5 }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public class Collider : Component { }

    public struct RaycastHit
    {
        public Collider collider { get; }
        public float distance { get; }
    }

    public static class Physics
    {
        /// <summary>
        /// Reports zero hits and leaves results untouched, whereas Unity fills results from scene
        /// colliders.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;
    }
}

namespace UnityEngine.Serialization
{
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
