/*
 * Stand-in for the Unity engine, not a rebuild of it: GameObjects, components and transforms,
 * Instantiate and Destroy, the player loop that calls the scripts' methods by name, a camera's
 * projection, the input that the start sets, and the plain components that the scripts use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        // Clones the object with its children and components; references to its own parts point
        // at the clone's.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            var clones = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = Clone(original, null, clones);
            object Map(object value) => value is Object part && clones.TryGetValue(part, out var partClone) ? partClone : value;
            foreach (var component in clones.Values.OfType<Component>().Where(c => !(c is Transform)))
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(component);
                        if (value is Array array)
                        {
                            value = array = (Array)array.Clone();
                            for (int i = 0; i < array.Length; i++) array.SetValue(Map(array.GetValue(i)), i);
                        }
                        field.SetValue(component, Map(value));
                    }
            clone.transform.SetParent(parent);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            Application.Wake(clone);
            return clone;
        }

        static GameObject Clone(GameObject original, Transform parent, Dictionary<object, object> clones)
        {
            // The clone's root keeps the original's name, where Unity appends "(Clone)".
            var clone = new GameObject(original.name) { activeSelf = original.activeSelf };
            clone.transform.SetParent(parent);
            var (from, to) = (original.transform, clone.transform);
            (to.localPosition, to.localRotation, to.localScale) = (from.localPosition, from.localRotation, from.localScale);
            clones[original] = clone;
            clones[original.transform] = clone.transform;
            foreach (var component in original.components.Skip(1))
            {
                // Copies every field, private non-serialized ones too; Unity's Instantiate copies
                // only serialized fields and leaves the rest at their defaults.
                var copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone;
                if (copy is MonoBehaviour behaviour) behaviour.awoken = behaviour.started = false;
                clone.components.Add(copy);
                clones[component] = copy;
            }
            foreach (var child in original.transform.children) Clone(child.gameObject, clone.transform, clones);
            return clone;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // The object goes at once, while Unity destroys it only after the current frame's
            // update loop.
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) Destroy(component);
                gameObject.transform.parent?.children.Remove(gameObject.transform);
                GameObject.all.Remove(gameObject);
                return;
            }
            var destroyedComponent = (Component)obj;
            destroyedComponent.gameObject.components.Remove(destroyedComponent);
            if (destroyedComponent is MonoBehaviour behaviour && behaviour.awoken) Application.Call(behaviour, "OnDestroy");
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Application.Wake(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            activeSelf = value;
            Application.Wake(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Vector3 position
        {
            // Parent scale is ignored here; Unity's world position also applies the parents'
            // scale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public Vector3 right => rotation * new Vector3(1, 0, 0);

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

        // Keeps the world pose, as the engine does.
        public void SetParent(Transform newParent)
        {
            var (worldPosition, worldRotation) = (position, rotation);
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            (position, rotation) = (worldPosition, worldRotation);
        }
    }

    public static class Application
    {
        const float FixedStep = 0.02f;
        static float fixedTime;

        // Start once, then FixedUpdate for each whole 0.02 s step the frame's time reaches, then
        // Update, for each enabled behaviour of an active object.
        public static void RunFrame(float deltaTime)
        {
            int fixedSteps = 0;
            for (fixedTime += deltaTime; fixedTime >= FixedStep; fixedTime -= FixedStep) fixedSteps++;
            foreach (var step in new[] { "Start" }.Concat(Enumerable.Repeat("FixedUpdate", fixedSteps)).Append("Update"))
            {
                Time.deltaTime = step == "FixedUpdate" ? FixedStep : deltaTime;
                foreach (var behaviour in Behaviours())
                    if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy && behaviour.started == (step != "Start"))
                    {
                        behaviour.started = true;
                        Call(behaviour, step);
                    }
            }
        }

        public static void Quit()
        {
            foreach (var behaviour in Behaviours().Where(b => b.awoken)) Call(behaviour, "OnApplicationQuit");
            foreach (var root in GameObject.all.Where(g => g.transform.parent == null).ToArray()) Object.Destroy(root);
        }

        static MonoBehaviour[] Behaviours() => GameObject.all.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();

        internal static void Wake(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy) return;
            foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToArray())
            {
                behaviour.awoken = true;
                Call(behaviour, "Awake");
            }
            foreach (var child in gameObject.transform.children.ToArray()) Wake(child.gameObject);
        }

        // An exception in a script is logged and the loop goes on, as in the engine.
        internal static void Call(MonoBehaviour behaviour, string method)
        {
            try
            {
                behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                // Prints only the exception's type and message; Unity's log also carries the stack
                // trace.
                Debug.Log($"{e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}");
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    // Holds what the start sets as the keyboard and mouse.
    public static class Input
    {
        public static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static readonly HashSet<int> mouseButtons = new HashSet<int>();
        public static Vector2 mouseScrollDelta;

        /// <summary>
        /// An axis that was never set gives 0 here; Unity throws ArgumentException for an axis not
        /// defined in its input settings.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var value) ? value : 0;
        public static bool GetMouseButton(int button) => mouseButtons.Contains(button);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    // A perspective camera; viewport z is the depth in front of it.
    public class Camera : Behaviour
    {
        public float fieldOfView = 60;
        /// <summary>
        /// Fixed sizes, where Unity's follow the actual render target.
        /// </summary>
        public int pixelWidth = 1920, pixelHeight = 1080;

        /// <summary>
        /// The first enabled camera, whatever its tag; Unity's Camera.main needs the MainCamera
        /// tag.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            float height = local.z * (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2), width = height * pixelWidth / pixelHeight;
            return new Vector3(0.5f + local.x / width / 2, 0.5f + local.y / height / 2, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, viewport.z);
        }
    }

    public class AudioSource : Behaviour
    {
        public float pitch = 1, volume = 1;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true once set; Unity clears it when the system stops or a non-looping
        /// one finishes.
        /// </summary>
        public void Play() => isPlaying = true;
    }

    public class Material : Object
    {
        public Color color;
    }

    public class MeshRenderer : Component
    {
        public Material material;
    }

    public class WheelCollider : Component
    {
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            // Gives the collider's own transform pose; Unity's gives the simulated wheel pose,
            // with suspension travel and spin.
            pos = transform.position;
            quat = transform.rotation;
        }
    }

    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public class SerializeField : Attribute { }
    public class HideInInspector : Attribute { }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// color starts all-zero here, while Unity's Graphic starts white.
    /// </summary>
    public class Graphic : MonoBehaviour { public Color color; }
    public class Image : Graphic { }
    public class RawImage : Graphic { }
    public class Text : Graphic { public string text = ""; }
    public class InputField : MonoBehaviour { public string text = ""; public bool interactable = true; }
    /// <summary>
    /// value is never clamped; Unity's Slider keeps it between minValue and maxValue, 0 and 1 by
    /// default.
    /// </summary>
    public class Slider : MonoBehaviour { public float value; }
}
