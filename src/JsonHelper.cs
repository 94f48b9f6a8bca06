using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CalvoVan {

    /// <summary>
    /// JSON through the framework's JavaScriptSerializer: objects come back as
    /// Dictionary&lt;string, object&gt; and arrays as object[].
    /// </summary>
    public static class JsonHelper {
        public static string Serialize(Dictionary<string, object> dict) {
            return new JavaScriptSerializer().Serialize(dict);
        }

        public static Dictionary<string, object> Parse(string json) {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
        }
    }
}
