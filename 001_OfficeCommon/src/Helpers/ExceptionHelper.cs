using System;
using System.Linq;
using System.Reflection;

namespace OfficeCommon.Helpers
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Adds the additional params to the Exception object's Data property. This allows us to record
        /// additional data for exception handling.
        /// </summary>
        /// <typeparam name="T">Exception type to operate on.</typeparam>
        /// <param name="ex">The exception object.</param>
        /// <param name="method">The method info.</param>
        /// <param name="values">Param values passed to the method.</param>
        public static void AddAdditionalParams<T>(this T ex, MethodBase method, params object[] values)
            where T : Exception
        {
            // A null exception or null Data is skipped without error.
            if (ex != null && ex.Data != null)
            {
                // If method is null, every value is keyed by its position instead.
                var parameters = method?.GetParameters();

                for (int i = 0; i < values.Length; i++)
                {
                    object key;
                    // Values beyond the parameter count are keyed by index. For example, with
                    // parameters (a, b) and three values, the keys are "a", "b" and 2.
                    if (parameters != null && i < parameters.Length)
                        key = parameters[i].Name;
                    else
                        key = i;

                    // The first value for a key wins. Nulls and non-simple objects are skipped, so
                    // Data only holds simple values.
                    if (!ex.Data.Contains(key) && values[i] != null &&
                        values[i].GetType().IsSimpleType())
                        ex.Data.Add(key, values[i]);
                }
            }
        }

        /// <summary>
        /// Value types, which include enums and any struct, pass the first check. Strings pass
        /// through the explicit list.
        /// </summary>
        private static bool IsSimpleType(this Type type)
        {
            return type.IsValueType || type.IsPrimitive ||
                   new[] {
                       typeof(string),
                       typeof(decimal),
                       typeof(DateTime),
                       typeof(DateTimeOffset),
                       typeof(TimeSpan),
                       typeof(Guid)
                   }.Contains(type) ||
                   Convert.GetTypeCode(type) != TypeCode.Object;

        }
    }
}
