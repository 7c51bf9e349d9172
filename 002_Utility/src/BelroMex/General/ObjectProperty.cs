/*
 * Builds editable, tree-shaped views of objects by reflection. ObjectPropertyCollection lists an
 * object's public non-indexer properties as ObjectProperty entries and, when the object is
 * enumerable, adds one '[]' entry; it sorts the list with primitives first and lists last.
 * FromMethod builds the same kind of collection from a method's parameters, backed by an argument
 * array. Each ObjectProperty reads and writes through its GetValue and SetValue delegates, and its
 * nested collections come through Children, built on first request and then cached. GetValueString
 * and SetValueString convert between values and text, using "NULL" for null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace WPFExtensionLibrary.General {
   public class ObjectPropertyCollection : Collection<ObjectProperty>
   {
      /// <summary>
      /// Set by the constructor when the source is enumerable; it holds the single '[]' entry
      /// appended to the list.
      /// </summary>
      public ObjectProperty EnumerableProperty { get; set; } = null;

      public ObjectPropertyCollection()
      {

      }

      /// <summary>
      /// Each argument starts from the declared default if there is one, else a new value-type
      /// instance (0 for int), else null. Every entry's getter and setter read and write the shared
      /// args array, so edits made through the returned Properties show up in MethodArgs.Args.
      /// </summary>
      public static MethodArgs FromMethod(MethodBase method)
      {
         var parameters = method.GetParameters();
         var ret = new ObjectPropertyCollection();
         var args = new object[parameters.Length];


         for (int i = 0; i < args.Length; i++)
         {
            // Copies the loop variable so each lambda captures its own slot; capturing i directly
            // would make every entry use the final value of i.
            var index = i;
            if (parameters[i].HasDefaultValue)
               args[i] = parameters[i].DefaultValue;
            else
            if (parameters[i].ParameterType.IsValueType)
               args[i] = Activator.CreateInstance(parameters[i].ParameterType);
            else
               args[i] = null;

            ret.Add(new ObjectProperty(parameters[i].Name, method.DeclaringType.Name, parameters[i].ParameterType,
               (o) => args[index],
               (o,o2) => args[index] = o2));            
         }

         return new MethodArgs(ret, args);
      }

      public ObjectPropertyCollection(object source, string name = "")
      {
         Instance = source;
         Type type = source.GetType();
         // Derived types are visited first, so a name already seen marks a base property hidden by
         // a derived one, and only the first one found is kept.
         var foundNames = new HashSet<string>();
         while (
            type != typeof(object))
         {
            foreach (PropertyInfo pi in type.GetProperties())
            {
               // exclude indexers
               if (pi.GetIndexParameters().Length != 0)
               {
                  continue;
               }
               // don't show hidden properties
               if (foundNames.Contains(pi.Name))
               {
                  continue;
               }
               foundNames.Add(pi.Name);
               Add(new ObjectProperty(pi));
            }
            type = type.BaseType;
         }

         // The name passed in becomes the prefix of the '[]' entry and of its element names.
         if (source is IEnumerable)
         {
            if (EnumerableProperty == null)
               EnumerableProperty = ObjectProperty.FromIEnumerable(name?? "", source.GetType().Name, (IEnumerable)source, this);
            Add(EnumerableProperty);
         }

         // sort the list in order of primitive types, other types, then lists
         var arr = Items.ToArray();
         // Primitive and string entries come first; next, entries without '[]' in the name come
         // before those with it; ties are ordered by name. For example, Count (int), Owner (a
         // class) and Items[] sort as Count, Owner, Items[].
         Array.Sort(arr, (x, y) =>
         {
            int val = 0;
            if (x.IsPrimativeType && !y.IsPrimativeType) return -1;
            if (!x.IsPrimativeType && y.IsPrimativeType) return 1;

            if (x.Name.Contains("[]") && !y.Name.Contains("[]")) val = 1;
            else if (!x.Name.Contains("[]") && y.Name.Contains("[]")) val = -1;
            else val = x.Name.CompareTo(y.Name);

            return val;
         });

         // Refills the underlying list directly instead of going through Add.
         Items.Clear();
         foreach (var item in arr)
            Items.Add(item);

      }

      /// <summary>
      /// The object the collection was built from; it stays unset for the empty constructor and for
      /// FromMethod.
      /// </summary>
      public object Instance { get; set; }
   }

   public class MethodArgs
   {
      public MethodArgs(ObjectPropertyCollection properties, object[] args)
      {
         this.Properties = properties;
         Args = args;
      }

      public ObjectPropertyCollection Properties { get; private set; }
      public object[] Args { get; private set; }
   }

   public class ObjectProperty
   {
      private static int mCounter = 0;
      public bool IsExpanded { get; set; } = false;

      /// <summary>
      /// Used by containers of these objects to provide a specified value
      /// </summary>
      public object OverrideInstance
      {
         get;
         protected set;
      } = null;

      /// <summary>
      /// GetValue takes the owning instance. SetValue is null for entries that cannot be edited.
      /// Children is null for entries with nothing to expand, and GetChildren then returns null.
      /// </summary>
      public Func<object, object> GetValue { get; private set; } = null;
      public Action<object, object> SetValue { get; private set; } = null;
      public Func<object, ObjectPropertyCollection> Children { get; private set; } = null;

      /// <summary>
      /// Primitive and string properties get a setter and no children; all other types get children
      /// and no setter, so they are edited only through their own members.
      /// </summary>
      public ObjectProperty(PropertyInfo pi)
      {
         Name = pi.Name;
         mCounter++;
         ClassName= pi.DeclaringType.Name;
         PropertyType = pi.PropertyType;
         ObjectPropertyCollection pc = null;

         GetValue = (o) =>
         {
            return pi.GetValue(o);
         };

         if (pi.PropertyType.IsPrimitive ||
            pi.PropertyType == typeof(string))
         {
            SetValue = (o, v) =>
            {
               pi.SetValue(o, v);
            };
         }
         else
         {            
            // Returns null while the property value is null. The first non-null value builds the
            // nested collection, which is cached in pc and returned on every later call.
            Children = (o) =>
            {
               var src = pi.GetValue(o);
               if (src == null)
                  return null;
               if (pc == null)
                  pc = new ObjectPropertyCollection(src, Name);
               return pc;
            };
         }
      }

      public ObjectProperty(string name, string className, Type propertyType, Func<object, object> getValue, Action<object, object> setValue = null,
         Func<object, ObjectPropertyCollection> getChildren = null)
      {
         Name = name;
         mCounter++;
         ClassName = className;
         PropertyType = propertyType;

         GetValue = getValue;
         SetValue = setValue;
         Children = getChildren;
      }

      public static ObjectProperty FromIEnumerable(string name, string className, IEnumerable source, ObjectPropertyCollection sourcePC)
      {
         // Looks up IEnumerable<T> by its name; the element type is its T, or object for a
         // non-generic enumerable.
         var genIface = source.GetType().GetInterface(typeof(IEnumerable<>).Name);
         var typeOfEnum = typeof(object);
         
         if (genIface != null)
            typeOfEnum = genIface.GetGenericArguments()[0];

         ObjectProperty ret = null;         
         // The '[]' entry shows fixed text as its value. Expanding it enumerates source once and
         // caches one entry per element, named like "Items[1]" for the second element of "Items".
         // The lambda captures ret, but reads it only when Children runs, after ret has been
         // assigned.
         ret = new ObjectProperty(name + "[]", className, typeof(IEnumerable),
                                  (o) => "Click To Expand Enumeration",
                                  null,
                                  (src) =>
         {
            if (ret.mEnumerableCollection == null)
            {
               ret.mEnumerableCollection = new ObjectPropertyCollection();
               int i = 0;
               foreach (var item in source)
               {
                  var op = new ObjectProperty(string.Format("{0}[{1}]", name, i), className, typeOfEnum,
                                 null, null, null) { OverrideInstance = item, mEnumerableCollection = FromEntryInEnum(item)};

                  op.GetValue = (o2) => op.OverrideInstance;
                  op.Children = (o2) => op.mEnumerableCollection;
                  ret.mEnumerableCollection.Add(op);

                  // The index and list are kept so SetValueString can write a primitive element
                  // back into the list; mUnderlyingList is null when source is not an IList.
                  op.mIndex = i;
                  op.mUnderlyingList = source as IList;

                  i++;
               }
            }

            return ret.mEnumerableCollection;
         });

         return ret;      
      }


      /// <summary>
      /// Returns null for null, primitive or string entries, which leaves them without children.
      /// </summary>
      private static ObjectPropertyCollection FromEntryInEnum(object entry)
      {
         ObjectPropertyCollection ret = null;
         if (entry != null && !entry.GetType().IsPrimitive && entry.GetType() != typeof(string))
            ret = new ObjectPropertyCollection(entry);

         return ret;
      }



      private ObjectPropertyCollection mEnumerableCollection = null;
      private int mIndex = -1;
      private IList mUnderlyingList;

      public string Name { get; private set; }
      public string ClassName { get; private set; }
      public Type PropertyType { get; private set; }

      /// <summary>
      /// The same primitive-or-string test that the sort in ObjectPropertyCollection relies on.
      /// </summary>
      public bool IsPrimativeType { get => PropertyType.IsPrimitive || PropertyType == typeof(string); }
      public ObjectPropertyCollection GetChildren(object instance)
      {
         return Children?.Invoke(instance);
      }

      public string GetValueString(object target)
      {
         // Null values render as "NULL", the text that SetValueString maps back to null.
         return GetValue(target)?.ToString() ?? "NULL";
      }

      /// <summary>
      /// Text is converted to PropertyType with Convert.ChangeType, so "42" becomes the int 42 for
      /// an int entry. When the target is a primitive or string and the entry came from an
      /// indexable list, the value goes into the list slot and is mirrored into OverrideInstance,
      /// because such element entries are built without a setter.
      /// </summary>
      public void SetValueString(object target, string value)
      {
         if (value == "NULL")
            SetValue(target, null);
         else
         if (target != null && (target.GetType().IsPrimitive || target.GetType() == typeof(string)) &&
             mIndex >= 0 && mUnderlyingList != null)
         {
            mUnderlyingList[mIndex] = Convert.ChangeType(value, PropertyType);
            OverrideInstance = Convert.ChangeType(value, PropertyType);
         }
         else
            SetValue(target, Convert.ChangeType(value, PropertyType));
      }
   }
}
