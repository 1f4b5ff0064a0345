using System;

namespace Plugin.AutoClosing.App.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The value of T with exactly this name, or null. A number is not a name.
        /// </summary>
        public static T? ParseToEnum<T>(this string value) where T : struct
        {
            if (value == null || !Enum.IsDefined(typeof(T), value))
            {
                return null;
            }

            return (T)Enum.Parse(typeof(T), value);
        }
    }
}
