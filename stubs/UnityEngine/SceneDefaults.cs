// Stand-in for what loading a scene gives a behaviour before its Awake: the engine deserializes every
// serialized field (public, or marked SerializeField). The scenes themselves are not part of this tree, so each
// reference a scene would have set and that is still null gets a plain object of the field's type: a child
// GameObject holding the component (its own fields filled the same way), a GameObject, an empty string, an empty
// array or list, or a new instance of a [Serializable] class. Nothing is drawn or configured beyond that.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class SceneDefaults
    {
        const int MaxDepth = 4;
        [ThreadStatic] static int depth;

        internal static void Fill(Component owner)
        {
            if (depth >= MaxDepth) return;
            depth++;
            try { FillFields(owner, owner.gameObject, typeof(MonoBehaviour)); }
            finally { depth--; }
        }

        static void FillFields(object target, GameObject holder, Type stopAt)
        {
            for (var t = target.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)) continue;
                    if (f.GetValue(target) != null) continue;
                    var value = Create(f.FieldType, f.Name, holder);
                    if (value != null) f.SetValue(target, value);
                }
            }
        }

        static object Create(Type type, string name, GameObject holder)
        {
            if (type == typeof(string)) return string.Empty;
            if (type == typeof(GameObject)) return Child(name, holder);
            if (type.IsArray) return type.GetArrayRank() == 1 ? Array.CreateInstance(type.GetElementType(), 0) : null;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract || type.ContainsGenericParameters) return null;
                var child = Child(name, holder);
                return typeof(Transform).IsAssignableFrom(type) ? child.AddComponent(type) ?? child.transform : child.AddComponent(type);
            }
            if (typeof(Object).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface || type.IsValueType || typeof(Delegate).IsAssignableFrom(type)) return null;
            if (!type.IsSerializable || type.GetConstructor(Type.EmptyTypes) == null || depth >= MaxDepth) return null;
            var value = Activator.CreateInstance(type);
            depth++;
            try { FillFields(value, holder, typeof(object)); }
            finally { depth--; }
            return value;
        }

        static GameObject Child(string name, GameObject holder)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            return go;
        }
    }
}
