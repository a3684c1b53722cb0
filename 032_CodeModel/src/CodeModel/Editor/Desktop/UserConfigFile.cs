using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CodeModel.Blockly;
using SandboxLib.Utils;

namespace CodeModel.Editor.Desktop
{
    /// <summary>
    /// The user's editor settings, kept as XML in the user's application data (CodeModel/config.xml).
    /// </summary>
    public class UserConfigFile
    {
        const int MaxRecentFiles = 10;

        static UserConfigFile instance;

        /// <summary>
        /// The user's CodeModel folder, which holds the settings and the error log.
        /// </summary>
        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CodeModel");

        static string Filepath => Path.Combine(Folder, "config.xml");

        /// <summary>
        /// Read on first use; the backup setting goes to the save session that does the backups.
        /// </summary>
        public static UserConfigFile Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = XmlFile.Load<UserConfigFile>(Filepath) ?? new UserConfigFile { IsFirstTimeUse = true };
                    BProject.saveSession.BackupUnsavedSessions = instance.BackupUnsavedSessions;
                }
                return instance;
            }
        }

        /// <summary>
        /// True until the settings are first saved.
        /// </summary>
        [XmlIgnore]
        public bool IsFirstTimeUse { get; private set; }

        public bool CheckForUpdatesOnStartup { get; set; } = true;

        public bool BackupUnsavedSessions { get; set; } = true;

        /// <summary>
        /// Most recent first.
        /// </summary>
        public List<string> RecentFiles { get; set; } = new List<string>();

        public void SetBackupUnsavedSessions(bool backup)
        {
            BackupUnsavedSessions = backup;
            BProject.saveSession.BackupUnsavedSessions = backup;
        }

        /// <summary>
        /// Saved at once, as the settings that the menu changes are.
        /// </summary>
        public void AddRecentFile(string filepath)
        {
            RecentFiles.Remove(filepath);
            RecentFiles.Insert(0, filepath);
            if (RecentFiles.Count > MaxRecentFiles)
            {
                RecentFiles.RemoveRange(MaxRecentFiles, RecentFiles.Count - MaxRecentFiles);
            }
            Save();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Filepath));
            XmlFile.Save(this, Filepath);
            IsFirstTimeUse = false;
        }
    }
}
