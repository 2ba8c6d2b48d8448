// Stand-in for what loading a scene gives a behaviour before its Awake: the engine deserializes every
// serialized field (public, or marked SerializeField). The scenes themselves are not part of this tree, so each
// reference a scene would have set and that is still null, or holds a component its code made with new (one on no
// object: the scene's is loaded over it) (for the engine's own UI components, their reference properties) gets
// a plain object of the field's type, or of the kind the project's code casts it to (`as T`, `(T)`)
// where that is one of the type's kinds (a combo box's expand button, an Area its code takes as a ToggleButton; a scroll
// view's scrollbar, a MyScrollbar) (a component the behaviour requires, its one reference of that type: the one on its
// own object, if of that kind; several of that type are parts of their own, as a window's panel and preview;
// one its component requires of an abstract type: its first concrete kind) (GameObjects here carry a RectTransform, as a scene's UI
// objects do; it is a Transform to 3D code): a child
// GameObject holding the component (of an abstract type, its first concrete kind, one wrapping none of that type where
// there is one; its own fields filled the same way), a GameObject, an empty string, an empty
// array or list, a blank asset (material, texture, sprite: missing art; a GameObject made so gives a blank mesh renderer
// when asked for one, or mesh filter), a settings asset (ScriptableObject) with its declared values, or a new instance of a [Serializable] class (the
// project's, or the engine's: a RectOffset, an AnimationCurve, a GUIContent) (made
// without a constructor when the project's class has no plain one, as the engine makes it; a
// [Serializable] struct's references are filled in place). Nothing is drawn or configured beyond that. A GameObject
// made for a GameObject reference starts inactive, as a scene's hidden panels are, and so does one made for a reference
// named as a prefab or template, as a prefab asset is, and one holding the scene's art or physics (a renderer, a
// collider): what they hold wakes when the code shows them; a copy the code instantiates from one is live, as a
// prefab's copy is. The rest are an object's own parts and are active in it, as the scene loads them: its behaviours
// (the project's, a screen's panels hidden by their canvases, and the engine's, a screen's controls: its buttons, input
// fields) and its containers (Transforms, so what the code puts there is live); they wake when their object does (a
// prefab's, in each copy of it); an object made here holds the project's behaviour its code looks for on it, and below
// it the one its code looks for in its children. The scene's UI objects stretch over their parents, a behaviour's root
// object (one its singleton makes) over the screen, as the scene's canvas is the screen; a prefab's or template's parts
// and a scroll view's content keep their own size.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace UnityEngine
{
    static class SceneDefaults
    {
        // deep enough for what a live panel's parts hold (a date picker's day items' font styles)
        const int MaxDepth = 12;
        [ThreadStatic] static int depth;
        /// <summary>The project's types being filled now: a reference back to one of them (a cycle) is left null.</summary>
        [ThreadStatic] static HashSet<Type> filling;
        /// <summary>The project's behaviours made by their code on a new object of their name (as a singleton makes its
        /// instance, the scene having none yet): the scene holds one, which the references to its kind are.</summary>
        static readonly Dictionary<Type, Component> singletons = new Dictionary<Type, Component>();

        internal static void Fill(Component owner)
        {
            filling ??= new HashSet<Type>();
            if (!(owner.transform is RectTransform)) owner.gameObject.AddComponent<RectTransform>();
            bool engineType = owner.GetType().Assembly == typeof(SceneDefaults).Assembly;
            if (!engineType && owner.transform.parent == null && owner.name == owner.GetType().Name) { lock (singletons) singletons[owner.GetType()] = owner; Stretch((RectTransform)owner.transform); }
            if (depth >= MaxDepth || (!filling.Add(owner.GetType()) && !engineType)) return;
            depth++;
            try
            {
                FillFields(owner, owner.gameObject, typeof(MonoBehaviour));
                FillEngineReferences(owner);
            }
            finally { depth--; if (!engineType) filling.Remove(owner.GetType()); }
        }

        static void FillFields(object target, GameObject holder, Type stopAt)
        {
            for (var t = target.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)) continue;
                    var current = f.GetValue(target);
                    // a component its code made with new has no object (the engine makes none so): the scene's is loaded over it
                    if (current is Component made && made.gameObject == null) current = null;
                    if (current != null && f.FieldType.IsValueType && f.FieldType.IsSerializable && !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && depth < MaxDepth)
                    {
                        // a [Serializable] struct's own references are filled as a class's are
                        depth++;
                        try { FillFields(current, holder, typeof(object)); }
                        finally { depth--; }
                        f.SetValue(target, current);
                    }
                    if (current != null) continue;
                    // a behaviour's one reference to a component it requires is the one on its own object, as the editor wires it
                    // (if of its kind); several references of that type are as many parts of it (a window's panel and its
                    // preview), each an object of its own
                    var kind = Kind(f, f.FieldType, target.GetType());
                    if (target is Component owner && Requires(owner.GetType(), f.FieldType) && References(owner.GetType(), f.FieldType) == 1 && owner.GetComponent(kind) is Component own) { f.SetValue(target, own); continue; }
                    var value = Create(kind, f.Name, holder);
                    if (value != null) f.SetValue(target, value);
                }
            }
        }

        /// <summary>How many serialized fields of this type the behaviour has (its own and its project's base classes').</summary>
        static int References(Type owner, Type field)
        {
            int n = 0;
            for (var t = owner; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.FieldType == field && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)) n++;
            return n;
        }

        static bool Requires(Type owner, Type field)
        {
            foreach (RequireComponent rc in owner.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 }) if (t != null && field.IsAssignableFrom(t)) return true;
            return false;
        }

        /// <summary>
        /// The engine's own UI components (and the project's kinds of them) keep their serialized references (a
        /// scroll view's content and viewport, a toggle's graphic, ...) behind properties here.
        /// </summary>
        static void FillEngineReferences(Component owner)
        {
            foreach (var p in owner.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (p.DeclaringType.Assembly != typeof(SceneDefaults).Assembly || !p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0 || !typeof(Component).IsAssignableFrom(p.PropertyType)) continue;
                if (p.GetValue(owner) != null) continue;
                var value = Create(Kind(p.GetGetMethod(), p.PropertyType, owner.GetType()), p.Name, owner.gameObject);
                if (value != null) p.SetValue(owner, value);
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
                if (type.IsAbstract) type = Concrete(type);
                if (type == null || type.ContainsGenericParameters || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null || (filling.Contains(type) && type.Assembly != typeof(SceneDefaults).Assembly)) return null;
                // a scene holds one object of a behaviour its code finds as a singleton, and its references to that kind are
                // that one: once the code made it (finding none yet here), a reference filled after is that object
                lock (singletons) if (singletons.TryGetValue(type, out var one) && one != null) return one;
                var child = Child(name, holder);
                // an object's own behaviours and containers are live in it (a screen's panels and controls, the engine's
                // ones too, a live panel's parts, a prefab's parts: awake when it is shown or copied); the prefabs and
                // templates named so, and the scene's art and physics (renderers, colliders), wait to be shown
                var lower = name.ToLowerInvariant();
                if ((typeof(Behaviour).IsAssignableFrom(type) || typeof(Transform).IsAssignableFrom(type)) && !lower.Contains("prefab") && !lower.Contains("template"))
                    child.SetActive(true);
                // a component it requires of an abstract type is, on a scene's object, one of its concrete kinds
                foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                    foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                        if (rt != null && rt.IsAbstract && child.GetComponent(rt) == null && Concrete(rt) is Type kind) child.AddComponent(kind);
                return typeof(Transform).IsAssignableFrom(type) ? child.AddComponent(type) ?? child.transform : child.AddComponent(type);
            }
            // the scene's assets, blank: a material on an unnamed shader, a 1x1 texture, a sprite over one
            if (type == typeof(Shader)) return Shader.Find(name);
            if (type == typeof(Material)) return new Material(Shader.Find(name)) { name = name };
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(1, 1) { name = name };
            if (type == typeof(Sprite)) return Sprite.Create(new Texture2D(1, 1) { name = name }, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            // a settings asset of the project's (a ScriptableObject): the values its class declares, its references filled
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && depth < MaxDepth)
            {
                var asset = ScriptableObject.CreateInstance(type);
                depth++;
                try { FillFields(asset, holder, typeof(ScriptableObject)); }
                finally { depth--; }
                return asset;
            }
            if (typeof(Object).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface || type.IsValueType || typeof(Delegate).IsAssignableFrom(type)) return null;
            // the engine makes a serialized class of the project's without calling a constructor when it has no plain one
            bool plain = type.GetConstructor(Type.EmptyTypes) != null;
            if (!type.IsSerializable || depth >= MaxDepth || !plain && (type.Assembly == typeof(object).Assembly || (type.Namespace ?? "").StartsWith("System"))) return null;
            var value = plain ? Activator.CreateInstance(type) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            depth++;
            try { FillFields(value, holder, typeof(object)); }
            finally { depth--; }
            return value;
        }

        static readonly HashSet<Assembly> read = new HashSet<Assembly>();
        static readonly Dictionary<(Module, int), List<(Type code, Type kind)>> casts = new Dictionary<(Module, int), List<(Type, Type)>>();
        static readonly Dictionary<short, OpCode> opCodes = new Dictionary<short, OpCode>();
        /// <summary>The kind the project's code casts a member's reference to (`field as T`, `(T)obj.Property`), where that is
        /// a kind of its declared type: the scene holds that kind there (the most derived one; a cast in a subclass of the
        /// member's class holds for that subclass's objects only). Each assembly of the project's (one that uses the engine)
        /// is read once, from its methods' IL: a field's load or a property's getter directly followed by isinst or castclass.</summary>
        static Type Kind(MemberInfo member, Type declared, Type owner)
        {
            lock (casts)
            {
                if (opCodes.Count == 0)
                    foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)) { var op = (OpCode)f.GetValue(null); opCodes[op.Value] = op; }
                var loaded = AppDomain.CurrentDomain.GetAssemblies();
                if (loaded.Length != read.Count)
                    foreach (var a in loaded)
                        if (read.Add(a) && !a.IsDynamic && Array.Exists(a.GetReferencedAssemblies(), r => r.Name == typeof(SceneDefaults).Assembly.GetName().Name)) ReadCasts(a);
                if (casts.TryGetValue((member.Module, member.MetadataToken), out var found))
                    foreach (var (code, kind) in found)
                        if (kind.IsSubclassOf(declared) && (code.IsAssignableFrom(owner) || !member.DeclaringType.IsAssignableFrom(code))) declared = kind;
                return declared;
            }
        }

        static void ReadCasts(Assembly assembly)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            Type[] types;
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (var t in types)
                foreach (var m in t?.GetMethods(all) ?? new MethodInfo[0])
                {
                    var il = m.GetMethodBody()?.GetILAsByteArray();
                    for (int i = 0, last = 0, lastToken = 0; il != null && i < il.Length;)
                    {
                        var op = opCodes[il[i] == 0xFE ? (short)(0xFE00 | il[i + 1]) : il[i]];
                        var ot = op.OperandType;
                        int size = ot == OperandType.InlineNone ? 0 : ot == OperandType.ShortInlineBrTarget || ot == OperandType.ShortInlineI || ot == OperandType.ShortInlineVar ? 1
                            : ot == OperandType.InlineVar ? 2 : ot == OperandType.InlineI8 || ot == OperandType.InlineR ? 8 : 4;
                        int token = size == 4 ? BitConverter.ToInt32(il, i + op.Size) : 0;
                        i += op.Size + size + (ot == OperandType.InlineSwitch ? 4 * token : 0);
                        if ((op == OpCodes.Isinst || op == OpCodes.Castclass) && (last == OpCodes.Ldfld.Value || last == OpCodes.Call.Value || last == OpCodes.Callvirt.Value))
                            try
                            {
                                Type[] args = t.IsGenericType ? t.GetGenericArguments() : null, margs = m.IsGenericMethod ? m.GetGenericArguments() : null;
                                var member = last == OpCodes.Ldfld.Value ? m.Module.ResolveField(lastToken, args, margs) : (MemberInfo)m.Module.ResolveMethod(lastToken, args, margs);
                                // the code is its outermost class's (a lambda's or an iterator's class is nested in it)
                                var code = t;
                                while (code.DeclaringType != null) code = code.DeclaringType;
                                var key = (member.Module, member.MetadataToken);
                                if (!casts.ContainsKey(key)) casts[key] = new List<(Type, Type)>();
                                casts[key].Add((code, m.Module.ResolveType(token, args, margs)));
                            }
                            catch (Exception) { }
                        last = op.Value; lastToken = token;
                    }
                }
        }

        static readonly Dictionary<Type, Type> concrete = new Dictionary<Type, Type>();
        /// <summary>A reference typed by an abstract component holds one of its concrete kinds (the first by name), one that
        /// stands alone where there is one: not a kind wrapping another of that kind (a serialized reference to one: a
        /// motion input's UI blocker or its double click, which in a scene wrap a plain input, as the mouse's click).</summary>
        static Type Concrete(Type abstractType)
        {
            if (concrete.TryGetValue(abstractType, out var found)) return found;
            Type[] types;
            try { types = abstractType.Assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
            found = null;
            bool foundWraps = false;
            foreach (var t in types)
                if (t != null && !t.IsAbstract && !t.ContainsGenericParameters && abstractType.IsAssignableFrom(t) && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                {
                    bool wraps = Wraps(t, abstractType);
                    if (found == null || foundWraps && !wraps || foundWraps == wraps && string.CompareOrdinal(t.FullName, found.FullName) < 0) (found, foundWraps) = (t, wraps);
                }
            return concrete[abstractType] = found;
        }

        /// <summary>Whether a kind holds a serialized reference to another of the given kind.</summary>
        static bool Wraps(Type type, Type kind)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && kind.IsAssignableFrom(f.FieldType)) return true;
            return false;
        }

        /// <summary>A scene's object made here holds, below it, the project's behaviour its code looks for there (a
        /// child the scene gives it, live as its panels are); null for any other object or kind.</summary>
        internal static Component SceneChild(GameObject holder, Type type)
        {
            if (!SceneBehaviour(holder, type)) return null;
            var child = Child(type.Name, holder);
            child.SetActive(true);
            return child.AddComponent(type);
        }

        /// <summary>And on itself, the project's behaviour its code looks for there (a toolbar toggle's tooltip); null for
        /// any other object or kind.</summary>
        internal static Component SceneComponent(GameObject holder, Type type) => SceneBehaviour(holder, type) ? holder.AddComponent(type) : null;

        static bool SceneBehaviour(GameObject holder, Type type) =>
            holder.placeholder && !type.IsAbstract && typeof(MonoBehaviour).IsAssignableFrom(type) && type.Assembly != typeof(SceneDefaults).Assembly;

        static Canvas sceneCanvas;
        /// <summary>The scene's UI hangs under its canvas: the one a UI object made here finds above itself.</summary>
        internal static Canvas SceneCanvas => sceneCanvas != null ? sceneCanvas : sceneCanvas = Object.FindObjectOfType<Canvas>() ?? new GameObject("Canvas").AddComponent<Canvas>();

        static void Stretch(RectTransform rect) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero; }

        static GameObject Child(string name, GameObject holder)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.placeholder = true;
            go.art = true;
            var rect = go.AddComponent<RectTransform>();
            // the scene's UI stretches over its parent (a layout's root over the screen's canvas); a prefab's or a template's
            // parts and a scroll view's content (sized by what it holds) keep their own size
            var lower = name.ToLowerInvariant();
            if (!lower.Contains("prefab") && !lower.Contains("template") && lower != "content") Stretch(rect);
            go.transform.SetParent(holder.transform, false);
            return go;
        }
    }
}
