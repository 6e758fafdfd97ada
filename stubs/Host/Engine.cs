// Stand-in for Unity's engine core (UnityEngine): objects, game objects, components, and the
// engine loop that the host drives one frame at a time. It runs the behaviours and hands each
// camera to the render pipeline stand-in, which draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool alive = true;

        public virtual string name { get; set; } = "";

        // Like the engine: a destroyed object, or one that was never made, equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || !a.alive, bNull = b is null || !b.alive;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o is object && o.alive;

        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object o)
        {
            // Destroys at once, whereas Unity delays destruction until after the current Update
            // loop, so there the object stays non-null for the rest of that loop.
            if (o is object && o.alive) o.OnDestroyed();
        }

        internal virtual void OnDestroyed() => alive = false;

        public static void DontDestroyOnLoad(Object o)
        {
            if (o is GameObject g) g.kept = true;
            else if (o is Component c) c.gameObject.kept = true;
        }

        /// <summary>
        /// Makes only a shallow copy: a cloned GameObject shares its transform and component list
        /// and is not added to the scene list, whereas Unity copies the whole hierarchy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();

        internal virtual Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.name += "(Clone)";
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool kept;
        bool active = true;

        public int layer;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            transform = AddComponent<Transform>();
            foreach (var type in components) AddComponent(type);
        }

        public bool activeInHierarchy => alive && active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag, whereas Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public Scene scene => new Scene(alive);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake runs here. Unity also calls OnEnable, and Start before the first Update,
            // and this stub never calls either.
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        /// Finds an active object by name, or by a path from a root object such as "Systems/Rendering".
        public static GameObject Find(string path)
        {
            var parts = path.Split(new[] { '/' }, 2);
            // Only root objects are matched by name, whereas Unity's Find with a plain name also
            // finds active children at any depth.
            var root = all.FirstOrDefault(g => g.transform.parent is null && g.name == parts[0] && g.activeInHierarchy);
            var found = root is null || parts.Length == 1 ? root?.transform : root.transform.Find(parts[1]);
            return found is object && found.gameObject.activeInHierarchy ? found.gameObject : null;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            all.Remove(this);
            foreach (var child in transform.Walk().Skip(1).ToArray()) Destroy(child.gameObject);
            foreach (var component in components)
            {
                Engine.Call(component, "OnDestroy");
                component.alive = false;
            }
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
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// Positions and directions are kept in world space; a parent does not move its children.
    public class Transform : Component
    {
        readonly List<Transform> children = new();
        Vector3 look = new Vector3(0f, 0f, 1f);

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 forward { get => look; set => look = value.normalized; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) is null) return null;
            return t;
        }

        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(children.SelectMany(c => c.Walk()));
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed defaults that the host may overwrite; in Unity these are read-only and give the
        /// real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static bool isPlaying => true;
    }

    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    /// Stand-in only: the engine's player loop, driven by the host.
    public static class Engine
    {
        /// Every draw of the last frame, in order.
        public static readonly List<FrameDraw> FrameLog = new();

        internal static Camera camera;
        internal static string effect;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        static readonly HashSet<CustomPostProcessVolumeComponent> setUp = new();

        internal static void Call(object target, string name)
        {
            var key = (target.GetType(), name);
            if (!methods.TryGetValue(key, out var method))
            {
                for (var type = key.Item1; method is null && type is object; type = type.BaseType)
                    method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            method?.Invoke(target, null);
        }

        /// Runs one frame: Update on every live active behaviour in creation order, then each
        /// enabled camera through the registered custom post-processes.
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            FrameLog.Clear();
            // Only Update is called, whereas Unity also runs LateUpdate and other loop callbacks,
            // which are never invoked here.
            foreach (var behaviour in GameObject.all.ToArray().SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Call(behaviour, "Update");

            var settings = HDRenderPipelineGlobalSettings.instance;
            var stack = VolumeManager.instance.stack;
            var effects = settings.beforePostProcessCustomPostProcesses.Concat(settings.afterPostProcessCustomPostProcesses)
                .Select(n => (CustomPostProcessVolumeComponent)stack.GetComponent(Type.GetType(n, true))).ToList();
            stack.Update();
            foreach (var cam in Object.FindObjectsOfType<Camera>().Where(c => c.enabled))
            {
                camera = cam;
                var hdCamera = new HDCamera(cam);
                RTHandle source = new RTHandle(cam.name + " color A", hdCamera), destination = new RTHandle(cam.name + " color B", hdCamera);
                foreach (var e in effects)
                {
                    effect = e.GetType().Name;
                    if (setUp.Add(e)) e.Setup();
                    if (!((IPostProcessComponent)e).IsActive()) continue;
                    e.Render(new CommandBuffer(), hdCamera, source, destination);
                    (source, destination) = (destination, source);
                }
            }
            camera = null;
            effect = null;
        }

        /// Stand-in only: a scene load destroys every root object not kept with DontDestroyOnLoad.
        public static void LoadScene()
        {
            foreach (var g in GameObject.all.ToArray())
                if (!g.kept && g.transform.parent is null) Object.Destroy(g);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        readonly bool valid;

        internal Scene(bool valid) => this.valid = valid;

        public bool IsValid() => valid;
    }
}
