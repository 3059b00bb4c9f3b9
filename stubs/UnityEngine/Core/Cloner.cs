// Stand-in for Unity's Instantiate: clones a hierarchy, copies serialized fields with references into the clone remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Assembly s_Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly object s_Keep = new object(); // not copyable: the clone keeps its own initial value

        internal static Object Instantiate(Object original)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src is null) return original.CloneAsset();

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CloneObject(src, null, map);
            root.name = src.name + "(Clone)";
            foreach (var pair in map)
            {
                if (!(pair.Key is Component c) || c is Transform) continue;
                (c as ISerializationCallbackReceiver)?.OnBeforeSerialize();
                CopyFields(c, pair.Value, map, 0);
                if (c is Behaviour b) ((Behaviour)pair.Value).m_Enabled = b.m_Enabled;
                (pair.Value as ISerializationCallbackReceiver)?.OnAfterDeserialize();
            }
            if (root.inScene && root.activeInHierarchy) Activate(root);
            return (Object)map[original];
        }

        // New GameObjects and components (created with their constructors), without messages.
        static GameObject CloneObject(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = go;
            if (src.m_Transform is RectTransform) Engine.ReplaceTransform(go);
            var t = go.m_Transform;
            if (parent is not null) { t.m_Parent = parent; parent.m_Children.Add(t); }
            t.CopyFrom(src.m_Transform);
            map[src.m_Transform] = t;
            foreach (var c in src.m_Components)
                if (!(c is Transform)) map[c] = Engine.Attach(go, c.GetType());
            foreach (var k in src.m_Transform.m_Children) CloneObject(k.m_GameObject, t, map);
            return go;
        }

        static void Activate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray()) if (c is Behaviour b) Engine.Activate(b);
            foreach (var k in go.m_Transform.m_Children.ToArray()) if (k.m_GameObject.m_ActiveSelf) Activate(k.m_GameObject);
        }

        // The fields Unity would serialize: public or [SerializeField], not static, readonly or [NonSerialized].
        // The stand-in engine's own types keep all their state, so every field of theirs is copied.
        static FieldInfo[] Fields(Type type)
        {
            if (s_Fields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    bool engine = t.Assembly == s_Engine;
                    if (engine || (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && Serializable(f.FieldType, false))
                        list.Add(f);
                }
            }
            return s_Fields[type] = list.ToArray();
        }

        static bool Serializable(Type t, bool inList)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return !inList && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return !inList && Serializable(t.GetGenericArguments()[0], true);
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.Assembly == s_Engine || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = Copy(f.GetValue(src), map, depth);
                if (v != s_Keep) f.SetValue(dst, v);
            }
        }

        // A value for the clone: Objects remapped, collections and serializable classes copied, delegates re-targeted.
        static object Copy(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Delegate d:
                    Delegate result = null;
                    foreach (var part in d.GetInvocationList())
                        result = Delegate.Combine(result, part.Target != null && map.TryGetValue(part.Target, out var target)
                            ? Delegate.CreateDelegate(part.GetType(), target, part.Method) : part);
                    return result;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Item(a.GetValue(i), map, depth), i);
                    return arr;
            }
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum) return v;
            if (depth > 10) return s_Keep;
            if (v is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(Item(item, map, depth));
                return copy;
            }
            if (type.Assembly != s_Engine && !type.IsDefined(typeof(SerializableAttribute), false)) return type.IsValueType ? v : s_Keep;
            var clone = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(v, clone, map, depth + 1);
            return clone;
        }

        static object Item(object v, Dictionary<object, object> map, int depth)
        {
            var c = Copy(v, map, depth);
            return c == s_Keep ? v : c;
        }
    }
}
