// Stand-in for the NServiceKit.Text serializer package: replacement written for this project, handing on to ServiceStack.Text.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace NServiceKit.Text
{
    /// <summary>
    /// JSON text serializer. Null or empty text reads back as the default value. The values of a string-to-object map
    /// come back as text: a string as itself, anything else as its JSON.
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
            return (T)DeserializeFromString(value, typeof(T));
        }

        public static object DeserializeFromString(string value, Type type)
        {
            if (string.IsNullOrEmpty(value)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type != typeof(Dictionary<string, object>)) return ServiceStack.Text.JsonSerializer.DeserializeFromString(value, type);
            var map = new Dictionary<string, object>();
            using (var document = JsonDocument.Parse(value))
            {
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    map[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.ValueKind == JsonValueKind.Null ? null : property.Value.GetRawText();
                }
            }
            return map;
        }
    }
}
