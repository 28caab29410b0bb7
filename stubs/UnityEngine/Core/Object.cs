// Stand-in for Unity's engine (UnityEngine.Object): the base of every engine object, with a
// destroyed object counting as null and false, Instantiate copying a whole hierarchy with the
// references inside it pointing at the copies, and Destroy with a delay. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public partial class Object
    {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;
        public override string ToString() => name;

        private static bool IsAlive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => IsAlive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aa = IsAlive(a), ba = IsAlive(b);
            if (!aa || !ba) return aa == ba;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && !IsAlive(this));
        public override int GetHashCode() => instanceId;

        // ===== Destroy =====
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            HostLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // This stub always marks the hierarchy's root, unlike Unity, which applies
            // DontDestroyOnLoad only to root objects and components on them and only warns for
            // others.
            if (go) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // ===== Finding =====
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.SceneObjects().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components).OfType<T>()
                .Where(c => !(c is Behaviour b) || b.enabled).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // ===== Instantiate =====
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneObject(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)CloneObject(original, parent, true, null);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original) => CloneObject(original, null, false, null);

        private static Object CloneObject(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                Object plain = original.CloneAsset();
                plain.name = original.name + "(Clone)";
                return plain;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copyRoot = GameObject.CopyHierarchy(sourceRoot, map);
            copyRoot.name = sourceRoot.name + "(Clone)";
            foreach (var pair in map) CopySerializedFields(pair.Key, pair.Value, map);
            Transform t = copyRoot.transform;
            t.SetParent(parent, worldStays);
            if (pose.HasValue) { t.position = pose.Value.Item1; t.rotation = pose.Value.Item2; }
            copyRoot.RegisterAndWake();
            return original is GameObject ? copyRoot : map[original];
        }

        /// <summary>Copies an object that is not part of a scene hierarchy (a material, a mesh...).</summary>
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            typeof(Object).GetField(nameof(instanceId), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, ++nextId);
            return copy;
        }

        internal static bool IsSerialized(FieldInfo f)
            => !f.IsStatic && !f.IsNotSerialized && !f.IsInitOnly
               && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null);

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) yield return f;
        }

        private static void CopySerializedFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            if (source is GameObject || source is Transform) return;
            foreach (FieldInfo f in SerializedFields(source.GetType()))
                f.SetValue(target, Remap(f.GetValue(source), map, 0));
        }

        private static object Remap(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                {
                    Array copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(array.GetValue(i), map, depth + 1), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType:
                {
                    IList copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Remap(item, map, depth + 1));
                    return copy;
                }
            }
            Type type = value.GetType();
            // Beyond depth 4 nested values keep their original references in this stub, while
            // Unity serializes nested data up to ten levels deep.
            if (type.IsPrimitive || type.IsEnum || depth > 4 || typeof(Delegate).IsAssignableFrom(type)) return value;
            if (type.IsValueType || type.GetCustomAttribute<SerializableAttribute>() != null)
            {
                object copy = type.IsValueType ? value : CloneShallow(value);
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsInitOnly) f.SetValue(copy, Remap(f.GetValue(value), map, depth + 1));
                return copy;
            }
            return value;
        }

        private static object CloneShallow(object value)
            => typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }
}
