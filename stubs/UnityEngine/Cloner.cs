// Stand-in for the engine's Instantiate (the engine can't be had here): a new instance of each component
// (field initializers run), serialized fields copied from the original, references into the cloned
// hierarchy pointed at the clones, references outside it kept, children cloned.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const int MaxDepth = 10;
        private static readonly Dictionary<Type, bool> s_structsWithReferences = new Dictionary<Type, bool>();

        internal static Object Instantiate(Object original, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");

            Dictionary<Object, Object> clones = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                Object asset = (Object)CreateInstance(original.GetType());
                asset.name = original.name + "(Clone)";
                CopyFields(original, asset, clones, 0);
                return asset;
            }

            GameObject root = CloneHierarchy(sourceRoot, null, clones);
            root.name = sourceRoot.name + "(Clone)";
            if (sourceRoot.transform.parent != null)
            {
                root.transform.m_localPosition = sourceRoot.transform.position;
                root.transform.m_localRotation = sourceRoot.transform.rotation;
                root.transform.m_localScale = sourceRoot.transform.lossyScale;
            }
            if (position.HasValue)
            {
                root.transform.m_localPosition = position.Value;
                root.transform.m_localRotation = rotation.Value;
            }

            foreach (KeyValuePair<Object, Object> pair in clones)
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, clones, 0);
                    FillSerializedNulls(pair.Value, 0);
                }
            }
            EngineHost.RefreshActiveState(root);
            return clones[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> clones)
        {
            GameObject clone = new GameObject(source.name);
            clone.layer = source.layer;
            clone.isStatic = source.isStatic;
            clone.SetActiveSilently(source.activeSelf);
            clones[source] = clone;

            foreach (Component component in source.m_components)
            {
                if (component.m_destroyed)
                    continue;
                Transform sourceTransform = component as Transform;
                if (sourceTransform != null)
                {
                    if (sourceTransform.GetType() != typeof(Transform))
                        clone.ReplaceTransform((Transform)CreateInstance(sourceTransform.GetType()));
                    clone.transform.m_localPosition = sourceTransform.m_localPosition;
                    clone.transform.m_localRotation = sourceTransform.m_localRotation;
                    clone.transform.m_localScale = sourceTransform.m_localScale;
                    clones[sourceTransform] = clone.transform;
                    continue;
                }
                Component cloneComponent = (Component)CreateInstance(component.GetType());
                clone.Attach(cloneComponent);
                clones[component] = cloneComponent;
            }

            if (parent != null)
                clone.transform.SetParentSilently(parent, false);
            foreach (Transform child in source.transform.m_children)
                CloneHierarchy(child.gameObject, clone.transform, clones);
            return clone;
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(type, true);
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        //--------------------------------------------------------------------------------------------------------------
        // The engine serializes public fields and [SerializeField] ones, of serializable types only.
        private static bool IsSerialized(FieldInfo field)
        {
            return !field.IsStatic && !field.IsInitOnly && !field.IsLiteral && !field.IsNotSerialized
                && (field.IsPublic || field.IsDefined(typeof(SerializeField), false))
                && IsSerializableType(field.FieldType);
        }

        private static bool IsSerializableType(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
                return true;
            // Unlike the engine, which serializes no array or list whose elements are themselves
            // arrays or lists, a nested one passes here, because the element type is checked by
            // the same rules and an array or list of a serializable type counts as serializable.
            if (type.IsArray)
                return type.GetArrayRank() == 1 && IsSerializableType(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return IsSerializableType(type.GetGenericArguments()[0]);
            // Serializable structs and classes of the game and the engine stand-in; not .NET collections.
            return type.IsSerializable && !type.IsAbstract && !type.IsInterface
                && !typeof(Delegate).IsAssignableFrom(type) && !(type.Namespace ?? string.Empty).StartsWith("System");
        }

        private static bool HasReferenceFields(Type type)
        {
            bool found;
            if (s_structsWithReferences.TryGetValue(type, out found))
                return found;
            found = false;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                found |= !field.FieldType.IsValueType || (field.FieldType != type && HasReferenceFields(field.FieldType));
            s_structsWithReferences[type] = found;
            return found;
        }

        // The engine's serializer never leaves a serialized field null unless it holds an Object: a
        // string is empty, an array or list empty, and a serializable class a new instance.
        internal static void FillSerializedNulls(object target, int depth)
        {
            if (depth >= MaxDepth)
                return;
            for (Type type = target.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field) || typeof(Object).IsAssignableFrom(field.FieldType) || field.FieldType.IsValueType)
                        continue;
                    object value = field.GetValue(target);
                    if (value == null)
                    {
                        if (field.FieldType == typeof(string))
                            value = string.Empty;
                        else if (field.FieldType.IsArray)
                            value = Array.CreateInstance(field.FieldType.GetElementType(), 0);
                        else
                            value = CreateInstance(field.FieldType);
                        field.SetValue(target, value);
                    }
                    if (value is IList)
                    {
                        foreach (object item in (IList)value)
                        {
                            if (item != null && !(item is Object) && !(item is string) && !item.GetType().IsValueType)
                                FillSerializedNulls(item, depth + 1);
                        }
                    }
                    else if (!(value is string))
                    {
                        FillSerializedNulls(value, depth + 1);
                    }
                }
            }
        }

        private static void CopyFields(object source, object destination, Dictionary<Object, Object> clones, int depth)
        {
            for (Type type = source.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerialized(field))
                        field.SetValue(destination, CopyValue(field.GetValue(source), clones, depth));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> clones, int depth)
        {
            if (value == null)
                return null;
            Object obj = value as Object;
            if (obj != null)
            {
                Object clone;
                return clones.TryGetValue(obj, out clone) ? clone : obj;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || (type.IsValueType && !HasReferenceFields(type)))
                return value;

            Array array = value as Array;
            if (array != null)
            {
                Array arrayCopy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; ++i)
                    arrayCopy.SetValue(CopyValue(array.GetValue(i), clones, depth), i);
                return arrayCopy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList listCopy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                    listCopy.Add(CopyValue(item, clones, depth));
                return listCopy;
            }
            if (depth >= MaxDepth)
                return type.IsValueType ? value : null;

            // A boxed struct is copied first, then its serialized fields; a class gets a new instance.
            object copy = type.IsValueType ? RuntimeHelpers.GetObjectValue(value) : CreateInstance(type);
            // The copy keeps the value's runtime type, so a derived class in a field of a base
            // class survives the clone, where the engine's serializer, without
            // [SerializeReference], rebuilds such a field as its declared type.
            CopyFields(value, copy, clones, depth + 1);
            return copy;
        }
    }
}
