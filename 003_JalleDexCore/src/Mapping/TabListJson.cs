using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace JalleDex.Core.Mapping
{
    /// <summary>
    /// JSON as plain objects: a list is a List&lt;object&gt;, an object a Dictionary&lt;string, object&gt;, a whole
    /// number a long, any other number a double. Text that is not JSON throws <see cref="FormatException"/>.
    /// </summary>
    internal static class TabListJson
    {
        public static object Parse(string text)
        {
            try
            {
                using (var document = JsonDocument.Parse(text)) return Value(document.RootElement);
            }
            catch (JsonException error) { throw new FormatException(error.Message, error); }
        }

        private static object Value(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Array: return element.EnumerateArray().Select(Value).ToList();
                case JsonValueKind.Object: return element.EnumerateObject().ToDictionary(p => p.Name, p => Value(p.Value), StringComparer.Ordinal);
                case JsonValueKind.String: return element.GetString();
                case JsonValueKind.Number: return element.TryGetInt64(out var whole) ? (object)whole : element.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
