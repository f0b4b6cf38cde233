/*
 * Settings shared by App and Login: the service address, the session, the alert switch, the lock
 * state and the badge position per screen. Kept as JSON in the user's application-data folder,
 * MelteZa/config.json; every handler that changes a value calls Save right away.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;

namespace MelteZa
{
    /// <summary>Настройки программы в %APPDATA%\MelteZa\config.json.</summary>
    internal class Config
    {
        /// <summary>
        /// Read each time rather than cached, so the folder follows the environment it is asked
        /// in.
        /// </summary>
        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MelteZa", "config.json");
            }
        }

        /// <summary>
        /// Service address; the user points the program elsewhere by editing it in the file.
        /// </summary>
        public string Url { get; set; } = "https://app.sugarwatch.example";
        public string Token { get; set; } = "";
        public string Email { get; set; } = "";
        public bool Notify { get; set; } = true;
        public bool Locked { get; set; }
        /// <summary>Badge position keyed by the screen's device name.</summary>
        public Dictionary<string, Point> Positions { get; set; } = new Dictionary<string, Point>();

        /// <summary>
        /// Defaults when the file is missing or unreadable; a missing file is written at once so
        /// the user has one to edit.
        /// </summary>
        public static Config Load()
        {
            if (!File.Exists(FilePath))
            {
                Config fresh = new Config();
                fresh.Save();
                return fresh;
            }
            try
            {
                return new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(FilePath))
                    ?? new Config();
            }
            catch (Exception)
            {
                return new Config();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
        }
    }
}
