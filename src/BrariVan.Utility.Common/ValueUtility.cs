using System;

namespace BrariVan.Utility.Common
{
    /// <summary>
    /// Checks of values.
    /// </summary>
    public static class ValueUtility
    {
        /// <summary>
        /// Throws when the value is null.
        /// </summary>
        /// <param name="name">The name of the value.</param>
        /// <param name="value">The value.</param>
        public static void AssertNotNullObject(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Determines whether the string is null or empty.
        /// </summary>
        /// <param name="value">The string.</param>
        /// <returns>true when the string is null or empty.</returns>
        public static bool IsEmptyOrNullString(string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
