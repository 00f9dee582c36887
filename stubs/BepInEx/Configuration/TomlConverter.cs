// Stand-in for the text form of config values in the .cfg file.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Turns setting values into the text written after "key = " and back.</summary>
    internal static class TomlConverter
    {
        internal static bool CanConvert(Type type)
        {
            // Only strings, bools, enums, shortcuts and the built-in number types are accepted
            // here, whereas BepInEx's own converter also handles Unity's Color, Vector2, Vector3,
            // Vector4 and Quaternion, so binding those throws in this stub.
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
                || type == typeof(float) || type == typeof(double) || type == typeof(decimal)
                || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
                || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte);
        }

        internal static string Serialize(object value, Type type)
        {
            if (type == typeof(string))
                return Escape((string)value ?? string.Empty);
            if (type == typeof(bool))
                return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut))
                return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum)
                return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string))
                return Unescape(text);
            if (type == typeof(bool))
                return bool.Parse(text);
            if (type == typeof(KeyboardShortcut))
                return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    result.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'r': result.Append('\r'); break;
                    case 'n': result.Append('\n'); break;
                    case 't': result.Append('\t'); break;
                    default: result.Append(next); break;
                }
            }
            return result.ToString();
        }
    }
}
