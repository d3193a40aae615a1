// Stand-in for Unity's scene, physics, frame clock and blend settings
// (UnityEngine.CoreModule and PhysicsModule): objects live in one scene list,
// transforms nest, rigidbodies keep a velocity that forces change, and rays hit
// box colliders. No physics step runs: the host moves bodies itself. Only what
// the mod and the hosts' start call.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<GameObject> _live = new List<GameObject>();

        public string name;

        internal static void AddLive(GameObject gameObject)
        {
            _live.Add(gameObject);
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        {
            return new Il2CppArrayBase<T>(_live.SelectMany(go => go.components).OfType<T>().ToArray());
        }

        public static void Destroy(Object obj)
        {
            // Destroy acts at once here and ignores anything that is not a GameObject; Unity
            // defers destruction to the end of the frame and, given a component, removes just that
            // component.
            if (obj is not GameObject gameObject) return;
            foreach (Transform child in gameObject.transform.children.ToList())
            {
                Destroy(child.gameObject);
            }
            gameObject.transform.parent = null;
            _live.Remove(gameObject);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            AddLive(this);
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this, name = name };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        /// <summary>
        /// includeInactive is ignored: this stub has no active state, so every matching component
        /// in the hierarchy is returned, which in Unity holds only when the argument is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>(gameObject.components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        /// <summary>Reparents keeping the world pose, as Unity's setter does.</summary>
        public Transform parent
        {
            get { return _parent; }
            set
            {
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        /// <summary>
        /// Transforms here have no scale, so points move by position and rotation only, where
        /// Unity's TransformPoint also applies the transform's scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
    }

    public enum ForceMode
    {
        VelocityChange
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        /// <summary>
        /// The change lands on velocity at once, and neither the mode nor isKinematic is checked;
        /// in Unity a force is applied during the next physics step and has no effect on a
        /// kinematic body.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            // VelocityChange: the force is the change of velocity itself.
            velocity += force;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public int renderQueue = 2000;

        public Material()
        {
        }

        public Material(Material source)
        {
            name = source.name + " (Instance)";
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _keywords = new HashSet<string>(source._keywords);
            renderQueue = source.renderQueue;
        }

        /// <summary>
        /// Only properties set on this material count as present, while Unity's HasProperty asks
        /// the material's shader.
        /// </summary>
        public bool HasProperty(string property) => _colors.ContainsKey(property) || _floats.ContainsKey(property);
        public Color GetColor(string property) => _colors.TryGetValue(property, out Color color) ? color : default;
        public void SetColor(string property, Color value) => _colors[property] = value;
        public void SetFloat(string property, float value) => _floats[property] = value;
        public void SetInt(string property, int value) => _floats[property] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public class Renderer : Component
    {
        private Material _shared;
        private bool _instanced;

        public Material sharedMaterial
        {
            get { return _shared; }
            set { _shared = value; _instanced = false; }
        }

        /// <summary>The renderer's own copy of its shared material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!_instanced && _shared != null)
                {
                    _shared = new Material(_shared);
                    _instanced = true;
                }
                return _shared;
            }
        }
    }

    /// <summary>An axis-aligned box (the transform's rotation is not applied).</summary>
    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public enum QueryTriggerInteraction
    {
        Ignore
    }

    public static class Physics
    {
        /// <summary>Every layer but Ignore Raycast (layer 2).</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>The nearest box whose layer is in the mask, within maxDistance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            float[] origin = { ray.origin.x, ray.origin.y, ray.origin.z };
            float[] direction = { ray.direction.x, ray.direction.y, ray.direction.z };

            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;

                Vector3 c = box.transform.position + box.center;
                float[] min = { c.x - box.size.x / 2f, c.y - box.size.y / 2f, c.z - box.size.z / 2f };
                float[] max = { c.x + box.size.x / 2f, c.y + box.size.y / 2f, c.z + box.size.z / 2f };

                // slab test: enter is the last entry across the three axes
                float enter = 0f, exit = maxDistance;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(direction[i]) < 1E-08f)
                    {
                        miss = origin[i] < min[i] || origin[i] > max[i];
                        continue;
                    }
                    float t1 = (min[i] - origin[i]) / direction[i];
                    float t2 = (max[i] - origin[i]) / direction[i];
                    if (Math.Min(t1, t2) > enter) { enter = Math.Min(t1, t2); axis = i; }
                    exit = Math.Min(exit, Math.Max(t1, t2));
                    miss = enter > exit;
                }
                if (miss || axis < 0 || (any && enter >= hitInfo.distance)) continue;

                float[] normal = new float[3];
                normal[axis] = direction[axis] > 0f ? -1f : 1f;
                hitInfo = new RaycastHit
                {
                    point = ray.origin + ray.direction * enter,
                    normal = new Vector3(normal[0], normal[1], normal[2]),
                    distance = enter
                };
                any = true;
            }
            return any;
        }
    }

    /// <summary>The frame clock; the host sets it each frame.</summary>
    public static class Time
    {
        /// <summary>
        /// These setters exist so the host can drive the clock; Unity's time and deltaTime are
        /// read-only.
        /// </summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        public static float value => Range(0f, 1f);

        /// <summary>min to max, both inclusive.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * (_random.Next(0x1000001) / (float)0x1000000);
        }

        /// <summary>min inclusive, max exclusive.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum RenderQueue
    {
        Transparent = 3000
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Stand-in for Il2CppInterop's wrapper around an IL2CPP array.</summary>
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items)
        {
            _items = items;
        }

        public int Length => _items.Length;

        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
