// Stand-in for the Android device behind Unity's AndroidJavaObject and AndroidJavaClass: a Java
// class is stood in by the loaded .NET type whose full name is the Java class name, and calls go
// to it by reflection. java.lang.String and java.lang.reflect.Array stand in for the Java ones.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        private readonly Type _Class;
        private readonly object _Instance;

        public AndroidJavaObject(string className, params object[] args)
        {
            _Class = FindClass(className);
            _Instance = Activator.CreateInstance(_Class, Unwrap(args));
        }

        internal AndroidJavaObject(Type javaClass, object instance)
        {
            _Class = javaClass;
            _Instance = instance;
        }

        public void Call(string methodName, params object[] args)
        {
            Invoke(_Instance, methodName, args);
        }

        public ReturnType Call<ReturnType>(string methodName, params object[] args)
        {
            return Convert<ReturnType>(Invoke(_Instance, methodName, args));
        }

        public void CallStatic(string methodName, params object[] args)
        {
            Invoke(null, methodName, args);
        }

        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args)
        {
            return Convert<ReturnType>(Invoke(null, methodName, args));
        }

        public FieldType GetStatic<FieldType>(string fieldName)
        {
            FieldInfo field = _Class.GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return Convert<FieldType>(field != null ? field.GetValue(null) : _Class.GetProperty(fieldName).GetValue(null));
        }

        internal static Type FindClass(string className)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(className);
                if (type != null)
                {
                    return type;
                }
            }
            // Unity reports a missing class as an AndroidJavaException; this stub throws a plain
            // Exception that only carries the Java exception name in its message.
            throw new Exception("java.lang.ClassNotFoundException: " + className);
        }

        private static object[] Unwrap(object[] args)
        {
            var values = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                var javaObject = args[i] as AndroidJavaObject;
                values[i] = javaObject == null ? args[i] : javaObject is AndroidJavaClass ? javaObject._Class : javaObject._Instance;
            }
            return values;
        }

        private object Invoke(object target, string methodName, object[] args)
        {
            object[] values = Unwrap(args);
            BindingFlags flags = BindingFlags.Public | (target == null ? BindingFlags.Static : BindingFlags.Instance);
            foreach (MethodInfo method in _Class.GetMethods(flags))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name == methodName && parameters.Length == values.Length
                    && Array.TrueForAll(parameters, p => values[p.Position] == null || p.ParameterType.IsInstanceOfType(values[p.Position])))
                {
                    return method.Invoke(target, values);
                }
            }
            // Here too Unity would throw an AndroidJavaException, while the stub throws a plain
            // Exception.
            throw new Exception("java.lang.NoSuchMethodError: " + methodName);
        }

        private static T Convert<T>(object value)
        {
            if (typeof(T) == typeof(AndroidJavaObject) && value != null && !(value is AndroidJavaObject))
            {
                value = new AndroidJavaObject(value.GetType(), value);
            }
            return (T)value;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(FindClass(className), null)
        {
        }
    }
}

namespace java.lang
{
    /// <summary>Stands in for java.lang.String: one string value.</summary>
    public class String
    {
        private readonly string _Value;

        public String(string value)
        {
            _Value = value;
        }

        public override string ToString()
        {
            return _Value;
        }
    }
}

namespace java.lang.reflect
{
    /// <summary>Stands in for java.lang.reflect.Array: makes and fills arrays of a Java class.</summary>
    public static class Array
    {
        public static object newInstance(object componentType, int length)
        {
            return System.Array.CreateInstance((Type)componentType, length);
        }

        public static void set(object array, int index, object value)
        {
            ((System.Array)array).SetValue(value, index);
        }
    }
}
