// Stand-in for Melmedex.DataModel.* (Core, Core.Definitions, JsonSerializer), the maker's document
// store (not served by any registry). DataStore keeps each object in memory as a BSON document
// (MongoDB.Bson), so the Bson attributes take effect and every read is a copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Tools.Common;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;

namespace Melmedex.DataModel.Core
{
    public class DataStore
    {
        readonly Dictionary<string, (Type Type, BsonDocument Document)> _objects = new Dictionary<string, (Type, BsonDocument)>();

        public void StoreObject(string id, object obj)
        {
            lock (_objects)
            {
                _objects[id] = (obj.GetType(), obj.ToBsonDocument(obj.GetType()));
            }
        }

        public void UpdateObject(string id, object obj)
        {
            StoreObject(id, obj);
        }

        public void DeleteObject(string id)
        {
            lock (_objects)
            {
                _objects.Remove(id);
            }
        }

        public T GetObjectById<T>(string id)
        {
            return (T)GetObjectById(id, typeof(T));
        }

        public object GetObjectById(string id, Type type)
        {
            lock (_objects)
            {
                return _objects.TryGetValue(id, out var entry) ? BsonSerializer.Deserialize(entry.Document, type) : null;
            }
        }

        public void UpdateProperty(string id, string name, object value)
        {
            Change(id, obj => obj.GetType().GetProperty(name).SetValue(obj, value));
        }

        public void PushToPropertyList(string id, string name, object value)
        {
            Change(id, obj => ((IList)obj.GetType().GetProperty(name).GetValue(obj)).Add(value));
        }

        void Change(string id, Action<object> change)
        {
            lock (_objects)
            {
                if (!_objects.TryGetValue(id, out var entry))
                    return;
                var obj = BsonSerializer.Deserialize(entry.Document, entry.Type);
                change(obj);
                StoreObject(id, obj);
            }
        }

        public Func<object, bool> CreateSearchFilter(string name1, object value1, string name2, object value2, Type type)
        {
            return obj => type.IsInstanceOfType(obj)
                && Equals(type.GetProperty(name1).GetValue(obj), value1)
                && Equals(type.GetProperty(name2).GetValue(obj), value2);
        }

        public long Count(Func<object, bool> filter)
        {
            lock (_objects)
            {
                return _objects.Values.Select(e => BsonSerializer.Deserialize(e.Document, e.Type)).Count(filter);
            }
        }
    }

    public class DataStoreServiceSettings : ServiceSettings
    {
        public DataStoreServiceSettings()
        {
            Type = typeof(DataStoreService).GetTypeAndAssemblyName();
        }

        public List<string> DataStoreNames { get; set; } = new List<string>();
    }

    public class DataStoreService : Service
    {
        public DataStoreService(DataStoreServiceSettings settings) : base(settings)
        {
            DataStores = settings.DataStoreNames.ToDictionary(name => name, name => new DataStore());
        }

        public Dictionary<string, DataStore> DataStores { get; }
    }
}

namespace Melmedex.DataModel.Core.Definitions
{
    public class PropertyDefinition
    {
        public PropertyDefinition(string name, string description, string typeName, object defaultValue)
        {
            Name = name;
            Description = description;
            TypeName = typeName;
            DefaultValue = defaultValue;
        }

        public string Name { get; }
        public string Description { get; }
        public string TypeName { get; }
        public object DefaultValue { get; }
    }

    public class PropertyDefinitions : List<PropertyDefinition>
    {
        public void AddProperty(PropertyDefinition property)
        {
            Add(property);
        }
    }
}

namespace Melmedex.DataModel.JsonSerializer
{
    public static class SerializerTools
    {
        // Keeps the concrete type of the value ($type) so that a receiver reads it back as what it was.
        public static string Serialize<T>(T value)
        {
            return JsonConvert.SerializeObject(value, typeof(T), new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto });
        }
    }
}
