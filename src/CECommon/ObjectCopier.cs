using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CECommon
{
    public static class ObjectCopier
    {
        /// <summary>
        /// Deep copy of an object that keeps its runtime type
        /// </summary>
        public static T Clone<T>(T source)
        {
            var jsonSettings = new JsonSerializerSettings()
            {
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                TypeNameHandling = TypeNameHandling.Auto,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
            };
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source, typeof(T), jsonSettings), jsonSettings);
        }
    }

    /// <summary>
    /// Serialises only the properties that can be set again
    /// </summary>
    public class WritablePropertiesOnlyResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            return base.CreateProperties(type, memberSerialization).Where(p => p.Writable).ToList();
        }
    }
}
