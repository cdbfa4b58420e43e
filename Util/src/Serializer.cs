/*
 * Wraps Json.NET to convert objects to and from JSON text, with helpers that read a JSON object
 * into a dictionary or a JSON array into strings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Util
{
    [Serializable]
    [Obfuscation(Exclude = false, Feature = "-rename")]
    public class Serializer
    {
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static object DeserializeObject(string value)
        {
            return JsonConvert.DeserializeObject(value);
        }

        public static T DeserializeObject<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }

        public static IDictionary<string, object> DeserializeObjectDictionary(string value)
        {
            // Only the exact text [] maps to null. Any other array text, including [ ] with a
            // space, reaches the parser, which cannot fill a dictionary from an array.
            if (value == "[]") return null;

            return JsonConvert.DeserializeObject<Dictionary<string, object>>(value);
        }

        public static string[] DeserializeToArray(string value)
        {
            if (value == "[]") return null;

            // Each element becomes its ToString text: a string element comes back without quotes,
            // while an object or array element comes back as JSON text.
            var parsedObject = JArray.Parse(value);

            var lst = new List<string>();
            foreach (var token in parsedObject)
            {
                lst.Add(token.ToString());
            }

            return lst.ToArray();
        }
    }
}
