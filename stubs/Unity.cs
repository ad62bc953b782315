// Stand-in for the Unity engine parts the plug-in touches: objects with names that can be
// destroyed (and then compare equal to null, as Unity's do), game objects with a transform
// hierarchy and components, the vectors, the clock, the keyboard and the loaded scenes. Nothing is
// drawn; the host advances Time and sets the keys that are down.
namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public string name { get; set; } = "";

        internal bool IsDestroyed { get; set; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only game objects can be copied in this stub; Unity's Instantiate also copies other
            // objects, such as components or assets, instead of throwing.
            if (original is not GameObject gameObject) throw new NotSupportedException("only game objects are copied");
            var copy = gameObject.Copy();
            copy.name = gameObject.name + "(Clone)";
            copy.transform.SetParent(parent);
            return (T)(Object)copy;
        }

        public static void Destroy(Object obj)
        {
            // Destroying a component here destroys its whole game object, and at once; Unity
            // removes only that component, and only at the end of the frame.
            var gameObject = obj as GameObject ?? (obj as Component)?.gameObject;
            if (gameObject is null) { obj.IsDestroyed = true; return; }
            gameObject.transform.SetParent(null);
            gameObject.MarkDestroyed();
        }

        public static bool operator ==(Object? a, Object? b) =>
            a is null || a.IsDestroyed ? b is null || b.IsDestroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => other is Object obj && this == obj;
        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; } = null!;

        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = [];

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        /// <summary>
        /// The transform is not in the component list, so GetComponent&lt;Transform&gt;() gives
        /// null in this stub, unlike Unity, which returns the object's transform.
        /// </summary>
        public T? GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        internal GameObject Copy()
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.transform.SetPositionAndRotation(transform.position, transform.rotation);
            foreach (var component in _components)
            {
                // Each copied component is a new instance made by its parameterless constructor,
                // so no field values carry over, unlike Unity, which copies serialized fields into
                // the clone.
                var made = (Component)Activator.CreateInstance(component.GetType())!;
                made.gameObject = copy;
                copy._components.Add(made);
            }
            for (var i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.Copy().transform.SetParent(copy.transform);
            return copy;
        }

        internal void MarkDestroyed()
        {
            IsDestroyed = transform.IsDestroyed = true;
            foreach (var component in _components) component.IsDestroyed = true;
            for (var i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.MarkDestroyed();
        }
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = [];
        private Transform? _parent;

        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public int childCount => _children.Count;
        public Vector3 position { get; private set; }
        public Quaternion rotation { get; private set; } = Quaternion.identity;

        public Transform GetChild(int index) => _children[index];

        /// <summary>The child at this path of names ("a/b"), or null.</summary>
        public Transform? Find(string path)
        {
            Transform? at = this;
            foreach (var part in path.Split('/'))
                at = at?._children.FirstOrDefault(child => child.name == part);
            return at;
        }

        public void SetParent(Transform? parent)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;

        public static Vector3 zero => new(0, 0, 0);

        public static float Distance(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override readonly string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;

        public static Quaternion identity => new(0, 0, 0, 1);
    }

    /// <summary>The clock; the host moves it on each frame.</summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
    }

    /// <summary>The keyboard; the host names the keys that went down this frame.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> KeysDown = [];

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }
}

namespace UnityEngine.SceneManagement
{
    public sealed class Scene(string name, params GameObject[] roots)
    {
        public string name { get; } = name;
        public bool isLoaded { get; set; } = true;

        public GameObject[] GetRootGameObjects() => roots;
    }

    public static class SceneManager
    {
        /// <summary>The scenes the game has loaded.</summary>
        public static readonly List<Scene> Scenes = [];

        public static int sceneCount => Scenes.Count;

        public static Scene GetSceneAt(int index) => Scenes[index];
    }
}
