/*
 * Creates, loads and saves the project description as XML. The root folder tree is serialized,
 * while the path properties are skipped by the serializer and rebuilt from the project file path.
 * The project directory is the file path with its extension removed.
 */
using System;
using System.Collections.Generic;
using FileFolderTreeview.Models;
using System.IO;
using System.Xml.Serialization;
using SandboxLib;
using Newtonsoft.Json;
using SandboxLib.Utils;

namespace CodeModel.Blockly.Models
{
    public class BlocklyProject
    {
        /// <summary>
        /// Extra types passed to the XML serializer so derived items stored under Root can be
        /// written and read.
        /// </summary>
        public static Type[] xmlExtraTypes = new []{typeof(TimelineItem), typeof(ExportItem)};

        public BlocklyProjectVersion Version { get; set; }

        public FolderItem Root { get; set; }

        [XmlIgnore]
        public string Filepath { get; set; }

        [XmlIgnore]
        public string SolutionDir { get; set; }

        [XmlIgnore]
        public string ProjectDir { get; set; }

        [XmlIgnore]
        public string TexturesDir { get { return Path.Combine(SolutionDir, "Textures"); } }

        public static BlocklyProject Create(string filepath)
        {
            // For a path dir/Game.proj, SolutionDir is dir and ProjectDir and Root are dir/Game.
            var bproject = new BlocklyProject()
            {
                Version = BlocklyProjectVersion._1,
                Filepath = filepath,
                SolutionDir = Path.GetDirectoryName(filepath),
                ProjectDir = filepath.Remove(filepath.Length - Path.GetExtension(filepath).Length),
                Root = new FolderItem(filepath.Remove(filepath.Length - Path.GetExtension(filepath).Length)) { Sort = false },
            };

            DirectoryExt.Create(bproject.TexturesDir);
            DirectoryExt.Create(bproject.ProjectDir);

            return bproject;
        }

        public static BlocklyProject Load(string filepath)
        {
            var bproject = XmlFile.Load<BlocklyProject>(filepath, xmlExtraTypes);
            // Load failure yields null rather than a partial project.
            if (bproject == null) return null;

            bproject.Filepath = filepath;
            bproject.SolutionDir = Path.GetDirectoryName(filepath);
            bproject.ProjectDir = filepath.Remove(filepath.Length - Path.GetExtension(filepath).Length);

            // The root folder path is not taken from the file but set to the current project
            // directory.
            bproject.Root.Filepath = bproject.ProjectDir;

            // Every version is currently accepted as is.
            switch (bproject.Version)
            {
                case BlocklyProjectVersion._1:
                default:
                    break;
            }

            return bproject;
        }

        public void Save(bool isAutosave)
        {
            // Locking on the save session keeps concurrent saves from interleaving. The file goes
            // to the session path, and a user save then commits it through UserSaveSession.
            lock (BProject.saveSession)
            {
                XmlFile.Save(this, BProject.saveSession.ToSolutionSessionFilepath(Filepath), false, xmlExtraTypes);

                if (!isAutosave)
                {
                    BProject.saveSession.UserSaveSession();
                }
            }
        }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create the object.
        /// </summary>
        public BlocklyProject()
        {

        }

    }
}
