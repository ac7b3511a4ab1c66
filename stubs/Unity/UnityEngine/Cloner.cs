/*
 * Stand-in for Unity's Instantiate: a deep copy of a GameObject hierarchy. Like Unity it builds
 * each component anew and copies only its serialized fields (public or [SerializeField]), pointing
 * references inside the copied hierarchy at their copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    static class Cloner
    {
        internal static Object Clone(Object original, Transform parent)
        {
            var root = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copies = new List<(Component from, Component to)>();
            var copy = CopyTree(root, parent, map, copies);
            copy.name = root.name + "(Clone)";
            foreach (var (from, to) in copies) CopyFields(from, to, map);
            // Awake/OnEnable once every field is in place, like a prefab coming out whole.
            foreach (var go in copy.Hierarchy()) if (go.activeInHierarchy) PlayerLoop.ActiveChanged(go, true);
            return original is GameObject ? copy : map[original];
        }

        static GameObject CopyTree(GameObject from, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> copies)
        {
            var to = new GameObject(from.name) { tag = from.tag, layer = from.layer };
            to.SetActiveSilently(from.activeSelf);
            map[from] = to;
            map[from.transform] = to.transform;
            to.transform.SetParent(parent, false);
            to.transform.SetLocalPositionAndRotation(from.transform.localPosition, from.transform.localRotation);
            to.transform.localScale = from.transform.localScale;
            foreach (var c in from.components.Where(c => c is not Transform))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.gameObject = to;
                clone.name = to.name;
                if (c is Behaviour b && !b.enabled) ((Behaviour)clone).SetEnabledSilently(false);
                to.components.Add(clone);
                map[c] = clone;
                copies.Add((c, clone));
            }
            foreach (var child in from.transform.children) CopyTree(child.gameObject, to.transform, map, copies);
            return to;
        }

        /// <summary>
        /// Any value that is not a Unity object or an array of them is assigned as the same
        /// reference, so Lists, nested serializable classes and even unserializable public fields
        /// such as a Dictionary end up shared with the original, and Lists of objects are not
        /// remapped. Unity instead copies serializable values through serialization and leaves
        /// unserializable fields at their constructor values.
        /// </summary>
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map) => value switch
        {
            Object o when map.TryGetValue(o, out var copy) => copy,
            Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()) => RemapArray(a, map),
            _ => value,
        };

        static Array RemapArray(Array a, Dictionary<Object, Object> map)
        {
            var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
            for (var i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
            return copy;
        }
    }
}
