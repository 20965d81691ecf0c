/*
 * Json.NET converter that reads decimals from numeric or string JSON tokens. CanWrite is false, so
 * Json.NET serializes values without it and WriteJson is never reached.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Globalization;

namespace MiveRel.Service.Client.Common
{
    public class DecimalConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(decimal) || objectType == typeof(decimal?)
                                                 || objectType == typeof(string));
        }

        public override bool CanWrite { get { return false; } }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);

            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
            {
                return token.ToObject<decimal>();
            }
            if (token.Type == JTokenType.String)
            {
                // Text is parsed with en-US rules and NumberStyles.Any, so "1,234.50" gives
                // 1234.50. Text that fails to parse gives zero instead of an error.
                if (decimal.TryParse(token.ToString(), NumberStyles.Any, new CultureInfo("en-US"), out decimal val))
                {
                    return val;
                }

                return decimal.Zero;
            }
            // A JSON null gives null only for decimal?. For plain decimal, a null or any other
            // token becomes zero, and all remaining cases throw.
            if (token.Type == JTokenType.Null && objectType == typeof(decimal?))
            {
                return null;
            }
            if (objectType == typeof(decimal))
            {
                return decimal.Zero;
            }

            throw new JsonSerializationException($"Unexpected token type: {token.Type}");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
