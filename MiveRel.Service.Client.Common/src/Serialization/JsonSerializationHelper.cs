/*
 * Static JSON helpers in two families. The methods ending in New use Json.NET's JsonConvert with
 * default settings. ToJson and FromJson use DataContractJsonSerializer over an in-memory stream,
 * so Json.NET attributes such as JsonProperty or JsonConverter take effect only in the first
 * family.
 */
using Newtonsoft.Json;

using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace MiveRel.Service.Client.Common.Serialization
{
    public class JsonSerializationHelper
    {
        public static T FromJsonNew<T>(string jsonObjectToDeserialize)
        {
            return JsonConvert.DeserializeObject<T>(jsonObjectToDeserialize);
        }
        public static string ToJsonNew(object o)
        {
            return JsonConvert.SerializeObject(o);
        }
        public static string ToJson<T>(T objectToSerialize)
        {
            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(T));
                ser.WriteObject(ms, objectToSerialize);
                // Rewinding is required, or the reader would start at the end of the stream and
                // return an empty string.
                ms.Position = 0;
                using (var sr = new StreamReader(ms))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public static T FromJson<T>(string jsonObjectToDeserialize)
        {
            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(T));
                using (var sw = new StreamWriter(ms))
                {
                    sw.Write(jsonObjectToDeserialize);
                    // Flushing pushes the buffered text into the stream before the rewind. Without
                    // it, ReadObject would see an empty or partial stream.
                    sw.Flush();
                    ms.Position = 0;
                    return (T)ser.ReadObject(ms);
                }
            }
        }

        /// <summary>
        /// Non-generic form for when the target type is known only at runtime. The caller must cast
        /// the result.
        /// </summary>
        public static Object FromJson(string jsonObjectToDeserialize, Type t)
        {
            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(t);
                using (var sw = new StreamWriter(ms))
                {
                    sw.Write(jsonObjectToDeserialize);
                    sw.Flush();
                    ms.Position = 0;
                    return ser.ReadObject(ms);
                }
            }
        }
    }
}
