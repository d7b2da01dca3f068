// Stand-in for the host's library CECommon: ObjectCopier, the deep copy of a [Serializable] object graph.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CECommon
{
    public static class ObjectCopier
    {
        public static T Clone<T>(T source)
        {
            return (T)Copy(source, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        }

        private static object Copy(object source, Dictionary<object, object> copies)
        {
            if (source == null)
            {
                return null;
            }
            var type = source.GetType();
            if (type.IsPrimitive || type.IsEnum || source is string || source is decimal || source is DateTime || source is Guid)
            {
                return source;
            }
            if (copies.TryGetValue(source, out var done))
            {
                return done;
            }
            if (source is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                copies[source] = arrayCopy;
                if (!type.GetElementType().IsPrimitive)
                {
                    for (int i = 0; i < array.Length; i++)
                    {
                        arrayCopy.SetValue(Copy(array.GetValue(i), copies), i);
                    }
                }
                return arrayCopy;
            }
            var copy = RuntimeHelpers.GetUninitializedObject(type);
            copies[source] = copy;
            for (var t = type; t != null; t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(copy, Copy(field.GetValue(source), copies));
                }
            }
            return copy;
        }
    }
}
