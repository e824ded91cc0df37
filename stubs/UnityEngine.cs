// Stand-in for Unity's engine (UnityEngine): objects, game objects and components, transforms,
// rigidbodies, box colliders, a plain physics step (gravity, linear drag, velocities; no collisions),
// the frame clock, randomness and UnityEvent. Only what ThrowAssist calls and what a host needs to
// build a scene and run frames; no rendering, input or scene files.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private static int _lastId;
        private readonly int _id = ++_lastId;
        private bool _destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Every object not yet destroyed is returned, since this stub has no active state, while
        /// Unity's FindObjectsOfType skips inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Live) if (o is T t) found.Add(t);
            return found.ToArray();
        }

        /// <summary>Destroys at once (Unity waits for the frame's end); a game object takes its components and children along.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj._destroyed = true;
            Live.Remove(obj);
            obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            // No Awake or other message is sent here, unlike Unity, which calls Awake on a
            // MonoBehaviour as it is added.
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in Components) if (c is T t) return t;
            return null;
        }

        public T GetComponentInChildren<T>() where T : Component
        {
            var all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>This object's components of type T, then its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>() where T : Component
        {
            var found = new List<T>();
            Collect(this, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found) where T : Component
        {
            foreach (var c in go.Components) if (c is T t) found.Add(t);
            foreach (var child in go.transform.Children) Collect(child.gameObject, found);
        }

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        private protected override void OnDestroyed()
        {
            var t = transform;
            foreach (var child in t.Children.ToArray()) Destroy(child.gameObject);
            t.parent = null;
            foreach (var c in Components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        private protected override void OnDestroyed() => gameObject.Components.Remove(this);

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() where T : Component => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object { }

    /// <summary>Position and rotation, held relative to the parent.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;

        /// <summary>Setting it keeps the world pose, as SetParent does by default.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            // There is no scale here: a child's world position is its parent's position plus the
            // rotated local offset, unlike Unity, which also applies the parents' scale; the same
            // holds for BoxCollider.bounds.
            get => _parent == null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
            set => _localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public sealed class Rigidbody : Component
    {
        private Vector3? _position;
        private Quaternion? _rotation;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float drag { get; set; }

        /// <summary>The body's pose. Set here, it reaches the transform at the next physics step.</summary>
        public Vector3 position
        {
            get => _position ?? transform.position;
            set => _position = value;
        }

        public Quaternion rotation
        {
            get => _rotation ?? transform.rotation;
            set => _rotation = value;
        }

        /// <summary>A free body moves by gravity, linear drag and its velocities; a kinematic one takes its transform's pose.</summary>
        internal void Step(float dt)
        {
            if (!isKinematic)
            {
                velocity = (velocity + Physics.gravity * dt) * (1f / (1f + drag * dt));
                transform.position = position + velocity * dt;
                float turn = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
                transform.rotation = turn > 0f ? Quaternion.AngleAxis(turn, angularVelocity) * rotation : rotation;
            }
            _position = null;
            _rotation = null;
        }
    }

    public abstract class Collider : Component
    {
        /// <summary>The world-space box around the collider, following its transform.</summary>
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        public override Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation;
                Vector3 ex = r * new Vector3(size.x, 0f, 0f), ey = r * new Vector3(0f, size.y, 0f), ez = r * new Vector3(0f, 0f, size.z);
                var worldSize = new Vector3(
                    MathF.Abs(ex.x) + MathF.Abs(ey.x) + MathF.Abs(ez.x),
                    MathF.Abs(ex.y) + MathF.Abs(ey.y) + MathF.Abs(ez.y),
                    MathF.Abs(ex.z) + MathF.Abs(ey.z) + MathF.Abs(ez.z));
                return new Bounds(transform.position + r * center, worldSize);
            }
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) Ignored.Add(Pair(collider1, collider2));
            else Ignored.Remove(Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            Ignored.Contains(Pair(collider1, collider2));

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        /// <summary>The engine's physics step over every rigidbody.</summary>
        public static void Simulate(float step)
        {
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>()) rb.Step(step);
        }
    }

    /// <summary>The frame clock, advanced by the host.</summary>
    public static class Time
    {
        /// <summary>
        /// These can be set so that the host can move the clock; in Unity only timeScale can be
        /// set, and the engine advances deltaTime, unscaledDeltaTime and time each frame.
        /// </summary>
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float time { get; set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Draws from [0, 1) and cannot be seeded, unlike Unity's Random.value, which can return 1
        /// and follows Random.InitState.
        /// </summary>
        public static float value => (float)Rng.NextDouble();
    }
}

namespace UnityEngine.Events
{
    /// <summary>As the loader generates it: a class that a System.Action converts to.</summary>
    public sealed class UnityAction<T0, T1>
    {
        private readonly Action<T0, T1> _action;

        private UnityAction(Action<T0, T1> action) { _action = action; }

        public static implicit operator UnityAction<T0, T1>(Action<T0, T1> action) => new UnityAction<T0, T1>(action);

        public void Invoke(T0 arg0, T1 arg1) => _action(arg0, arg1);
    }

    public class UnityEvent<T0, T1>
    {
        private readonly List<UnityAction<T0, T1>> _calls = new List<UnityAction<T0, T1>>();

        public void AddListener(UnityAction<T0, T1> call) => _calls.Add(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (var call in _calls.ToArray()) call.Invoke(arg0, arg1);
        }
    }
}
