/*
 * Tells whether a value is a string that is empty or only whitespace; null and values that are not
 * strings give false.
 */
using System;

namespace CYMEVEL.Data.Common
{
    public static class ConversionUtils
    {
        public static bool IsEmptyString(object value)
        {
            return value is string && String.IsNullOrWhiteSpace((string)value);
        }
    }
}
