using System;
using System.Globalization;

namespace Universal.Common.Extensions
{
    /// <summary>
    /// Provides extension methods for string objects.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Converts the string to the specified type, using the invariant culture.
        /// </summary>
        /// <typeparam name="T">The type to convert to.</typeparam>
        /// <param name="string">The text to convert.</param>
        /// <returns>The converted value.</returns>
        public static T Parse<T>(this string @string)
        {
            return (T)Convert.ChangeType(@string, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
