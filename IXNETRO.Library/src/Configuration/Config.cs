/*
 * Reads appSettings keys as nullable values, so a caller can tell an unset key from a set one.
 */
using System;
using System.Configuration;

namespace IXNETRO.Library.Configuration
{
    /// <summary>
    /// Typed reads of appSettings; an absent or empty key gives null.
    /// </summary>
    public static class Config
    {
        public static bool? GetNullableBoolean(string key)
        {
            var value = ConfigurationManager.AppSettings[key];
            if (value.IsNullOrEmpty_IXNETRO(true))
                return null;
            // The trimmed text goes to bool.Parse, which accepts "true" or "false" in any case and
            // throws FormatException on anything else.
            return bool.Parse(value.Trim());
        }

        public static T? GetNullableEnum<T>(string key) where T : struct
        {
            var value = ConfigurationManager.AppSettings[key];
            if (value.IsNullOrEmpty_IXNETRO(true))
                return null;
            // Matching ignores case and accepts member names or numbers; an unknown name throws
            // ArgumentException.
            return (T)Enum.Parse(typeof(T), value.Trim(), true);
        }
    }
}
