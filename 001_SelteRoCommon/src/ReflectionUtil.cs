using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SelteRo.Common
{
    /// <summary>
    /// Provides access to the Reflection class library.
    /// </summary>
    public static class ReflectionUtil
    {
        private static object _lockCache = new object();

        private static Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();

        /// <summary>
        /// Create an instance of an object give the st type as string parameter
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="strDataType"></param>
        public static T CreateInstance<T>(string strDataType) where T : class
        {
            if (string.IsNullOrEmpty(strDataType))
            {
                return null;
            }

            Type objecttype = null;

            // The prefix only namespaces the key inside this cache; lookups and failures are keyed
            // by the caller's string as given.
            string cacheKey = "SelteRo.Common.Types." + strDataType;
            lock (_lockCache)
            {
                if (!_typeCache.ContainsKey(cacheKey))
                {
                    objecttype = Type.GetType(strDataType);
                    if (objecttype == null)
                    {
                        // Fallback keeps the type name up to and including the first comma, or the
                        // whole name and a comma when it has none, and appends T's assembly.
                        objecttype = Type.GetType((strDataType.Contains(",") ? strDataType.Substring(0, strDataType.IndexOf(",") + 1) : strDataType + ",") +
                                                  typeof(T).Assembly);
                    }

                    if (objecttype == null)
                    {
                        // Failed lookups are not cached, so every later call with the same name
                        // retries resolution.
                        throw new Exception("Could not create object of type " + strDataType + " (null)");
                    }

                    _typeCache[cacheKey] = objecttype;
                }
                else
                {
                    objecttype = _typeCache[cacheKey];
                }
            }

            try
            {
                // Requires a public parameterless constructor; a type not assignable to T returns
                // null rather than throwing.
                return Activator.CreateInstance(objecttype) as T;
            }
            catch (Exception ex)
            {
                throw new Exception("Could not create object of type " + strDataType, ex);
            }
        }

        private static IDictionary<string, MethodInfo> methodCache = new Dictionary<string, MethodInfo>();

        private static ReaderWriterLockSlim _lockMethodCache =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);


        /// <summary>
        /// Gets the method data from a certain type
        /// </summary>
        /// <param name="typeStr"></param>
        /// <param name="method"></param>
        public static MethodInfo GetMethod(string typeStr, string method)
        {
            // Spaces are stripped so "A, B" and "A,B" share one cache entry and resolve alike.
            typeStr = typeStr.Replace(" ", "");

            try
            {
                // The read lock is released before the write lock is taken, so two threads may
                // both resolve the same method; the second write simply overwrites with an equal
                // entry.
                _lockMethodCache.EnterReadLock();
                if (methodCache.ContainsKey(method + ":" + typeStr))
                {
                    return methodCache[method + ":" + typeStr];
                }
            }
            finally
            {
                _lockMethodCache.ExitReadLock();
            }

            try
            {
                _lockMethodCache.EnterWriteLock();
                var type = Type.GetType(typeStr);
                if (type == null)
                {
                    return null;
                }

                // Throws on overloaded names; the catch turns that, like unknown types or methods,
                // into null without caching.
                var methodInfo = type.GetMethod(method);
                if (methodInfo == null)
                {
                    return null;
                }

                methodCache[method + ":" + typeStr] = methodInfo;
                return methodInfo;
            }
            catch
            {
                return null;
            }
            finally
            {
                _lockMethodCache.ExitWriteLock();
            }
        }

        /// <summary>
        /// Checks to see if the supplied assembly is present in the current appdomain
        /// </summary>
        /// <param name="assemblyName"></param>
        /// <returns></returns>
        public static bool IsAssemblyPresent(string assemblyName)
        {
            // Compares the simple assembly name exactly and only sees assemblies already loaded,
            // not ones that could be loaded.
            return AppDomain.CurrentDomain.GetAssemblies().Any(x => x.GetName().Name == assemblyName);
        }
    

        /// <summary>
        /// Sets each public writable property that a key names, ignoring case, to the key's value
        /// converted to the property's type.
        /// </summary>
        public static void FillFromDictionary(this object target, Dictionary<string, object> values)
        {
            if (target == null || values == null)
                return;

            foreach (var property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var key = values.Keys.FirstOrDefault(k => string.Equals(k, property.Name, StringComparison.OrdinalIgnoreCase));
                if (key == null || !property.CanWrite || property.GetIndexParameters().Length > 0)
                    continue;

                var value = values[key];
                if (value != null && !property.PropertyType.IsInstanceOfType(value))
                {
                    value = property.PropertyType == typeof(SettingsDictionary) && value is IDictionary<string, object> dictionary
                        ? new SettingsDictionary(dictionary)
                        : ConvertUtils.Cast(value, property.PropertyType, property.PropertyType.GetDefault(), false);
                }
                property.SetValue(target, value ?? property.PropertyType.GetDefault(), null);
            }
        }
}
}
