// Stand-in for the Unity engine and its Addressables: objects, components and assets as plain data, no rendering.
// AssetBundle reads the plug-in's placeholder bundle, a list of asset paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object obj)
        {
            return obj != null && !obj.destroyed;
        }

        /// <summary>
        /// Copies only the name and the child hierarchy, with no components; Unity clones every
        /// component of the original as well.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject { name = original.name };
            copy.transform.SetParent(parent);
            for (int index = 0; index < original.transform.childCount; index++)
            {
                Instantiate(original.transform.GetChild(index).gameObject, copy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Marks the object destroyed at once and unparents a GameObject. A destroyed component
        /// stays in its GameObject's list, whereas Unity destroys the object at the end of the
        /// frame and removes the component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            (obj as GameObject)?.transform.SetParent(null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject()
        {
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// Runs Start right after Awake; Unity calls Start later, before the component's first
        /// update.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            foreach (string message in new string[] { "Awake", "Start" })
            {
                typeof(T).GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// includeInactive is ignored here, since this stub has no active state; Unity skips
        /// inactive objects when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            IEnumerable<T> children = Enumerable.Range(0, transform.childCount).SelectMany(index => transform.GetChild(index).gameObject.GetComponentsInChildren<T>(includeInactive));
            return components.OfType<T>().Concat(children).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get
            {
                return gameObject.transform;
            }
        }

        public override string name
        {
            get
            {
                return gameObject.name;
            }
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount
        {
            get
            {
                return children.Count;
            }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(instance, null);
            return instance;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class AnimationCurve
    {
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class AssetBundle : Object
    {
        private string[] lines;
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            return new AssetBundle { lines = new StreamReader(stream).ReadToEnd().Split('\n') };
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            int index = Array.IndexOf(lines, name);
            if (index < 0)
            {
                return null;
            }
            if (!assets.ContainsKey(name))
            {
                T asset = new T { name = Path.GetFileNameWithoutExtension(name.Replace('\\', '/')) };
                for (index++; index < lines.Length && lines[index].StartsWith(" "); index++)
                {
                    new GameObject { name = lines[index].Trim() }.transform.SetParent((asset as GameObject).transform);
                }
                assets[name] = asset;
            }
            return assets[name] as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion()
        {
            return result;
        }
    }

    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            return new AsyncOperationHandle<T>(new T { name = key.ToString() });
        }
    }
}
