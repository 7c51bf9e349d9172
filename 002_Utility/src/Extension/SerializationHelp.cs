/*
 * Turns an object graph into bytes with BinaryFormatter and reads bytes back into a requested
 * type. Reading back goes through a binder that accepts only the requested type, the types
 * reachable through its serialisable fields, and generic collections of those types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace WPFExtensionLibrary.General
{
    public static class SerializationHelp
    {
        public static byte[] Serialize(this object src)
        {
            var m = new MemoryStream();

            var bf = new BinaryFormatter();
            // Every object in the graph must be serialisable, or BinaryFormatter throws
            // SerializationException.
            bf.Serialize(m, src);

            return m.ToArray();
        }

        public static T Deserialize<T>(this byte[] src) where T : class
        {
            var m = new MemoryStream(src);

            var bf = new BinaryFormatter();
            bf.Binder = new TypeBinder(typeof(T));
            // If the root object is an allowed type other than T, such as one of T's field types,
            // the result is null rather than an exception.
            return bf.Deserialize(m) as T;
        }

        //  reads back only T, the types its fields hold and the generic collections of those; any other type is refused
        private class TypeBinder : SerializationBinder
        {
            private HashSet<Type> mAllowed = new HashSet<Type>();

            public TypeBinder(Type type)
            {
                Allow(type);
            }

            /// <summary>
            /// The HashSet both records the types and stops recursion, so a type that refers to
            /// itself is visited once. The walk covers array element types, generic arguments, and
            /// the fields of every base class. DeclaredOnly means each level is read exactly once,
            /// and NonSerialized fields are skipped.
            /// </summary>
            private void Allow(Type type)
            {
                if (type == null || !mAllowed.Add(type))
                    return;
                Allow(type.GetElementType());
                foreach (var argument in type.GetGenericArguments())
                    Allow(argument);
                for (; type != null; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsNotSerialized)
                            Allow(field.FieldType);
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // If the named type cannot be loaded, type is null and the binder refuses it.
                var type = Type.GetType(typeName + ", " + assemblyName);
                //  a collection also writes its comparer and pairs, typed by the allowed types
                if (type != null && (mAllowed.Contains(type) ||
                    type.IsGenericType && type.Namespace == "System.Collections.Generic" && type.GetGenericArguments().All(mAllowed.Contains)))
                    return type;
                // Throwing here aborts the whole deserialisation.
                throw new SerializationException("The data holds " + typeName + ", which is not a type to be read back here");
            }
        }
    }

}
