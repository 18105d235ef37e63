// Stand-in for the Unity engine: only the members that the plug-in and the game stand-in call.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string ownName = "";
        public virtual string name { get => ownName; set => ownName = value; }

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        /// <summary>
        /// Copies only the root object's components, shallowly, and calls no Awake. Unity's
        /// Instantiate clones the whole hierarchy and calls Awake on an active clone.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Component
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.SetActive(original.gameObject.activeSelf);
            foreach (var component in original.gameObject.components)
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            return copy.GetComponent<T>();
        }

        /// <summary>
        /// Acts at once and ignores components and children. Unity's Destroy takes effect after the
        /// current frame's update, removes a component passed to it, and destroys a GameObject's
        /// children with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is not GameObject gameObject)
                return;
            foreach (var component in gameObject.components)
                component.Call("OnDestroy");
            GameObject.all.Remove(gameObject);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = [];
        internal readonly List<Component> components = [];
        public readonly Transform transform;
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            all.Add(this);
        }

        public static IEnumerable<GameObject> Active => all.Where(o => o.activeSelf).ToList();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public void SetActive(bool value) => activeSelf = value;

        public static GameObject Find(string path)
        {
            var names = path.Split('/');
            var transform = all.FirstOrDefault(o => o.transform.parent == null && o.name == names[0])?.transform;
            foreach (var name in names.Skip(1))
                transform = transform?.Find(name);
            return transform?.gameObject;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public bool TryGetComponent<T>(out T component) where T : Component => (component = gameObject.GetComponent<T>()) != null;
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = [];
        Transform parentTransform;
        public Vector3 position;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public IEnumerator GetEnumerator() => children.GetEnumerator();
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public class Texture2D(int width, int height, TextureFormat format, bool mipChain) : Object
    {
        public int width = width, height = height;
        public TextureFormat format = format;
        public bool mipChain = mipChain;
    }

    public enum TextureFormat { RG32 }

    public static class ImageConversion
    {
        // Reads the size from the PNG's IHDR chunk, which follows the 8-byte signature.
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
                return false;
            texture.width = BigEndian(data, 16);
            texture.height = BigEndian(data, 20);
            return true;
        }

        static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public record struct Rect(float x, float y, float width, float height);
    public record struct Vector2(float x, float y);
    public record struct Vector3(float x, float y, float z = 0);

    public static class Time
    {
        /// <summary>
        /// A settable field here, whereas in Unity deltaTime is a read-only property that the
        /// engine sets each frame.
        /// </summary>
        public static float deltaTime;
    }
}

namespace UnityEngine.SceneManagement
{
    public record struct Scene(string name);

    public static class SceneManager
    {
        static Scene active;
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// Swaps the name and raises activeSceneChanged at once; Unity's LoadScene completes on the
        /// next frame and unloads the old scene's objects.
        /// </summary>
        public static void LoadScene(string name)
        {
            var old = active;
            active = new Scene(name);
            activeSceneChanged?.Invoke(old, active);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
