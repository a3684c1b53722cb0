/*
 * Represents an export entry in the file tree: the item owns a lazily created BlocklyTree and an
 * ExportItemInfo holding export settings such as target path, process and UV names, excluded
 * animations, cull mode, polygon layout and file format. The settings are kept out of the item's
 * own XML serialization and are loaded from and written to the item's Filepath instead.
 */
using FileFolderTreeview.Models;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace CodeModel.Blockly.Models
{
  public class ExportItem : FileItem, ITreesContainerFileItem
  {
    public ExportItemVersion Version { get; set; }

    //  Loaded at the start when the file editor is opened. Saved when user manually saves or paths are changed (e.g.
    //  renaming the file).
    [XmlIgnore]
    public ExportItemInfo ExportInfo;

    [XmlIgnore]
    public BlocklyTree Tree { get; set; }
    
    //  Default constructor for xml serialization
    public ExportItem()
    { }

    public ExportItem(string filepath) : base(filepath)
    {
      ExportInfo = new ExportItemInfo();
    }

    /// <summary>
    /// Creates an empty tree on the first call and returns that same tree afterwards.
    /// </summary>
    public virtual BlocklyTree GetOrCreateTree()
    {
      if (Tree == null)
      {
        Tree = new BlocklyTree();
      }
      return Tree;
    }

    public override void AfterDeserialize(FileFolderTreeviewItem parent)
    {
      base.AfterDeserialize(parent);

      // This is where items built by the parameterless constructor get their ExportInfo; a null
      // load result falls back to default settings.
      ExportInfo = XmlFile.Load<ExportItemInfo>(Filepath) ?? new ExportItemInfo();
    }

    public void Save(bool isAutosave)
    {
      TimelineItem.WriteXml(isAutosave, ExportInfo, Filepath);
    }
  }

  public class ExportItemInfo
  {
    public string Filepath { get; set; }
    public string ProcessName { get; set; }
    public string UVName { get; set; }
    public HashSet<string> DeselectedAnimationNames { get; set; }
    public CullMode Cull { get; set; } = CullMode.CullCounterClockwiseFace;
    public ExportPolyFormat PolyFormat { get; set; } = ExportPolyFormat.Quads;
    public ExportItemFormat Format { get; set; } = ExportItemFormat.FBX;

    public ExportItemInfo()
    {
      DeselectedAnimationNames = new HashSet<string>();
    }

    /// <summary>
    /// Empty path gives null. A relative path resolves against the project file's directory, e.g.
    /// project /work/p/main.proj with "out/a.fbx" gives /work/p/out/a.fbx.
    /// </summary>
    public string GetFullFilepath()
    {
      if (string.IsNullOrEmpty(Filepath))
      {
        return null;
      }

      if (Path.IsPathRooted(Filepath))
      {
        return Path.GetFullPath(Filepath);
      }
      else
      {
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(CodeModel.Blockly.BProject.Instance.project.Filepath), Filepath));
      }     
    }
  }
}
