using System;

namespace TrackIt.Utility.Common
{
    /// <summary>
    /// Helpers for checking and formatting values.
    /// </summary>
    public static class ValueUtility
    {
        /// <summary>
        /// Joins the values into one comma separated string.
        /// </summary>
        public static string GetValuesAsCSVString(params object[] values)
        {
            return string.Join(",", values);
        }

        /// <summary>
        /// Determines whether the value holds any text.
        /// </summary>
        public static bool IsNotEmptyOrNullString(string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Throws an <see cref="ArgumentNullException"/> when the value is null.
        /// </summary>
        public static void AssertNotNullObject(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
