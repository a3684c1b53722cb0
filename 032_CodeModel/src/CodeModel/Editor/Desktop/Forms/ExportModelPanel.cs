/*
 * Edits the export settings of one ExportItem and runs the model export. LoadExportItem fills the
 * controls from item.ExportInfo while currentItem is null, so the change handlers skip those
 * programmatic updates. Once currentItem is set, each handler writes one setting back and calls
 * Save(true). The Export button runs AsyncExport on a worker thread with the main container
 * disabled. AsyncExport builds meshes through ToExportModels, writes OBJ or FBX, then hands the
 * models to ExportRagdoll; the two share step counters by ref so the "(s/n)" status text advances
 * across both.
 */
using CodeModel.Blockly;
using CodeModel.Blockly.Models;
using CodeModel.Blockly.Models._3d;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using CodeModel.Blockly.Models.Physics;
using CodeModel.RagdollUnityClasses;
using Eto.Forms;
using Eto.Drawing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ode.Model;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using Ode.Model.Native;
using SandboxLib.MathSpace;
using SandboxLib.Cache;

namespace CodeModel.Editor.Desktop.Forms
{
    public class ExportModelPanel : Panel
    {
        /// <summary>
        /// Assigned on every LoadExportItem call, so it holds the panel that most recently loaded
        /// an item.
        /// </summary>
        public static ExportModelPanel Instance;

        public readonly MainForm mainForm;
        /// <summary>
        /// Null while the controls are being filled; every change handler checks it, so it also
        /// acts as the "handlers enabled" switch.
        /// </summary>
        public ExportItem currentItem;

        TextBox filepathTextbox;
        DropDown variablesDropDown;
        DropDown uvDropDown;
        /// <summary>
        /// Each set of radio buttons forms one group, made by passing the first button to the
        /// others' constructors in InitializeComponent. Checking one button unchecks the rest and
        /// raises CheckedChanged on both.
        /// </summary>
        RadioButton cullCWButton;
        RadioButton cullCCWButton;
        RadioButton cullNoneButton;
        RadioButton objButton;
        RadioButton fbxButton;
        RadioButton fbxAsciiButton;
        RadioButton ngonButton;
        RadioButton quadButton;
        RadioButton triButton;
        /// <summary>
        /// Its rows are SelectableAnimation objects. The first column is an editable checkbox bound
        /// to Selected, and the second column shows Name.
        /// </summary>
        GridView animListbox;

        public ExportModelPanel(MainForm mainForm)
        {
            // Builds every control before mainForm is stored; none of the handlers run until an
            // item is loaded.
            InitializeComponent();

            this.mainForm = mainForm;
        }

        public void LoadExportItem(ExportItem item)
        {
            Instance = this;

            // Clearing the item first means the TextChanged, SelectedIndexChanged and
            // CheckedChanged events raised below do not write or save half-loaded values.
            currentItem = null;

            filepathTextbox.Text = item.ExportInfo.Filepath;

            // The process list accepts both pattern-extrude process variables and compose
            // variables, the two kinds ToExportModels can build from.
            LoadDropDown(variablesDropDown, item.ExportInfo.ProcessName, (b) => b is PatternExtrudeProcessVarBlock || b is ComposeVarBlock);
            LoadDropDown(uvDropDown, item.ExportInfo.UVName, (b) => b is UVLayoutBlock);

            // Must run after the process name is known, because the animation list is filtered by
            // ExportInfo.ProcessName.
            LoadAnimation(item);

            // If Cull holds none of these three values, no button is touched and the previously
            // checked one stays, so the buttons can disagree with the item.
            switch (item.ExportInfo.Cull)
                {
                case Microsoft.Xna.Framework.Graphics.CullMode.CullCounterClockwiseFace:
                    cullCCWButton.Checked = true;
                    break;
                case Microsoft.Xna.Framework.Graphics.CullMode.CullClockwiseFace:
                    cullCWButton.Checked = true;
                    break;
                case Microsoft.Xna.Framework.Graphics.CullMode.None:
                    cullNoneButton.Checked = true;
                    break;
                }

                switch (item.ExportInfo.PolyFormat)
                {
                case ExportPolyFormat.NGons:
                    ngonButton.Checked = true;
                    break;
                case ExportPolyFormat.Quads:
                    quadButton.Checked = true;
                    break;
                case ExportPolyFormat.Triangles:
                    triButton.Checked = true;
                    break;
                }

                switch (item.ExportInfo.Format)
                {
                case ExportItemFormat.OBJ:
                    objButton.Checked = true;
                    break;
                case ExportItemFormat.FBX:
                    fbxButton.Checked = true;
                    break;
                case ExportItemFormat.FBX_ASCII:
                    fbxAsciiButton.Checked = true;
                    break;
                }

                // From here on, user changes to any control are written into this item and saved.
                currentItem = item;
            }

            private void LoadAnimation(ExportItem item)
        {
            // Keeps only AnimClipVar variables whose first pose belongs to the chosen process,
            // sorted by tree and then by block position. A clip with no poses yields null here and
            // so matches only when ProcessName is null.
            List<SelectableAnimation> allAnimations = BProject.Instance.Master.GetVariableNames().Where(v => 
                                                        {
                                                            if (!(v.GetBlock() is AnimClipVar anim))
                                                                return false;

                                                            return anim.poseList.FirstOrDefault()?.PoseBlock.modelName == item.ExportInfo.ProcessName;
                                                        })
                                                        .OrderBy((v) => v.TreeIndex)
                                                        .ThenBy((v) => v.BlockIndex)
                                                        .Select((a) => new SelectableAnimation(a.VarName, !item.ExportInfo.DeselectedAnimationNames.Contains(a.VarName))).ToList();

            // Drops deselected names that no longer match a listed animation. For example, after
            // switching process, names from the old model's clips are removed from the set.
            item.ExportInfo.DeselectedAnimationNames = new HashSet<string>(item.ExportInfo.DeselectedAnimationNames.Where(a => allAnimations.Any(aa => aa.Name == a)));

            animListbox.DataStore = allAnimations;
        }

        private void LoadDropDown(DropDown menu, string selectedName, Func<BlocklyBlock, bool> isValid)
        {
            // Collected as objects so the "None" string can sit in the same list as the
            // TreeVariable entries.
            List<object> items = BProject.Instance.Master.GetVariableNames().Where((v) => isValid(v.GetBlock())).OrderBy((v) => v.TreeIndex).ThenBy((v) => v.BlockIndex).ToList<object>();
            int selectedIndex = 0;
            if (string.IsNullOrEmpty(selectedName) == false)
            {
                // FindIndex returns -1 when the name is missing, and the +1 turns that into 0,
                // which is "None". A match at index 2 becomes 3 because "None" is inserted in
                // front.
                selectedIndex = items.FindIndex((v) => (v as TreeVariable).VarName == selectedName) + 1;
            }
            items.Insert(0, "None");
            menu.DataStore = items;
            // Setting the index raises SelectedIndexChanged; during LoadExportItem currentItem is
            // null, so nothing is saved.
            menu.SelectedIndex = selectedIndex;
            menu.MaxDropDownHeight = 200;
        }

        /// <summary>
        /// Runs on every keystroke and on programmatic text changes, saving the item each time.
        /// </summary>
        void FilepathTextbox_TextChanged(object sender, EventArgs e)
        {
            if (currentItem != null)
            {
                currentItem.ExportInfo.Filepath = filepathTextbox.Text;
                currentItem.Save(true);
            }
        }

        void chooseFilepathBtn_onClick(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            // The FBX filter is shown for both FBX and FBX ASCII.
            dialog.Filters.Add(currentItem.ExportInfo.Format == ExportItemFormat.OBJ ? "*.obj (Object Model Files)|*.obj" : "*.fbx (FBX Model Files)|*.fbx");
            dialog.Directory = new Uri(BProject.Instance.project.ProjectDir);
            if (dialog.ShowDialog(this) != Eto.Forms.DialogResult.Ok)
                return;
            string path = dialog.FileName;
            // The prefix is taken from the folder of the project file, which is not necessarily
            // the dialog's starting ProjectDir.
            string directory = System.IO.Path.GetDirectoryName(BProject.Instance.project.Filepath);
            // Turns paths inside the project folder into relative ones. For example, directory
            // "C:\P" and chosen file "C:\P\out\m.fbx" give "out\m.fbx" before the extension is
            // removed.
            if (path.StartsWith(directory))
            {
                path = path.Substring(directory.Length);
                if(path.StartsWith("\\") || path.StartsWith("/"))
                {
                    path = path.Substring(1);
                }
            }
            // The stored path has no extension; AsyncExport appends ".obj" for OBJ output, and the
            // FBX exporter receives the bare path.
            string ext = System.IO.Path.GetExtension(path);
            if (ext.Length > 0)
            {
                path = path.Remove(path.Length - ext.Length);
            }
            // Setting the text raises TextChanged, which stores and saves the new path.
            filepathTextbox.Text = path;
        }

        void openFilepathBtn_onClick(object sender, EventArgs e)
        {
            // Opens the folder of the resolved full path in the system shell, and only when that
            // folder already exists.
            string dir = System.IO.Path.GetDirectoryName(currentItem.ExportInfo.GetFullFilepath());
            if (System.IO.Directory.Exists(dir))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
            }
        }

        void VariablesDropDown_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (currentItem != null)
            {
                // Index 0 is "None" and clears the process. The animation list is rebuilt because
                // it depends on the process.
                currentItem.ExportInfo.ProcessName = variablesDropDown.SelectedIndex <= 0 ? null : (variablesDropDown.SelectedValue as TreeVariable).VarName;
                LoadAnimation(currentItem);
                currentItem.Save(true);
            }
        }

        void UvDropDown_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (currentItem != null)
            {
                currentItem.ExportInfo.UVName = uvDropDown.SelectedIndex <= 0 ? null : (uvDropDown.SelectedValue as TreeVariable).VarName;
                currentItem.Save(true);
            }
        }

        /// <summary>
        /// Every button in a group raises CheckedChanged when the selection moves, so each handler
        /// acts only when its own button became checked. The same pattern is used for the handlers
        /// below.
        /// </summary>
        void CullCWButton_CheckedChanged(object sender, EventArgs e)
        {
            if (currentItem != null && cullCWButton.Checked)
            {
                currentItem.ExportInfo.Cull = Microsoft.Xna.Framework.Graphics.CullMode.CullClockwiseFace;
                currentItem.Save(true);
            }
        }

        void CullCCWButton_CheckedChanged(object sender, EventArgs e)
        {
            if (currentItem != null && cullCCWButton.Checked)
            {
                currentItem.ExportInfo.Cull = Microsoft.Xna.Framework.Graphics.CullMode.CullCounterClockwiseFace;
                currentItem.Save(true);
            }
        }

        void CullNoneButton_CheckedChanged(object sender, EventArgs e)
        {
            if (currentItem != null && cullNoneButton.Checked)
            {
                currentItem.ExportInfo.Cull = Microsoft.Xna.Framework.Graphics.CullMode.None;
                currentItem.Save(true);
            }
        }

        void ObjButton_CheckedChanged(object sender, EventArgs e)
        {
            if (currentItem != null && objButton.Checked)
            {
                currentItem.ExportInfo.Format = ExportItemFormat.OBJ;
                currentItem.Save(true);
            }
        }

        void FbxButton_CheckedChanged(object sender, EventArgs e)
        {
            if (currentItem != null && fbxButton.Checked)
            {
                currentItem.ExportInfo.Format = ExportItemFormat.FBX;
                currentItem.Save(true);
            }
        }

        void FbxAsciiButton_CheckedChanged(object sender, EventArgs e)
        {
            if (currentItem != null && fbxAsciiButton.Checked)
            {
                currentItem.ExportInfo.Format = ExportItemFormat.FBX_ASCII;
                currentItem.Save(true);
            }
        }

        void ngonButton_CheckedChanged(object sender, EventArgs e)
        {
            if (currentItem != null && ngonButton.Checked)
            {
                currentItem.ExportInfo.PolyFormat = ExportPolyFormat.NGons;
                currentItem.Save(true);
            }
        }

        void quadButton_CheckedChanged(object sender, EventArgs e)
        {
            if (currentItem != null && quadButton.Checked)
            {
                currentItem.ExportInfo.PolyFormat = ExportPolyFormat.Quads;
                currentItem.Save(true);
            }
        }

        void triButton_CheckedChanged(object sender, EventArgs e)
        {
            if (currentItem != null && triButton.Checked)
            {
                currentItem.ExportInfo.PolyFormat = ExportPolyFormat.Triangles;
                currentItem.Save(true);
            }
        }

        async void exportButton_onClick(object sender, EventArgs e)
        {
            // Captured once so the export keeps using the same item even if another item is loaded
            // while it runs.
            ExportItem exportItem = currentItem;
            if (exportItem == null)
                return;
            // Without a chosen process there is nothing to build, and the click does nothing.
            if (string.IsNullOrEmpty(exportItem.ExportInfo.ProcessName))
                return;

            // Disables the main UI while the export runs. The finally block restores it whether
            // the export succeeds or throws.
            this.mainForm.mainContainer.Enabled = false;
            try
            {
                // The export runs on a thread-pool thread. AsyncExport reaches the UI only through
                // BProject status and error dispatches.
                await Task.Run(() => AsyncExport(exportItem));
            }
            catch (Exception ex)
            {
                throw;
            }

            finally
            {
                this.mainForm.mainContainer.Enabled = true;
            }
        }

        public static void AsyncExport(ExportItem exportItem, string namePrefix = "")
        {
            using (var owner = new GCFreeOwner()) // To prevent end of function disposal, returned values are assigned to method owner
            {
                string saveFilepath = exportItem.ExportInfo.GetFullFilepath();
                string dir = System.IO.Path.GetDirectoryName(saveFilepath);
                // The prefix goes in front of the file name only. For example, path
                // ".../out/model" with prefix "a_" gives "a_model", which also names the texture
                // and the ragdoll file.
                string filename = namePrefix + System.IO.Path.GetFileNameWithoutExtension(saveFilepath);
                // The texture name is relative to the Textures folder. The OBJ's material file
                // names it with that folder, since its paths are relative to the OBJ.
                string diffuseRelativePath = filename + "_diffuse.png";
                // Textures are written to a Textures subfolder next to the exported model.
                string materialsDir = System.IO.Path.Combine(dir, "Textures");
                DirectoryExt.Create(dir);

                // Looks the process up by name among all root blocks. If the name no longer
                // matches a block, the export stops here without writing anything.
                IBlockVariable processBlock = BProject.Instance.Master.AllRootBlocks.OfType<IBlockVariable>().FirstOrDefault((b) => b.Name == exportItem.ExportInfo.ProcessName);
                if (processBlock == null)
                    return;

                // Passed by ref so ToExportModels can advance the step number it shows in its own
                // status messages.
                int segmentDisplayId = 1;
                int totalAmount = 6;
                // The compose layer returned by ToExportModels is disposed only after the files
                // and ragdoll have been written from the models built from it.
                using (var composeLayer = ToExportModels(owner, exportItem.ExportInfo, processBlock, filename, diffuseRelativePath, materialsDir, ref segmentDisplayId, ref totalAmount, out List<ExportModel> exportModels))
                {
                    segmentDisplayId++;
                    BProject.Instance.DispatchStatus($"({segmentDisplayId}/{totalAmount}) Exporting... Writing to File...");

                    // The 0.01 scale is applied to OBJ output and to the ragdoll meshes; the FBX
                    // exporter is not given this matrix.
                    Microsoft.Xna.Framework.Matrix objTransform = Microsoft.Xna.Framework.Matrix.CreateScale(0.01f);
                    bool success = false;
                    switch (exportItem.ExportInfo.Format)
                    {
                        case ExportItemFormat.OBJ:
                            success = OdeOBJExporter.Export(exportModels, objTransform, saveFilepath + ".obj", Path.Combine("Textures", diffuseRelativePath));
                            break;
                        case ExportItemFormat.FBX:
                            success = OdeFBXExporter.Export(exportModels, saveFilepath, diffuseRelativePath, true);
                            break;
                        case ExportItemFormat.FBX_ASCII:
                            success = OdeFBXExporter.Export(exportModels, saveFilepath, diffuseRelativePath, false);
                            break;
                    }
                    // On failure a block error is reported on the process block and the ragdoll
                    // step is skipped.
                    if(!success)
                    { 
                        BProject.Instance.DispatchError(new BlockErrorItem(processBlock as BlocklyBlock, BlockErrorType.Error, "Failed to Export.", "Check export settings are correct"));
                    }
                    else
                    {
                        segmentDisplayId++;
                        BProject.Instance.DispatchStatus($"({segmentDisplayId}/{totalAmount}) Exporting... Writing Physics to File...");
                        ExportRagdoll(dir, filename, exportModels, objTransform);
                    }
                }

                // A null status clears the progress text once the export has finished.
                BProject.Instance.DispatchStatus(null);
            }
        }

        /// <summary>
        /// Builds the process geometry, merges each linked model's render meshes into one mesh in
        /// world space, and removes virtual bones. It then writes the UV texture, attaches
        /// animation clips and materials, and applies the cull and polygon settings. The returned
        /// layer is never null and is for the caller to dispose; s is advanced once per stage.
        /// </summary>
        public static ComposeRuntimeLayer ToExportModels(IGCFreeOwner owner, ExportItemInfo ExportInfo, IBlockVariable processBlock, string filename, string diffuseRelativePath, string materialsDir, ref int s, ref int n, out List<ExportModel> exportModels)
        {
            //BaseExport
            ComposeRuntimeLayer composeLayer = null;

            //Build Model
            if (processBlock is PatternExtrudeProcessVarBlock)
            {
                // A pattern-extrude process builds its layer directly by running its process.
                composeLayer = (processBlock as PatternExtrudeProcessVarBlock).process.Run(null, null, null);
            }
            else if (processBlock is ComposeVarBlock)
            {
                var compose = processBlock as ComposeVarBlock;
                // A compose block's layers are gathered into one CompositionLayer before its
                // geometry is created.
                composeLayer = new CompositionLayer(null);
                foreach (var layer in compose.CreateLayers(null))
                {
                    (composeLayer as CompositionLayer).AddLayer(layer);
                }
                composeLayer.CreateGeometry(ComposeOptions.Empty);
            }

            BProject.Instance.DispatchStatus("Creating Physics Objects...");

            //Build physics objects
            if (composeLayer != null)
            {
                // Order matters: the body model comes first, then UV meshes, then render meshes,
                // which the linked model context reads below.
                composeLayer.CreateBModel(SRTMatrix.Identity, new ComposeOptions(), BProject.EnableCSG, true, null);
                composeLayer.CreateUVMeshes(true, null);
                composeLayer.CreateRenderMeshes();
            }
            // Null when the process block is neither supported type, in which case exportModels
            // stays empty and the later stages do nothing.
            LinkedModelContext modelContext = composeLayer?.CreateLinkedModelContext();
            exportModels = new List<ExportModel>();

            HashSet<ODEBone> processedBoneNames = new HashSet<ODEBone>();
            if (modelContext != null)
            {
                foreach (LinkedModel linkedModel in modelContext.AllModels)
                {
                    // Each linked model must have at least one render mesh; the first one supplies
                    // the merged mesh's name and pattern object. The face capacity is the sum over
                    // all of its render meshes.
                    CodeModel.Blockly.Models.BMesh firstMesh = linkedModel.renderMeshes[0].bMesh;
                    CodeModel.Blockly.Models.BMesh newMesh = CodeModel.Blockly.Models.BMesh.Create(owner, firstMesh.Name, firstMesh.PatternProcessObject, linkedModel.renderMeshes.Sum(c => c.bMesh.Faces.Count));
                    // Vertices can be shared by several loops, so this set, kept per linked model,
                    // ensures each vertex is moved into world space only once and not transformed
                    // repeatedly.
                    HashSet<_2_0.VertexPoint> processedVertices = new HashSet<_2_0.VertexPoint>();

                    for (int m = 0; m < linkedModel.renderMeshes.Count; m++)
                    {
                        var worldMesh = linkedModel.renderMeshes[m].bMesh;

                        // Meshes without a World keep their own coordinates when merged.
                        if (worldMesh.World != null)
                        {
                            SandboxLib.MathSpace.WorldMatrix meshToWorld = worldMesh.World.Transform.Transform;
                            foreach (var face in worldMesh.Faces)
                            {
                                foreach (var loop in face.Loops)
                                {
                                    if (!processedVertices.Contains(loop.Vertex))
                                    {
                                        loop.Vertex.Position = loop.Vertex.Position.ToWorld(ref meshToWorld);
                                        // Normals go through the same transform and are then
                                        // renormalised.
                                        loop.Vertex.Normal = Vector3Ext.TransformNormalise(loop.Vertex.Normal, meshToWorld.value);
                                        processedVertices.Add(loop.Vertex);
                                    }
                                }
                            }
                        }

                        //Combine models
                        newMesh.AddMesh(worldMesh, false);
                    }

                    // Pairs the merged mesh with the rig's flattened bone list and the physics
                    // bodies converted by ToUnityClass.
                    var exModel = new ExportModel(newMesh, linkedModel.Rig.CreateOdeBonesFlattenedList(), linkedModel.PhysicsBodies.Select(p => p.ToUnityClass()));

                    exportModels.Add(exModel);

                    //always need the exported rig, as it determines physics ordering
                    processedBoneNames.AddRange(linkedModel.Rig.EveryBone.Where(b => b.IsVirtual).Select(b => b.OdeBone));
                }
            }

            // Virtual bones are removed from the export; vertex weights are moved to the nearest
            // non-virtual ancestor.
            if (processedBoneNames.Count > 0)
            {
                //set all bones to new parent
                foreach (var exModel in exportModels)
                {
                    foreach (var loop in exModel.Model.Faces.SelectMany(f => f.Loops))
                    {
                        // Each vertex has four bone slots.
                        for (int v = 0; v < 4; v++)
                        {
                            ODEBone bone = loop.Vertex.Bones[v];
                            if (bone == null || !processedBoneNames.Contains(bone))
                                continue;
                            ODEBone parent = bone;
                            // Walks up until the parent is not virtual. For example, virtual C
                            // under virtual B under real A gives A. If the chain ends, the slot
                            // becomes null, because Contains(null) is false.
                            do
                            {
                                parent = parent.ParentBone;
                            } while (processedBoneNames.Contains(parent));
                            loop.Vertex.Bones[v] = parent;
                        }
                    }

                    // Iterates backwards so that RemoveAt does not shift entries not yet checked.
                    for (int i = exModel.Bones.Count - 1; i >= 0; i--)
                    {
                        if (processedBoneNames.Contains(exModel.Bones[i]))
                            exModel.Bones.RemoveAt(i);
                    }

                    //ensure bones have correct flatten index
                    for (int i = 0; i < exModel.Bones.Count; i++)
                    {
                        // Renumbers the bones to match their new positions. The parent index is
                        // copied from the parent's FlattenIndex, so it is current only when the
                        // parent comes earlier in the list.
                        exModel.Bones[i].FlattenIndex = i;
                        if (exModel.Bones[i].ParentBone != null)
                            exModel.Bones[i].ParentFlattenIndex = exModel.Bones[i].ParentBone.FlattenIndex;
                    }
                }
            }

            s++;

            //Utilise UV
            UVLayoutBlock uvBlock = null;
            if (composeLayer != null && string.IsNullOrEmpty(ExportInfo.UVName) == false)
            {
                // Searches only up to the selected tab, unlike the process lookup. A block with
                // this name that is not a UVLayoutBlock gives null, and UV export is skipped.
                uvBlock = BProject.Instance.Master.AllRootBlocksUpToSelectedTab.OfType<IBlockVariable>().FirstOrDefault((b) => b.Name == ExportInfo.UVName) as UVLayoutBlock;
                if (uvBlock != null)
                {
                    BProject.Instance.DispatchStatus($"({s}/{n}) Exporting... Building UV...");
                    // Passes a Y-flip matrix and the render lock to the UV builder.
                    UVFlattenedLayout uv = UVCreator.CreateBlockUV(owner, uvBlock, composeLayer, true, BProject.UserSelection.UpdateRenderLock, Microsoft.Xna.Framework.Matrix.CreateScale(1, -1, 1), false);
                    Texture2D diffuse = uv?.UVModelDiffuseTexture;
                    if (diffuse != null)
                    {
                        BProject.Instance.DispatchStatus($"({s}/{n}) Exporting... Writing UV to File...");
                        DirectoryExt.Create(materialsDir);

                        string diffuseAbsolutePath = System.IO.Path.Combine(materialsDir, diffuseRelativePath);
                        // Saving the texture is done under the same render lock that was passed to
                        // the UV builder.
                        lock (BProject.UserSelection.UpdateRenderLock)
                        {
                            //Write Texture
                            using (FileStream stream = new FileStream(diffuseAbsolutePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                            {
                                diffuse.SaveAsPng(stream, diffuse.Width, diffuse.Height);
                            }
                        }

                        // The diffuse texture and every flattened mesh's texture are disposed once
                        // the PNG is written.
                        diffuse.Dispose();
                        foreach (var p in uv.FlattenedMeshes)
                        {
                            p.DiffuseTexture?.Dispose();
                        }
                    }
                }
            }

            s++;
            //Animations
            foreach (var exModel in exportModels)
            {
                // Clips are built against each model's bone list after the virtual bones have been
                // removed, so this stage must follow the bone pass. Clips that are deselected or
                // belong to another model are skipped.
                var clips = BProject.Instance.Master.AllRootBlocks.OfType<AnimClipVar>().Where((c) => ExportInfo.DeselectedAnimationNames.Contains(c.Name) == false && c.GetModelBlock() == processBlock).Select((c) => c.CreateExportClip(exModel.Bones)).ToList();

                for (int index = 0; index < clips.Count; index++)
                {
                    BProject.Instance.DispatchStatus($"({s}/{n}) Exporting... Building Animation ({index}/{clips.Count})...");
                    // Unnamed clips get a name from their position; the third clip becomes
                    // "clip_2".
                    if (string.IsNullOrEmpty(clips[index].Name))
                        clips[index].Name = "clip_" + index;
                    exModel.Animations.Add(clips[index]);
                }
            }

            s++;
            BProject.Instance.DispatchStatus($"({s}/{n}) Exporting... Building Materials...");
            foreach (ExportModel exModel in exportModels)
            {
                // Each model's material list and its indexed form are filled from its final mesh.
                exModel.Materials = exModel.Model.GetMaterials(out var indexedMaterials);
                exModel.IndexedMaterials = indexedMaterials;
            }


            s++;
            //https://answers.unity.com/questions/1390194/can-unity-not-have-double-side-faces-for-objs.html
            if (ExportInfo.Cull == Microsoft.Xna.Framework.Graphics.CullMode.CullClockwiseFace)
            {
                // For clockwise culling, every face is flipped before any polygon conversion.
                foreach (var exModel in exportModels)
                {
                    exModel.Model.ApplyFacesFlip(true);
                }
            }

            // NGons leaves the meshes as they are. Quads and Triangles replace each model's mesh
            // with a new one owned by owner.
            switch (ExportInfo.PolyFormat)
            {
                case ExportPolyFormat.Quads:
                    BProject.Instance.DispatchStatus($"({s}/{n}) Exporting... Calculating Quads...");
                    for (int i = 0; i < exportModels.Count; i++)
                    {
                        var quadMesh = exportModels[i].Model.ToQuads(owner);
                        exportModels[i].Model = quadMesh;
                    }
                    break;
                case ExportPolyFormat.Triangles:
                    BProject.Instance.DispatchStatus($"({s}/{n}) Exporting... Triangulating...");
                    for (int i = 0; i < exportModels.Count; i++)
                    {
                        var triMesh = exportModels[i].Model.ToTriangles(owner);
                        exportModels[i].Model = triMesh;
                    }
                    break;
            }

            //generates "back" of black faces as well
            if (ExportInfo.Cull == Microsoft.Xna.Framework.Graphics.CullMode.None)
            {
                // One list is reused for every face to avoid allocating a new list per face.
                List<_2_0.VertexPoint> currentFaceVerts = new List<_2_0.VertexPoint>();
                foreach (var exModel in exportModels)
                {
                    HashSet<_2_0.VertexPoint> vertices = exModel.Model.Vertices;
                    // Each vertex gets a single clone with its normal negated, shared by every
                    // back face that uses it.
                    Dictionary<_2_0.VertexPoint, _2_0.VertexPoint> newVertices = vertices.ToDictionary((v) => v, (v) =>
                    {
                        var clone = v.Clone(owner, null);
                        clone.Normal *= -1;
                        return clone;
                    });

                    // The count is taken before any faces are added, so the loop visits only the
                    // original faces and does not run on the faces it creates.
                    int currentFaceCount = exModel.Model.Faces.Count;
                    for (int index = 0; index < currentFaceCount; index++)
                    {
                        BFace face = exModel.Model.Faces[index];
                        currentFaceVerts.Clear();
                        currentFaceVerts.AddRange(face.Loops.Select(l => newVertices[l.Vertex]));
                        var newFace = exModel.Model.AddFace(currentFaceVerts, face.Material);
                        // Each back face takes the opposite flip state of its source face and
                        // applies it. Because this runs after polygon conversion, it mirrors the
                        // final faces.
                        newFace.IsNotFlipped = !face.IsNotFlipped;
                        newFace.ApplyFlip();
                    }
                }
            }

            // An empty CompositionLayer is returned when no layer was built, so the caller's using
            // block always has something to dispose.
            return composeLayer ?? new CompositionLayer(null);
        }

        /// <summary>
        /// Adds every physics body of every model to one ragdoll file. Mesh bodies are also written
        /// as OBJ files named "ragdoll_&lt;safe bone name&gt;.obj" in a Ragdoll folder, scaled by
        /// objTransform. The folder is created only when first needed, and the XML file is written
        /// only when there is at least one body.
        /// </summary>
        public static void ExportRagdoll(string dir, string filename, List<ExportModel> exportModels, Microsoft.Xna.Framework.Matrix objTransform)
        {
            string ragdollDir = null;
            RagdollFile ragdollFile = new RagdollFile();

            foreach (var exModel in exportModels)
            {
                foreach (var phys in exModel.PhysicsBodies)
                {
                    if (phys is MeshRagdollBone meshBone)
                    {
                        string meshFilename = "ragdoll_" + phys.BoneName.ToSafeFileName() + ".obj";
                        if (ragdollDir == null)
                        {
                            ragdollDir = System.IO.Path.Combine(dir, "Ragdoll");
                            DirectoryExt.Create(ragdollDir);
                        }
                        meshBone.Model.OdeType.ExportObj(System.IO.Path.Combine(ragdollDir, meshFilename), objTransform);
                        // Records the mesh file name relative to the Ragdoll folder on the body
                        // that is saved in the ragdoll file.
                        meshBone.CustomFileName = meshFilename;
                    }
                    ragdollFile.RagdollBones.Add(phys);
                }
            }

            if (ragdollFile.RagdollBones.Count > 0)
            {
                // Covers the case where bodies exist but none of them is a mesh body, so the
                // folder was not yet created.
                if (ragdollDir == null)
                {
                    ragdollDir = System.IO.Path.Combine(dir, "Ragdoll");
                    DirectoryExt.Create(ragdollDir);
                }
                //write ragdoll file
                SandboxLib.Utils.XmlFile.Save(ragdollFile, System.IO.Path.Combine(ragdollDir, filename + ".ragdoll"));
            }
        }

        /// <summary>
        /// Renames bones in place so that no two share a name, recording every final name in the
        /// set. The global root bone keeps its name unchanged. Others get a suffix starting at 2;
        /// for example, "Arm", "Arm", "Arm" become "Arm", "Arm2", "Arm3".
        /// </summary>
        private static void EnsureAllBoneNamesAreUnique(List<ODEBone> mut_bones, HashSet<string> mut_processedBoneNames)
        {
            for (int i = 0; i < mut_bones.Count; i++)
            {
                ODEBone bone = mut_bones[i];
                if (bone == ModelRig.GlobalRootBone.OdeBone)
                {
                    mut_processedBoneNames.Add(bone.Name);
                    continue;
                }

                string orgName = bone.Name;
                int extendedIndex = 2;
                while (mut_processedBoneNames.Contains(bone.Name))
                {
                    bone.Name = orgName + extendedIndex;
                    extendedIndex++;
                }
                mut_processedBoneNames.Add(bone.Name);
            }
        }

        /// <summary>
        /// Builds the controls and the table layout. The drop-downs start with a "None" entry, and
        /// each radio group is formed by passing its first button to the others. Default checks are
        /// counter-clockwise cull, NGons and FBX. The radio CheckedChanged handlers are attached
        /// only after those defaults are set, and currentItem is still null, so building the panel
        /// saves nothing.
        /// </summary>
        void InitializeComponent()
        {
            this.filepathTextbox = new TextBox() { Size = new Size(300, -1) };
            this.filepathTextbox.TextChanged += FilepathTextbox_TextChanged;
            this.variablesDropDown = new DropDown();
            this.variablesDropDown.Items.Add("None");
            this.variablesDropDown.SelectedIndex = 0;
            this.variablesDropDown.SelectedIndexChanged += VariablesDropDown_SelectedIndexChanged;
            this.uvDropDown = new DropDown();
            this.uvDropDown.Items.Add("None");
            this.uvDropDown.SelectedIndex = 0;
            this.uvDropDown.SelectedIndexChanged += UvDropDown_SelectedIndexChanged;

            this.animListbox = new GridView
            {
                Columns =
                    {
                        new GridColumn
                        {
                            DataCell = new CheckBoxCell { Binding = Binding.Property<SelectableAnimation, bool?>(r => r.Selected) },
                            AutoSize = false,
                            Resizable = false,
                            Editable = true,
                            Width = 16
                            
                        },
                        new GridColumn
                        {
                            HeaderText = "Name",
                            DataCell = new TextBoxCell() { Binding = Binding.Property<SelectableAnimation, string>(r => r.Name) }
                        },
                    }
            };

            TableLayout mainLayout = new TableLayout
            {
                Padding = new Padding(15),
                Spacing = new Size(10, 10),
                Rows =
                {
                    new TableRow(new TableCell(new Label() { Text = "Filepath:" }), new TableCell(new StackLayout()
                    {
                        Size = new Size(-1, -1),
                        Orientation = Eto.Forms.Orientation.Horizontal,
                        Spacing = 10,
                        Items =
                        {
                            new StackLayoutItem(filepathTextbox, true),
                            new StackLayoutItem(new Button(chooseFilepathBtn_onClick){ Text = "...", Size = new Size(25, -1) }),
                            new StackLayoutItem(new Button(openFilepathBtn_onClick){ Text = "Open"}),
                        }
                    }, true)),
                    new TableRow(new TableCell(new Label(){ Text = "Process:" }), variablesDropDown),
                    new TableRow(new TableCell(new Label(){ Text = "UV Map:" }), uvDropDown),
                    new TableRow(new TableCell(new Label(){ Text = "Animation:" }), animListbox),
                    new TableRow(new TableCell(new Label(){ Text = "Cull Mode:" }), new TableCell(new StackLayout()
                    {
                        Orientation = Eto.Forms.Orientation.Horizontal,
                        Spacing = 10,
                         Items =
                         {
                             new StackLayoutItem(this.cullCCWButton = new RadioButton() { Text = "Counter Clockwise", ToolTip = "Use for: Blender, Substance Painter, Unity, Unreal", Checked = true }),
                             new StackLayoutItem( this.cullCWButton = new RadioButton(cullCCWButton) { Text = "Clockwise", ToolTip = "Use for: " }),
                             new StackLayoutItem(this.cullNoneButton = new RadioButton(cullCCWButton) { Text = "None", ToolTip = "Use for: Disabling culling so can see model on inside and outside" })
                         }
                    })),
                    new TableRow(new TableCell(new Label(){ Text = "Polygon Format:" }), new TableCell(new StackLayout()
                    {
                        Orientation = Eto.Forms.Orientation.Horizontal,
                        Spacing = 10,
                        Items =
                         {
                             new StackLayoutItem( this.ngonButton = new RadioButton() { Text = "NGons", Checked = true }),
                             new StackLayoutItem(this.quadButton = new RadioButton(ngonButton) { Text = "Quads" }),
                             new StackLayoutItem(this.triButton = new RadioButton(ngonButton) { Text = "Triangles" })
                         }
                    })),
                    new TableRow(new TableCell(new Label(){ Text = "File Format:" }), new TableCell(new StackLayout()
                    {
                        Orientation = Eto.Forms.Orientation.Horizontal,
                        Spacing = 10,
                        Items =
                         {
                             new StackLayoutItem(this.objButton = new RadioButton() { Text = "OBJ" }),
                             new StackLayoutItem(this.fbxButton = new RadioButton(objButton) { Text = "FBX", Checked = true }),
                             new StackLayoutItem(this.fbxAsciiButton = new RadioButton(objButton) { Text = "FBX ASCII" })
                         }
                    })),
                    new TableRow(new Button(exportButton_onClick){ Text = "Export"}),
                    new TableRow()
                }
            };

            Content = mainLayout;

            cullCWButton.CheckedChanged += CullCWButton_CheckedChanged;
            cullCCWButton.CheckedChanged += CullCCWButton_CheckedChanged;
            cullNoneButton.CheckedChanged += CullNoneButton_CheckedChanged;
            objButton.CheckedChanged += ObjButton_CheckedChanged;
            fbxButton.CheckedChanged += FbxButton_CheckedChanged;
            fbxAsciiButton.CheckedChanged += FbxAsciiButton_CheckedChanged;
            ngonButton.CheckedChanged += ngonButton_CheckedChanged;
            quadButton.CheckedChanged += quadButton_CheckedChanged;
            triButton.CheckedChanged += triButton_CheckedChanged;
        }
    }
}
