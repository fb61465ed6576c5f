/*
 * Reads develop.json through a FileTag created with "CONFIG", and falls back to an empty
 * JsonObject when the file is missing or does not parse, so ConfigData is never null after
 * construction. If the config holds a "ConfigFiles" object, every other .json file the tag lists
 * is added to it, keyed by file name.
 */
using DalraDor.File;
using DalraDor.JsonDictionary;
using System.IO;

namespace DalraDor.Develop
{
    public class DevelopConfig
    {
        public JsonObject ConfigData { get; private set; }
        private DevelopManager manager;
        private FileTag Tag;

        private string DevelopConfigFilename = "develop.json";
        private string ConfigFilesPath = "ConfigFiles";

        public DevelopConfig(DevelopManager manager)
        {
            this.manager = manager;

            LoadConfigFile();
        }

        private void LoadConfigFile()
        {
            Tag = new FileTag("CONFIG", "");
            string json = Tag.ReadFile(DevelopConfigFilename);
            if (json != null)
            {
                ConfigData = Json.ParseJson(json);
            }

            if (ConfigData == null)
            {
                ConfigData = new JsonObject();
            }

            AddOtherConfigFiles();
        }

        private void AddOtherConfigFiles()
        {
            JsonObject subObject = ConfigData[ConfigFilesPath] as JsonObject;
            if(subObject != null)
            {
                var names = Tag.GetFiles();
                foreach (var item in names)
                {
                    // Lowercasing makes both checks case-insensitive, so "Develop.JSON" is skipped
                    // as well. The file is read by the lowercased path but keyed by the file name
                    // in its original case.
                    string filepath = item.ToLower();
                    if(filepath == DevelopConfigFilename)
                        continue;

                    if(Path.GetExtension(filepath) != ".json")
                        continue;

                    var filename = Path.GetFileName(item);
                    string json = Tag.ReadFile(filepath);
                    if (json != null)
                    {
                        var data = Json.ParseJson(json);
                        if(data != null)
                        {
                            subObject.Add(filename, data);
                            continue;
                        }
                    }
                    // A file that fails to read or parse still gets its key, with a JSON null as
                    // its value.
                    subObject.Add(filename, new JsonNullValue());
                }
            }
        }
    }
}
