// Stand-in for the Realm package: the file format of this stand-in (not a real .realm file). It is JSON:
// { "schemaVersion": n, "objects": [ { "type": "Namespace.Type", "values": { ... } } ] }
// with properties named by [MapTo] and every link written as the index of the linked object (or of
// the object holding its primary key).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Realms.Exceptions;

namespace Realms
{
    internal static class RealmFile
    {
        public static string Read(string path)
        {
            return Access(() => File.ReadAllText(path));
        }

        public static void Write(string path, string text)
        {
            Access(() => File.WriteAllText(path, text));
        }

        /// <summary>
        /// Builds every object in the file's text; fails on text of another format or schema version.
        /// </summary>
        public static List<RealmObjectBase> Parse(string path, string text, ulong schemaVersion)
        {
            var root = JToken.Parse(text) as JObject;
            var entries = root?["objects"] as JArray;
            if (entries == null || root["schemaVersion"]?.Type != JTokenType.Integer)
                throw new InvalidDataException($"'{path}' is not a database file of this Realm stand-in.");
            if ((ulong)root["schemaVersion"] != schemaVersion)
                throw new InvalidOperationException($"'{path}' has schema version {root["schemaVersion"]}, but version {schemaVersion} was requested.");

            // All objects are created first, so links can point at any of them while the values
            // are read.
            var objects = entries.Select(e => (RealmObjectBase)Activator.CreateInstance(ObjectType((string)e["type"]))).ToList();
            var serializer = Serializer(objects);
            for (int i = 0; i < objects.Count; i++)
            {
                using (var reader = (entries[i]["values"] ?? new JObject()).CreateReader())
                    serializer.Populate(reader, objects[i]);
            }
            return objects;
        }

        public static string Format(ulong schemaVersion, List<RealmObjectBase> objects)
        {
            var serializer = Serializer(objects);
            var entries = new JArray(objects.Select(o => new JObject
            {
                ["type"] = o.GetType().FullName,
                ["values"] = JObject.FromObject(o, serializer)
            }));
            return new JObject { ["schemaVersion"] = schemaVersion, ["objects"] = entries }.ToString();
        }

        /// <summary>
        /// Finds the object type by its full name among the loaded assemblies, so a file does not
        /// depend on the assembly that wrote it.
        /// </summary>
        private static Type ObjectType(string name)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => name == null ? null : a.GetType(name, false)).FirstOrDefault(t => t != null);
            if (type == null || type.IsAbstract || !typeof(RealmObjectBase).IsAssignableFrom(type))
                throw new InvalidDataException($"The file holds an unknown object type '{name}'.");
            return type;
        }

        private static JsonSerializer Serializer(List<RealmObjectBase> objects)
        {
            return JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new Resolver(new LinkConverter(objects)) });
        }

        /// <summary>
        /// A file the app may not read or write is reported as a permission error.
        /// </summary>
        private static T Access<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new RealmPermissionDeniedException(ex.Message, ex);
            }
        }

        private static void Access(Action action)
        {
            Access(() => { action(); return 0; });
        }

        /// <summary>
        /// Names properties by [MapTo], leaves out the base-class members and writes links as indexes.
        /// </summary>
        private class Resolver : DefaultContractResolver
        {
            private readonly LinkConverter links;

            public Resolver(LinkConverter links)
            {
                this.links = links;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Ignored |= member.DeclaringType == typeof(RealmObjectBase);
                property.PropertyName = member.GetCustomAttribute<MapToAttribute>()?.Mapping ?? property.PropertyName;
                if (RealmObjectBase.IsLink(property.PropertyType))
                    property.Converter = links;
                else if (RealmObjectBase.IsLink(RealmObjectBase.ListItemType(property.PropertyType)))
                    property.ItemConverter = links;
                return property;
            }
        }

        private class LinkConverter : JsonConverter
        {
            private readonly List<RealmObjectBase> objects;
            private readonly Dictionary<RealmObjectBase, int> indexes = new Dictionary<RealmObjectBase, int>();

            public LinkConverter(List<RealmObjectBase> objects)
            {
                this.objects = objects;
                for (int i = 0; i < objects.Count; i++)
                    indexes[objects[i]] = i;
            }

            public override bool CanConvert(Type objectType)
            {
                return RealmObjectBase.IsLink(objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var link = (RealmObjectBase)value;
                writer.WriteValue(indexes.TryGetValue(link, out var index) ? index : objects.FindIndex(o => o.SameKey(link)));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                var index = reader.TokenType == JsonToken.Integer ? (long)reader.Value : -1;
                if (index < 0 || index >= objects.Count || !objectType.IsInstanceOfType(objects[(int)index]))
                    throw new InvalidDataException($"The file holds a link '{reader.Value}' that is not a {objectType.Name}.");
                return objects[(int)index];
            }
        }
    }
}
