/*
 * Writes the chosen install path and add-on list to a JSON file under the system temp directory,
 * and reads the path or a combined component list back from such a file. The static fileName field
 * links the calls: the first successful save records the file path, later saves return that same
 * path, and GetConfigJSONFile hands it to other code. Config is the JSON shape shared by the
 * writer and the readers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Serialization;

namespace PelsaNix
{
    public class Config
    {
        public string CustomInstallPath { get; set; }
        public List<string> Dependencies { get; set; }
        public List<string> AddOns { get; set; }

    }

    public class ConfigManager
    {
        /// <summary>
        /// Path of the file written by the first successful save in this process; null until a save
        /// succeeds.
        /// </summary>
        static string fileName;
        public static string SaveConfigFile(string customPath, List<string> selectedAddons = null)
        {
            try
            {
                // Once a file exists, the call returns its path without writing again, so the
                // arguments of later calls are ignored.
                if (fileName != null)
                {
                    return fileName;
                }
                Config json = new Config();
                json.CustomInstallPath = customPath;
                // Dependencies is left unset, so the saved JSON carries it as null.
                json.AddOns = selectedAddons;

                string tempFolderPath = System.IO.Path.Combine(Path.GetTempPath() + "BRIVETORConfig");
                if (!Directory.Exists(tempFolderPath))
                {
                    Directory.CreateDirectory(tempFolderPath);
                }
                // The current local tick count in the name keeps each saved file name distinct.
                string filePath = System.IO.Path.Combine(tempFolderPath, string.Format(@"qikconfig.{0}.json", DateTime.Now.Ticks));

                string jsonString = JsonConvert.SerializeObject(json);
                File.WriteAllText(filePath, jsonString);
                fileName = filePath;
                return filePath;
            }
            catch (Exception ex)
            {
                // On any failure fileName stays null, so a later call attempts the save again.
                QLogger.LogException(ex);
                return null;
            }
        }

        public static string GetCustomPath(string filepath)
        {
            try
            {
                QLogger.Log("Reading custom path from config file");

                if (!File.Exists(filepath))
                {
                    QLogger.Log("Config file path invalid");
                }
                Config config = null;
                string json = File.ReadAllText(filepath);
                config = JsonConvert.DeserializeObject<Config>(json);
                // Any read or parse failure, including a missing or empty file, ends in the catch
                // and yields an empty string.
                return config.CustomInstallPath;

            }
            catch (Exception ex)
            {
                QLogger.LogException(ex);
                return string.Empty;
            }
        }

        public static List<string> GetComponentToInstall(string filepath)
        {
            List<string> list = new List<string>();
            try
            {
                QLogger.Log("Reading components from config file");
                if (!File.Exists(filepath))
                {
                    QLogger.Log("Config file path invalid");
                }
                Config config = null;
                using (StreamReader r = new StreamReader(filepath))
                {
                    string json = r.ReadToEnd();
                    config = JsonConvert.DeserializeObject<Config>(json);
                }
                // Dependencies come first, then AddOns, with duplicates kept. A file written by
                // SaveConfigFile has no Dependencies, so only its add-ons are returned.
                if (config.Dependencies != null && config.Dependencies.Count > 0)
                {
                    foreach (string component in config.Dependencies)
                    {
                        list.Add(component);
                    }
                }
                if (config.AddOns != null && config.AddOns.Count > 0)
                {
                    foreach (string component in config.AddOns)
                    {
                        list.Add(component);
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex);
                // If the file can't be read or parsed, the list comes back empty.
                return list;
            }

        }

        public static string GetConfigJSONFile()
        {
            return fileName;
        }
    }
}
