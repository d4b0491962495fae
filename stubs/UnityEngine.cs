// Stand-in for the Unity engine: only what the mod calls. Rotations are yaw only (about the
// vertical axis); physics moves bodies by their velocity, with no gravity and no collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
        public static Vector3 operator /(Vector3 a, float k) => new Vector3(a.x / k, a.y / k, a.z / k);
        // Equal when closer than 1e-5, as the engine compares vectors.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
        public static Vector3 ClampMagnitude(Vector3 v, float max) => v.magnitude > max ? v.normalized * max : v;

        /// <summary>Turns the direction from a to b and lerps the length.</summary>
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            float la = a.magnitude, lb = b.magnitude;
            if (la < 1e-5f || lb < 1e-5f) return Lerp(a, b, t);
            t = Math.Clamp(t, 0f, 1f);
            Vector3 u = a / la, w = b / lb;
            float cos = Math.Clamp(Dot(u, w), -1f, 1f);
            Vector3 side = w - u * cos;
            // Opposite directions: turn about the vertical.
            if (side.sqrMagnitude < 1e-8f) side = new Vector3(-u.z, 0f, u.x);
            if (side.sqrMagnitude < 1e-8f) side = right;
            float angle = MathF.Acos(cos) * t;
            return (u * MathF.Cos(angle) + side.normalized * MathF.Sin(angle)) * (la + (lb - la) * t);
        }

        /// <summary>Turns v by degrees about the vertical (positive turns forward towards right).</summary>
        internal static Vector3 Turn(Vector3 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad, c = MathF.Cos(r), s = MathF.Sin(r);
            return new Vector3(v.x * c + v.z * s, v.y, -v.x * s + v.z * c);
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 180f / MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Abs(float v) => Math.Abs(v);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Exp(float v) => MathF.Exp(v);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sign(float v) => v >= 0f ? 1f : -1f;
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);

        /// <summary>Shortest signed angle from current to target, in (-180, 180].</summary>
        public static float DeltaAngle(float current, float target)
        {
            float d = ((target - current) % 360f + 360f) % 360f;
            return d > 180f ? d - 360f : d;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; }
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;
        public string name;

        public int GetInstanceID() => _id;

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
            => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => _id;

        public static T[] FindObjectsOfType<T>() where T : Component
            => GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        /// <summary>
        /// Destruction here takes effect at once, unlike Unity, which destroys the object only
        /// after the current Update loop.
        /// </summary>
        public static void Destroy(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var comp in go.components) comp.destroyed = true;
            go.transform.parent?.children.Remove(go.transform);
            go.destroyed = true;
            GameObject.scene.Remove(go);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public bool activeSelf = true;

        public GameObject(string name, Transform parent = null)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            transform.parent = parent;
            // Unity's GameObject constructor takes no parent; here the new child also starts at
            // the parent's position.
            if (parent != null) { parent.children.Add(transform); transform.position = parent.position; }
            scene.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>World position and yaw; moving or turning a transform carries its children along.</summary>
    public class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 _position;
        private float _yaw;

        public Vector3 position
        {
            get => _position;
            set
            {
                foreach (var c in children) c.position += value - _position;
                _position = value;
            }
        }

        public Vector3 eulerAngles => new Vector3(0f, (_yaw % 360f + 360f) % 360f, 0f);
        public Vector3 forward => TransformDirection(Vector3.forward);
        public Vector3 TransformDirection(Vector3 v) => Vector3.Turn(v, _yaw);

        /// <summary>Turns about a vertical axis through point (the axis is taken as up).</summary>
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            _position = point + Vector3.Turn(_position - point, angle);
            _yaw += angle;
            foreach (var c in children) c.RotateAround(point, axis, angle);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public bool isKinematic;
        public float mass = 1f;

        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Collider : Component
    {
    }

    public static class Physics
    {
        internal static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        private static (int, int) Pair(Collider a, Collider b)
            => (Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID()));

        /// <summary>
        /// The pair is only recorded for GetIgnoreCollision to read back; Simulate never consults
        /// it.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) ignored.Add(Pair(a, b));
            else ignored.Remove(Pair(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains(Pair(a, b));

        /// <summary>Moves every active non-kinematic body by its velocity.</summary>
        public static void Simulate(float dt)
        {
            // Angular velocity is never applied, unlike Unity, where it turns the body.
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>())
                if (!rb.isKinematic) rb.position += rb.velocity * dt;
        }
    }
}
