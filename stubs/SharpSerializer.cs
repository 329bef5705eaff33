// Stand-in for SharpSerializer (Polenter.Serialization), whose package NuGet does not serve here:
// writes an object with the name of its type and reads it back as that type, handing the work on to Newtonsoft.Json.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Polenter.Serialization
{
    public class SharpSerializer
    {
        public void Serialize(object data, Stream stream)
        {
            using (var writer = new StreamWriter(stream, null, -1, true))
            {
                writer.Write(ToToken(data).ToString(Formatting.None));
            }
        }

        public object Deserialize(Stream stream)
        {
            using (var reader = new StreamReader(stream, null, true, -1, true))
            {
                return FromToken(JToken.Parse(reader.ReadToEnd()));
            }
        }

        // the value beside the name of its type, so that it comes back as that type
        internal static JToken ToToken(object data)
        {
            return new JObject { { "Type", data.GetType().AssemblyQualifiedName }, { "Value", JToken.FromObject(data) } };
        }

        internal static object FromToken(JToken token)
        {
            return token["Value"].ToObject(Type.GetType((string)token["Type"], true));
        }
    }
}
