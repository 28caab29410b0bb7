// Stand-in for the ProperSave mod (saves a run and loads it back): the save file with the data
// other mods add to it, the two events they subscribe to, and, in the marked host part, saving to
// and loading from a file. Written from how SaitamaMod reaches it by reflection. Not ProperSave's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ProperSave
{
    public class SaveFile
    {
        /// <summary>Raised while a save is gathered: mods put their blocks into the dictionary.</summary>
        public static event Action<Dictionary<string, object>> OnGatherSaveData;

        /// <summary>
        /// Each mod's block by key: the mod's own object while gathering, its JSON text once the
        /// save has been written or read from disk.
        /// </summary>
        public Dictionary<string, object> ModdedData { get; } = new Dictionary<string, object>();

        /// <summary>The block stored under key, as the mod's type; default when there is none.</summary>
        public T GetModdedData<T>(string key)
        {
            if (!ModdedData.TryGetValue(key, out object stored) || stored == null) return default;
            if (stored is T typed) return typed;
            if (stored is string json) return (T)Json.Read(json, typeof(T));
            return default;
        }

        internal void Gather() => OnGatherSaveData?.Invoke(ModdedData);
    }

    public static class Loading
    {
        /// <summary>Raised when a save has been loaded, with that save.</summary>
        public static event Action<SaveFile> OnLoadingEnded;

        /// <summary>The save being loaded (set before OnLoadingEnded).</summary>
        public static SaveFile CurrentSave { get; internal set; }

        internal static void End(SaveFile save) => OnLoadingEnded?.Invoke(save);
    }

    /// <summary>
    /// The host part (ProperSave's own menu and run hooks do this in the game; its API has no such
    /// members): write the current run's save to a file, and load one back.
    /// </summary>
    public static class ProperSaveHost
    {
        /// <summary>Gathers every mod's block (OnGatherSaveData) and writes them as JSON to path.</summary>
        public static SaveFile Save(string path)
        {
            var save = new SaveFile();
            save.Gather();
            var file = new SavedFile();
            foreach (var pair in save.ModdedData)
                file.ModdedData[pair.Key] = pair.Value is string text ? text : Json.Write(pair.Value);
            File.WriteAllText(path, Json.Write(file), new UTF8Encoding(false));
            return save;
        }

        /// <summary>Reads a save written by Save, makes it CurrentSave and raises OnLoadingEnded.</summary>
        public static SaveFile Load(string path)
        {
            var file = (SavedFile)Json.Read(File.ReadAllText(path, Encoding.UTF8), typeof(SavedFile));
            var save = new SaveFile();
            foreach (var pair in file.ModdedData) save.ModdedData[pair.Key] = pair.Value;
            Loading.CurrentSave = save;
            Loading.End(save);
            return save;
        }
    }

    /// <summary>The file on disk: each mod's block as its JSON text.</summary>
    [DataContract]
    internal class SavedFile
    {
        [DataMember] public Dictionary<string, string> ModdedData = new Dictionary<string, string>();
    }

    internal static class Json
    {
        private static readonly DataContractJsonSerializerSettings Settings = new DataContractJsonSerializerSettings
        {
            UseSimpleDictionaryFormat = true,
        };

        public static string Write(object value)
        {
            using var stream = new MemoryStream();
            new DataContractJsonSerializer(value.GetType(), Settings).WriteObject(stream, value);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static object Read(string json, Type type)
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return new DataContractJsonSerializer(type, Settings).ReadObject(stream);
        }
    }
}
