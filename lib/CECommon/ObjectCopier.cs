using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CECommon
{
    /// <summary>
    /// Deep copy. Like the binary formatter it replaces, it copies the fields of [Serializable]
    /// types (skipping [NonSerialized] ones), keeps shared references and cycles, and restores
    /// the runtime type of interface- and base-typed members.
    /// </summary>
    public static class ObjectCopier
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { IgnoreSerializableAttribute = false },
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        };

        public static T Clone<T>(this T source)
        {
            if (source == null) return default;
            var json = JsonConvert.SerializeObject(source, typeof(object), settings);
            return (T)JsonConvert.DeserializeObject(json, typeof(object), settings);
        }
    }
}
