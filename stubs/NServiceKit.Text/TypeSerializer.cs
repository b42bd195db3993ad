// Stand-in for the NServiceKit.Text serializer package: replacement written for this project, handing on to ServiceStack.Text.
using System.Text.Json;

namespace NServiceKit.Text
{
    /// <summary>
    /// JSV text serializer. Maps and lists that were written as JSON are read through the JSON reader, since the
    /// same stored values reach this code in either form. Null or empty text reads back as the default value.
    /// </summary>
    public static class TypeSerializer
    {
        static TypeSerializer()
        {
            TextConfig.Apply();
        }

        public static string SerializeToString<T>(T value)
        {
            return ServiceStack.Text.TypeSerializer.SerializeToString(value);
        }

        public static T DeserializeFromString<T>(string value)
        {
            if (string.IsNullOrEmpty(value)) return default(T);
            if (IsJsonContainer(value)) return ServiceStack.Text.JsonSerializer.DeserializeFromString<T>(value);
            return ServiceStack.Text.TypeSerializer.DeserializeFromString<T>(value);
        }

        private static bool IsJsonContainer(string value)
        {
            var text = value.TrimStart();
            if (!text.StartsWith("{") && !text.StartsWith("[")) return false;
            try
            {
                using (JsonDocument.Parse(text))
                {
                    return true;
                }
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
