// Stand-in for the NServiceKit.Text serializer package: replacement written for this project, handing on to ServiceStack.Text.
using System;

namespace NServiceKit.Text
{
    /// <summary>
    /// JSON text serializer. Null or empty text reads back as the default value.
    /// </summary>
    public static class JsonSerializer
    {
        static JsonSerializer()
        {
            TextConfig.Apply();
        }

        public static string SerializeToString<T>(T value)
        {
            return ServiceStack.Text.JsonSerializer.SerializeToString(value);
        }

        public static T DeserializeFromString<T>(string value)
        {
            if (string.IsNullOrEmpty(value)) return default(T);
            return ServiceStack.Text.JsonSerializer.DeserializeFromString<T>(value);
        }

        public static object DeserializeFromString(string value, Type type)
        {
            if (string.IsNullOrEmpty(value)) return null;
            return ServiceStack.Text.JsonSerializer.DeserializeFromString(value, type);
        }
    }
}
