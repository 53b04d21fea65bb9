/*
 * Converts between JSON text and plain trees of Dictionary<string,object>, List<object> and scalar
 * values, and the rest of the code builds, reads and writes these trees. Lookups return null or an
 * empty list instead of throwing, so callers can chain them through absent keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace PellaVik {
    public static class Json {
        /// <summary>
        /// Items are read as key, value pairs. An odd trailing item is ignored, and a repeated key
        /// keeps its last value.
        /// </summary>
        public static Dictionary<string,object> Map(params object[] pairs){Dictionary<string,object> d=new Dictionary<string,object>();for(int i=0;i+1<pairs.Length;i+=2)d[(string)pairs[i]]=pairs[i+1];return d;}
        /// <summary>
        /// Date parsing is off, so date-like strings stay strings. A further successful Read means
        /// trailing text, as in {"a":1} x, and it fails like any other parse error.
        /// </summary>
        public static object Parse(string text){try{using(JsonTextReader r=new JsonTextReader(new StringReader(text??"")){DateParseHandling=DateParseHandling.None}){JToken t=JToken.ReadFrom(r);if(r.Read())throw new FormatException("Unexpected text after the JSON value.");return Tree(t);}}catch(JsonException e){throw new FormatException(e.Message,e);}}
        static object Tree(JToken t){JObject o=t as JObject;if(o!=null){Dictionary<string,object> d=new Dictionary<string,object>();foreach(JProperty p in o.Properties())d[p.Name]=Tree(p.Value);return d;}JArray a=t as JArray;if(a!=null)return a.Select(Tree).ToList();return ((JValue)t).Value;}
        public static object Get(object map,string key){Dictionary<string,object> d=map as Dictionary<string,object>;object v;return d!=null&&d.TryGetValue(key,out v)?v:null;}
        public static string Str(object v){if(v==null)return "";IFormattable f=v as IFormattable;return f!=null?f.ToString(null,CultureInfo.InvariantCulture):v.ToString();}
        public static List<object> Arr(object v){return v as List<object>??new List<object>();}
        public static string Write(object v){return JsonConvert.SerializeObject(v,Formatting.Indented);}
    }
}
