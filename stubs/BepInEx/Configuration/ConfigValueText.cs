// Stand-in for BepInEx (a small working replacement, written from the callers): the text form of
// the setting types the plug-in uses, as written in and read from a config file.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    internal static class ConfigValueText
    {
        public static bool Supports(Type type)
        {
            return type == typeof(bool) || type == typeof(float) || type == typeof(double)
                || type == typeof(int) || type == typeof(string) || type.IsEnum
                || type == typeof(KeyboardShortcut);
        }

        public static string ToText(object value, Type type)
        {
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(float))
            {
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(double))
            {
                return ((double)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(int))
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(string))
            {
                return (string)value ?? "";
            }
            // Enums and KeyboardShortcut: their own ToString is their text form.
            return value.ToString();
        }

        /// <summary>
        /// Throws when the text is not a value of the type.
        /// </summary>
        public static object FromText(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type == typeof(float))
            {
                return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type == typeof(double))
            {
                return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type == typeof(int))
            {
                return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(string))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            throw new NotSupportedException("No text form for " + type.Name + ".");
        }
    }
}
