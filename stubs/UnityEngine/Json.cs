// Stand-in for Unity's JsonUtility: Unity's field rules, with Newtonsoft.Json doing the reading and writing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Maps JsonUtility onto Newtonsoft.Json. Only the fields Content.SerializedFields picks are
    /// used, each made readable and writable, and nested values are created fresh rather than
    /// reused. A reference type is built with its parameterless constructor or, if it has none,
    /// without running any constructor.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            DateParseHandling = DateParseHandling.None,
        };

        public static string ToJson(object obj) => obj == null ? "" : JsonConvert.SerializeObject(obj, Settings);

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        public static void FromJsonOverwrite(string json, object objectToOverwrite) => JsonConvert.PopulateObject(json, objectToOverwrite, Settings);

        private sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                Content.SerializedFields(objectType).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (objectType.IsValueType) return contract;
                // Types without a parameterless constructor load as Unity loads them: no constructor runs.
                bool hasDefault = objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
                contract.DefaultCreatorNonPublic = false;
                contract.DefaultCreator = hasDefault ? () => Activator.CreateInstance(objectType, true) : () => RuntimeHelpers.GetUninitializedObject(objectType);
                return contract;
            }
        }
    }
}
