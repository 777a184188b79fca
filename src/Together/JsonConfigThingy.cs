/*
 * Keeps named settings as JSON tokens in memory, loaded from a file under Unity's persistent data
 * path when the object is constructed and written back only when Save is called. Set turns any
 * value into a token, and TryGet turns it back into the requested type. TryGet returns false for a
 * missing key, a null entry or a value that will not convert. Load and Save catch every exception
 * and log it, so an unreadable or missing file leaves an empty set of values instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace Together
{
    /// <summary>
    /// A JSON file of named values in the game's save folder, read when first made and written by Save.
    /// </summary>
    public class JsonConfigThingy
    {
        private readonly string filePath;
        private Dictionary<string, JToken> values = new Dictionary<string, JToken>();

        public JsonConfigThingy(string filename)
        {
            filePath = Path.Combine(UnityEngine.Application.persistentDataPath, filename);
            Load();
        }

        public void Set(string key, object value)
        {
            // A null value is stored as an explicit JSON null, which TryGet then reports as
            // absent.
            values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        public bool TryGet(string key, Type type, out object value)
        {
            value = null;
            if (!values.TryGetValue(key, out JToken token) || token == null || token.Type == JTokenType.Null)
                return false;
            try
            {
                value = token.ToObject(type);
                return true;
            }
            catch (Exception e)
            {
                // A value of the wrong kind is skipped and the setting keeps its default.
                Plugin.log?.LogError($"{Path.GetFileName(filePath)}: \"{key}\" is not a {type.Name}: {e.Message}");
                return false;
            }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                // The whole dictionary is written in one go, replacing the file; loaded keys that
                // were never Set are written back unchanged.
                File.WriteAllText(filePath, JsonConvert.SerializeObject(values, Formatting.Indented));
            }
            catch (Exception e)
            {
                Plugin.log?.LogError($"{Path.GetFileName(filePath)} save failed: {e}");
            }
        }

        public void Load()
        {
            try
            {
                // A file whose content is the literal null deserializes to null, so the ?? keeps
                // values from ever being null.
                values = File.Exists(filePath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(filePath)) ?? new Dictionary<string, JToken>()
                    : new Dictionary<string, JToken>();
            }
            catch (Exception e)
            {
                Plugin.log?.LogError($"{Path.GetFileName(filePath)} load failed: {e}");
                values = new Dictionary<string, JToken>();
            }
        }
    }
}
