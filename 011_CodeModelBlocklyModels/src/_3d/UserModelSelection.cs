/*
 * Tracks which Blockly blocks the user picked for the model, UV layout, pose and clip preview, and
 * rebuilds the shown 3D content when those picks change. The setters only record selections and
 * raise dirty flags. ProcessDirtyFlags builds a new runtime layer when the model flag is set, then
 * hands off to OnHaveNewModels, which builds render models, recomputes UVs, applies pose or clip
 * animations and installs the results through SetRenderables only when no flag remains set.
 * UpdateRenderLock guards RenderModels, rootLayer, UVFlattened and the visualisation state, which
 * Update and RenderUVMap read to advance animations and draw the UV map.
 */
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using Ode.Animation;
using Ode.Model;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Web;
using CodeModel._2_0;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.MathSpace;
using SandboxLib.Foundations;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.Render;
using System.Threading;
using BEPUphysics.Entities;
using System.Security.Policy;
using SandboxLib.Shapes._3D;
using SandboxLib.States;
using SandboxLib.Utilities;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;


namespace CodeModel.Blockly.Models._3d
{
    public class UserModelSelection
	{
		/// <summary>
		/// Bit flags that ProcessDirtyFlags combines with |= and OnHaveNewModels tests with &amp;;
		/// UV and Anim are separate bits, so both can be requested at once (value 3).
		/// </summary>
		[Flags]
		public enum ClearFlags
		{
			None = 0,
			UV = 1,
			Anim = 2
		}

		/// <summary>
		/// Tells OnHaveNewModels how to proceed: keep the current RenderModels and rootLayer, use
		/// an empty list (chosen when ProcessDirtyModel returned no layer), or build render models
		/// from the new layer.
		/// </summary>
		public enum ModelDirtyState
		{
			UseExistingModel,
			ClearModel,
			NewModel,
		}

        #region Fields 

        /// <summary>
        /// One monitor shared with VisualisationContainer, render models and UV texture creation.
        /// Every Clear method takes it; C# locks are reentrant, so ClearAll can call the other
        /// Clear methods while already holding it.
        /// </summary>
        public readonly object UpdateRenderLock = new object();

        /// <summary>
        /// Used only as an identity tag: ProcessDirtyModel removes block errors carrying this tag
        /// before each rebuild.
        /// </summary>
        public readonly object ErrorTag = new object();
		public readonly List<RenderModel> RenderModels;
		/// <summary>
		/// Most recent selection of any kind; the anim processors compare it with the pose or clip
		/// selection to decide whether to follow that block's model block.
		/// </summary>
		public BlocklyBlock SelectedBlock;

		/// <summary>
		/// IsDirty ORs these five flags, and OnHaveNewModels installs results only once all of them
		/// are clear again.
		/// </summary>
		private bool modelBlockIsDirty;
		private bool uvBlockIsDirty;
		private bool poseBlockIsDirty;
		private bool clipBlockIsDirty;
		private bool animPoseBoneVarsIsDirty;

		/// <summary>
		/// UVIsAvailable as captured at the last model build; UV meshes exist only if it was true
		/// then, so a UV change after a build without them forces a model rebuild.
		/// </summary>
		bool lastUVIsAvailable;
		Quad uvBackgroundQuad;

		public UVFlattenedLayout UVFlattened;
		string UVSize;

		public Matrix GridPosition = Matrix.CreateTranslation(0, -1000, 0);

		/// <summary>
		/// Selected* hold what the user picked, Active* hold what was last actually built or
		/// applied; the process methods copy one into the other once the work is done.
		/// </summary>
		public BlocklyBlock SelectedModelBlock { get; private set; }
		public UVLayoutBlock SelectedUVBlock { get; private set; }
		public AnimPoseBlock SelectedPoseBlock { get; private set; }
		public AnimClipVar SelectedClipBlock { get; private set; }
		public PoseRotateAxis SelectedRotatePoseBlock { get; private set; }
		public BlocklyBlock ActiveModelBlock { get; private set; }
		public UVLayoutBlock ActiveUVBlock { get; private set; }
		public AnimPoseBlock ActivePoseBlock { get; private set; }
		public AnimClipVar ActiveClipBlock { get; private set; }


		public bool IsDirty
		{
			get { return modelBlockIsDirty || uvBlockIsDirty || poseBlockIsDirty || clipBlockIsDirty || animPoseBoneVarsIsDirty; }
		}
		public ComposeRuntimeLayer rootLayer { get; private set; }

		/// <summary>
		/// True when UV seam visualisation is on, or when textured or UV-map view is on and some UV
		/// block is selected or active. Example: ShowUVMap true, SelectedUVBlock null,
		/// ActiveUVBlock set gives true.
		/// </summary>
		public bool UVIsAvailable
		{
			get { return (BProject.VisUVSeamsMeshes || ((BProject.ShowTextured || BProject.ShowUVMap) && (SelectedUVBlock != null || ActiveUVBlock != null))); }
		}
		public VisualisationContainer Vis;

		public VisualSelection visSelection;

		#endregion

        public UserModelSelection()
		{
			RenderModels = new List<RenderModel>();
            visSelection = new VisualSelection();
        }


		/// <summary>
		/// Disposes the render models and drops the visualisation, model selections and model flag;
		/// rootLayer is left for SetRenderables or ClearAllForNewProject to free.
		/// </summary>
		public void ClearModel()
		{
			lock (this.UpdateRenderLock)
			{
				RenderModels_FreeAndClear();
				visSelection.ClearSelection();
				Vis = null;
				SelectedRotatePoseBlock = null;
				SelectedModelBlock = null;
				ActiveModelBlock = null;
				modelBlockIsDirty = false;
			}
		}

        /// <summary>
        /// Each render model is disposed before the list is emptied, so the list never keeps
        /// disposed entries.
        /// </summary>
        private void RenderModels_FreeAndClear()
        {
            lock (this.UpdateRenderLock)
            {
                foreach (var x in RenderModels)
                {
                    x.Dispose();
                }
                this.RenderModels.Clear();
            }
        }

        public void ClearUV()
        {
            lock (this.UpdateRenderLock)
            {
                UVFlattened = null;
                SelectedUVBlock = null;
                ActiveUVBlock = null;
            }
        }

        /// <summary>
        /// Stops each model's active clip and empties its animation table, then drops the pose and
        /// clip selections and flags; ActivePoseBlock and ActiveClipBlock are kept.
        /// </summary>
        public void ClearAnimation()
        {
            lock (this.UpdateRenderLock)
            {
                animPoseBoneVarsIsDirty = false;
                foreach (var rm in RenderModels)
                {
                    rm.odeModel.ActiveAnim.SetClip(null);
                    rm.odeModel.OdeType.Animations.Clear();
                }
                SelectedPoseBlock = null;
                SelectedClipBlock = null;
                poseBlockIsDirty = false;
                clipBlockIsDirty = false;
            }
        }

		public void ClearPhysics()
        {
			lock (this.UpdateRenderLock)
			{
				BProject.ModelDrawer?.Clear();
				BProject.ConstraintDrawer?.Clear();
				if (BProject.PhysicsWorld != null)
				{
					// Walks backwards because Remove shrinks Entities during the loop; entities
					// whose Tag text is "Ground" are kept.
					for (int i = BProject.PhysicsWorld.Entities.Count - 1; i >= 0; i--)
					{
						if (BProject.PhysicsWorld.Entities[i].Tag?.ToString() == "Ground")
						{
							continue;
						}
						BProject.PhysicsWorld.Remove(BProject.PhysicsWorld.Entities[i]);
					}
				}
			}
		}

		/// <summary>
		/// Clears model, UV, animation and physics in that order. ClearAnimation must run while
		/// RenderModels is already empty here, so it only resets selections and flags.
		/// </summary>
		public void ClearAll()
        {
            lock (this.UpdateRenderLock)
            {
                ClearModel();
                ClearUV();
                ClearAnimation();
                ClearPhysics();
            }
        }
        /// <summary>
        /// Goes further than ClearAll by freeing and dropping rootLayer and resetting the visual
        /// selection.
        /// </summary>
        public void ClearAllForNewProject()
        {
            ClearAll();
            rootLayer?.FreeMembers();
            rootLayer = null;
            visSelection?.ClearAllForNewProject();
        }

        /// <summary>
        /// animPoseBoneVarsIsDirty is not reset here, so IsDirty can still be true afterwards.
        /// </summary>
        public void SetDirtyAllToFalse()
		{
			modelBlockIsDirty = false;
			uvBlockIsDirty = false;
			poseBlockIsDirty = false;
			clipBlockIsDirty = false;
		}


		/// <summary>
		/// A null selection wipes model, UV, animation and physics state at once. Otherwise the
		/// model flag waits for the next ProcessDirtyFlags pass.
		/// </summary>
		public void SetSelectedModel(BlocklyBlock block)
		{
			SelectedModelBlock = SelectedBlock = block;
            if (block == null)
            {
                modelBlockIsDirty = false;
                ClearAll();
                return;
            }
			modelBlockIsDirty = true;
		}
		/// <summary>
		/// Runs the root sibling's pattern process only to send bone names to the JS dropdown; no
		/// flag is raised. If the root sibling is another block type, SelectedBlock becomes null.
		/// </summary>
		public void SetSelectedPhysicsBlock(PhysicsAddToBoneBlock block)
        {
			var patternBlock = block.RootSibling as PatternExtrudeProcessVarBlock;
			SelectedBlock = patternBlock;
            if (patternBlock != null)
            {
                var v = patternBlock.process.Run();
                if (v != null)
                {
                    var boneNames = v.rig.GetNonVirtualBoneNames();
                    PassBoneNameVarsToJSForDropdown(boneNames);
                }
            }
        }
        /// <summary>
        /// Passing null goes through SetSelectedUVBlockIsDirty, which clears the UV state
        /// immediately.
        /// </summary>
        public void SetSelectedUVBlock(UVLayoutBlock block)
        {
            SelectedUVBlock = block;
			SelectedBlock = block;
            SetSelectedUVBlockIsDirty();
        }
        public void SetSelectedIsland(BlocklyBlock block, List<BMesh> island, BlocklyMasterTree master = null)
        {
        }
      
		/// <summary>
		/// ClearAnimation runs first, so a previously selected clip is dropped and a pose and a
		/// clip are never selected together. A null block leaves both unset.
		/// </summary>
		public void SetSelectedAnimPose(AnimPoseBlock block)
		{
            ClearAnimation();
            SelectedBlock = block;
            if (block != null)
			{
				SelectedPoseBlock = block;
				poseBlockIsDirty = true;
                animPoseBoneVarsIsDirty = true;
			}
		}
		public void SetSelectedAnimClip(AnimClipVar block)
		{
            ClearAnimation();
            SelectedBlock = block;
            if (block != null)
			{
				SelectedClipBlock = block;
				clipBlockIsDirty = true;
			}
		}
		/// <summary>
		/// Only stores the axis block; no flag is raised.
		/// </summary>
		public void SetSelectedAnimRotateAxis(PoseRotateAxis block)
		{
			SelectedRotatePoseBlock = block;
		}
	
		
		

		/// <summary>
		/// Re-marks every existing selection; each setter also drops a selection whose Tree is no
		/// longer alive.
		/// </summary>
		public void SetAllSelectedDirty()
		{
			SetSelectedModelIsDirty();
			SetSelectedUVBlockIsDirty();
			SetSelectedAnimPoseIsDirty();
			SetSelectedAnimClipIsDirty();
		}
		/// <summary>
		/// The flag is raised even when the tree is dead. With SelectedModelBlock then null,
		/// ProcessDirtyModel builds nothing and the pass ends in ClearModel.
		/// </summary>
		public void SetSelectedModelIsDirty()
		{
			if (SelectedModelBlock != null)
			{
				modelBlockIsDirty = true;
				if (!SelectedModelBlock.Tree.IsAlive) SelectedModelBlock = null;
			}
		}
		/// <summary>
		/// Unlike the other setters, a null UV selection clears UV state right away instead of
		/// leaving the flag alone.
		/// </summary>
		public void SetSelectedUVBlockIsDirty()
		{
            if (SelectedUVBlock == null)
            {
                uvBlockIsDirty = false;
				ClearUV();
            }
            else
            {
				uvBlockIsDirty = true;
				if (!SelectedUVBlock.Tree.IsAlive) SelectedUVBlock = null;
			}
		}
		public void SetSelectedAnimPoseIsDirty()
		{
			if (SelectedPoseBlock != null)
			{
				poseBlockIsDirty = true;
				if (!SelectedPoseBlock.Tree.IsAlive) SelectedPoseBlock = null;
			}
		}
		public void SetSelectedAnimClipIsDirty()
		{
			if (SelectedClipBlock != null)
			{
				clipBlockIsDirty = true;
				if (!SelectedClipBlock.Tree.IsAlive) SelectedClipBlock = null;
			}
		}

		
		/// <summary>
		/// Returns early when nothing is dirty; otherwise the model is rebuilt first, because the
		/// UV and animation decisions below depend on whether it was.
		/// </summary>
		public void ProcessDirtyFlags(CancellationToken token)
        {
            if (!IsDirty)
            {
                return;
            }

            var wasChange = false;
            ComposeRuntimeLayer newRootLayer = null;

			ClearFlags clear = ClearFlags.None;
			var modelDirty = ModelDirtyState.UseExistingModel;



            // UV meshes are created only during a model build, so if the last build had UV
            // unavailable, a UV change must rebuild the model.
            if (this.uvBlockIsDirty && !this.lastUVIsAvailable)
            {
                this.modelBlockIsDirty = true;
            }

            if (modelBlockIsDirty)
            {
                newRootLayer = ProcessDirtyModel();
                modelDirty = newRootLayer == null ? ModelDirtyState.ClearModel : ModelDirtyState.NewModel;

                // While the user's UV selection is being viewed and the current pick is not a UV
                // block, the old UV layout is scheduled for clearing. Otherwise UV is re-marked so
                // it is recomputed for the new geometry.
                if (BProject.ViewUserUVSelection && !(SelectedBlock is UVLayoutBlock))
                {
                    if (ActiveUVBlock != null)
                    {
                        clear |= ClearFlags.UV;
                    }
                }
                else
                {
                    SetSelectedUVBlockIsDirty();
                }

                // Same choice for animation. When re-marking, a selected pose takes priority; the
                // clip setter does nothing if no clip is selected.
                if (BProject.ViewUserAnimSelection && !(SelectedBlock is AnimPoseBlock) && !(SelectedBlock is AnimClipVar))
                {
                    if (ActivePoseBlock != null || ActiveClipBlock != null)
                    {
                        clear |= ClearFlags.Anim;
                    }
                }
                else
                {
                    if (SelectedPoseBlock != null)
                    {
                        SetSelectedAnimPoseIsDirty();
                    }
                    else
                    {
                        SetSelectedAnimClipIsDirty();
                    }
                }

				wasChange = true;
            }
			
			// Runs even when the model was not rebuilt, so UV- or animation-only changes pass
			// through with UseExistingModel.
			OnHaveNewModels(newRootLayer, modelDirty, wasChange, clear);
            
            
        }

		/// <summary>
		/// Builds into local variables and touches RenderModels and rootLayer only through
		/// SetRenderables at the end, so a pass that leaves a flag set discards its work instead of
		/// showing half a result.
		/// </summary>
		public void OnHaveNewModels(ComposeRuntimeLayer newRootLayer, ModelDirtyState modelDirty, bool wasChange, ClearFlags clear)
        {
            ComposeRuntimeLayer rootLayerToUse = null;
			List<RenderModel> modelsToUse = null;

			switch (modelDirty)
			{
				case ModelDirtyState.UseExistingModel:
					modelsToUse = RenderModels;
					rootLayerToUse = rootLayer;
					break;
				case ModelDirtyState.ClearModel:
					modelsToUse = new List<RenderModel>();
					rootLayerToUse = newRootLayer;
					break;
				case ModelDirtyState.NewModel:
					modelsToUse = CreateRenderModels(newRootLayer, BProject.PhysicsOn);
					rootLayerToUse = newRootLayer;
					break;
            }

            UVFlattenedLayout uv = this.UVFlattened;
            if (this.uvBlockIsDirty)
            {
				// ToList gives a separate list holding the same models, so the live RenderModels
				// list is not the one passed on.
				if (modelsToUse == RenderModels) modelsToUse = modelsToUse.ToList();
				uv = ProcessDirtyUV(rootLayerToUse, modelsToUse);
                // A change counts only when a different layout object results; ProcessDirtyUV
                // returns a new layout or null.
                if (this.UVFlattened != uv)
                {
                    wasChange = true;
                }
            }
            else if ((clear & ClearFlags.UV) > 0)
            {
                ClearUV();
            }

            lock (this.UpdateRenderLock)
            {
                if (wasChange)
				{
                    // When anything changed, each model builds its runtime model from the layer to
                    // use while the lock is held.
                    for (int i = 0; i < modelsToUse.Count; i++)
                    {
                        modelsToUse[i].CreateOdeModel(rootLayerToUse, this.UpdateRenderLock);
                    }
				}

                var anyAnimChanges = false;
                // Pose or clip processing may call SetSelectedModel and raise the model flag
                // again; IsDirty then stays true and the results are thrown away below.
                if (this.poseBlockIsDirty)
                {
                    ProcessDirtyAnimPose(modelsToUse);
                    anyAnimChanges = true;
                    wasChange = true;
                }
                if (this.clipBlockIsDirty)
                {
                    ProcessDirtyAnimClip(modelsToUse);
                    anyAnimChanges = true;
                    wasChange = true;
                }

                // The animation clear requested by ProcessDirtyFlags is skipped if a pose or clip
                // was applied in this pass.
                if (!anyAnimChanges && (clear & ClearFlags.Anim) > 0)
                {
                    ClearAnimation();
                }

                // Results are installed only when something changed and no flag is left. With
                // UseExistingModel the current models stay in place and only the UV layout is
                // swapped.
                if (wasChange && !this.IsDirty)
                {
					if (modelDirty != ModelDirtyState.UseExistingModel)
					{
						this.SetRenderables(rootLayerToUse, modelsToUse, uv);
					}
					if (this.UVFlattened != uv)
                    {
                        this.UVFlattened = uv;
                        CreateUVTexturesIfDirty(uv);
                    }
                }
                else
                {
					// Otherwise the new layer is freed and the next pass rebuilds it; returning
					// inside the lock releases it.
					if (newRootLayer == null) return;
					newRootLayer.FreeMembers();
				}
            }
        }

		/// <summary>
		/// A pattern extrude block runs its process and a compose block assembles a
		/// CompositionLayer from its layers; any other block, or null, gives no layer. The geometry
		/// steps then run in order, and ActiveModelBlock, lastUVIsAvailable and the flag are set
		/// even when no layer was built.
		/// </summary>
		ComposeRuntimeLayer ProcessDirtyModel()
        {
			var block = this.SelectedModelBlock;
			visSelection.ClearSelection();

			Vis = null;

            BProject.Instance.DispatchRemoveErrorsOnBlockOrChildrenWithTag(ErrorTag);

			BProject.Instance.DispatchStatus("Creating Model...");

			ComposeRuntimeLayer newRootLayer = null;

			if (block is PatternExtrudeProcessVarBlock)
            {
				newRootLayer = (block as PatternExtrudeProcessVarBlock).process.Run();
                
			}
			else if (block is ComposeVarBlock) 
            {
				var cblock = block as ComposeVarBlock;
                var newCompositionLayer = new CompositionLayer();
				newRootLayer = newCompositionLayer;
				var layers = cblock.CreateLayers();
				foreach (var layer in layers)
				{
					newCompositionLayer.AddLayer(layer);
				}
				newCompositionLayer.CreateGeometry(ComposeOptions.Empty);
            }





            // The visualisation container is created before the geometry steps because
            // CreateBModel and CreateUVMeshes draw into it.
            if (BProject.VisCSGProcess || BProject.VisUVSeamsMeshes)
            {
                this.Vis = new VisualisationContainer(this.UpdateRenderLock, BProject.darkBlueTex, (Texture2D)BProject.whiteTex);
            }
            if (newRootLayer != null)
            {
                newRootLayer.CreateBModel(SRTMatrix.Identity, new ComposeOptions(), BProject.EnableCSG, BProject.PhysicsOn, this.Vis);
                // UV meshes get the container only when seam visualisation is on.
                newRootLayer.CreateUVMeshes(this.UVIsAvailable, (BProject.VisUVSeamsMeshes ? this.Vis : null));
                newRootLayer.CreateRenderMeshes();
            }

            ActiveModelBlock = block;
			this.lastUVIsAvailable = UVIsAvailable;

			BProject.Instance.DispatchStatus(null);
			modelBlockIsDirty = false;

			return newRootLayer;
		}

		/// <summary>
		/// A null root gives an empty list; otherwise one RenderModel is made for each linked
		/// model, with the physics setting passed through.
		/// </summary>
		public static List<RenderModel> CreateRenderModels(ComposeRuntimeLayer root, bool physicsOn)
        {
            var res = new List<RenderModel>();
            var newModelCreator = root?.CreateLinkedModelContext();
            if (newModelCreator != null)
            {
                foreach (var linkModel in newModelCreator.AllModels)
                {
                    var renderModel = linkModel.ToRenderModel(physicsOn);
                    res.Add(renderModel);
                }
            }
            return res;
		}

        /// <summary>
        /// Returns null when UV is unavailable, no UV block is selected or there are no models.
        /// ActiveUVBlock is updated only when UV is available, and the flag is cleared in every
        /// case.
        /// </summary>
        private UVFlattenedLayout ProcessDirtyUV(ComposeRuntimeLayer newRootLayer, List<RenderModel> currentModels)
        {
            UVFlattenedLayout res = null;
            if (!UVIsAvailable)
            {
                // no need to do anything, flattening is not being created
            }
            else
            {
				if (SelectedUVBlock != null && currentModels.Count > 0)
				{
					res = UVCreator.CreateBlockUV(newRootLayer, SelectedUVBlock, rootLayer:newRootLayer, setTextureCoordinates: true);
				}
                ActiveUVBlock = SelectedUVBlock;
            }

            this.uvBlockIsDirty = false;
            return res;
        }

        /// <summary>
        /// A pose without a model block is marked active at once. If the model block differs or
        /// there are no models, a pose that is the current selection selects its model block and
        /// keeps its flag for after the rebuild, while any other pose is dropped. If the selected
        /// model block matches but the active one does not, the flag stays set.
        /// </summary>
        void ProcessDirtyAnimPose(List<RenderModel> currentModels)
        {
            var modelBlock = this.SelectedPoseBlock?.GetModelBlock();
            if (modelBlock == null)
            {
                ActivePoseBlock = this.SelectedPoseBlock;
				poseBlockIsDirty = false;
				return;
			}

			if (SelectedModelBlock != modelBlock || currentModels.Count == 0)
			{
				//model block is not set or wrong 
				if (SelectedBlock == SelectedPoseBlock)
				{
					//selected block is this pose block, update the model block
					SetSelectedModel(modelBlock);
					animPoseBoneVarsIsDirty = true;
					//pose block will be ok after the model block creates
				}
				else
				{
					//out of sync, do nothing
					poseBlockIsDirty = false;
				}
				return;
			}
			else if (ActiveModelBlock == modelBlock)
			{
				// Only the first render model receives the pose.
				var model = currentModels.FirstOrDefault()?.odeModel;
				if (model != null)
				{
					if (animPoseBoneVarsIsDirty)
					{
						PassBoneNameVarsToJSForDropdown(currentModels.FirstOrDefault().Rig.GetNonVirtualBoneNames());
					}

					var pb = model.OdeType.FlattenedBoneList;


					var pose = this.SelectedPoseBlock.CreatePose(pb);

					// The pose becomes a one-pose looping clip, so the model holds it while the
					// clip plays.
					var clip = new AnimationClip("anim");
					clip.Poses.Add(new TimedPose(pose.ToPose(), 1, AnimInterpolation.Lerp));
					clip.Loops = true;
					// The table is emptied first so it holds only this clip.
					model.OdeType.Animations.Clear();
					model.OdeType.Animations.Add(clip.Name, clip);
					model.PlayAnimation(clip.Name, true);

				}
				ActivePoseBlock = this.SelectedPoseBlock;
				poseBlockIsDirty = false;
			}
        }
        /// <summary>
        /// Follows the same cases as ProcessDirtyAnimPose. A null clip from CreateClip leaves the
        /// table empty and plays nothing.
        /// </summary>
        void ProcessDirtyAnimClip(List<RenderModel> currentModels)
        {
            var modelBlock = this.SelectedClipBlock?.GetModelBlock();

            if (modelBlock == null)
            {
                ActiveClipBlock = this.SelectedClipBlock;
				clipBlockIsDirty = false;
				return;
			}

			if (SelectedModelBlock != modelBlock || currentModels.Count == 0)
			{
				//model block is not set or wrong 
				if (SelectedBlock == SelectedClipBlock)
				{
					//selected block is the same, update the model block
					SetSelectedModel(modelBlock);
					//clip block will be ok after the model block creates
				}
				else
				{
					//out of sync, do nothing
					clipBlockIsDirty = false;
				}
				return;
			}
			else if (ActiveModelBlock == modelBlock )
			{
				var model = currentModels.FirstOrDefault()?.odeModel;
				if (model != null)
				{
					var clip = this.SelectedClipBlock.CreateClip(model.OdeType.FlattenedBoneList);
					model.OdeType.Animations.Clear();
					if (clip != null)
					{
						model.OdeType.Animations.Add("anim", clip);
						model.PlayAnimation("anim", true);
					}
				}
				ActiveClipBlock = this.SelectedClipBlock;
				clipBlockIsDirty = false;
			}
		}

		#region Rendering

		/// <summary>
		/// Frees the old root layer if it is being replaced, disposes the current models, clears
		/// physics and adopts the new layer. Models with a null odeModel are not kept. Example:
		/// meshes with 12 and 24 filled indices give iCount 36 and FaceCount 12.
		/// </summary>
		public void SetRenderables(ComposeRuntimeLayer newRootLayer, List<RenderModel> models, UVFlattenedLayout uvLayout)
		{
			int vCount = 0;
			int iCount = 0;
            lock (this.UpdateRenderLock)
            {
				if (newRootLayer != rootLayer)
				{
					rootLayer?.FreeMembers();// dispose all before changing rootLayer
				}
				RenderModels_FreeAndClear();
				ClearPhysics();
				

				rootLayer = newRootLayer;

                BProject.VertexCount = 0;
				BProject.FaceCount = 0;
                // With no models, RenderModels stays empty and both counters stay zero.
                if (models == null)
				{
					return;
				}
				// The normals container must exist before the loop, because AddNormalsRenderToVis
				// adds to Vis.
				if (BProject.VisNormals)
                {
					Vis = new VisualisationContainer(UpdateRenderLock, BProject.blueTexture, BProject.whiteTexture);
                }

				foreach (RenderModel rm in models)
				{
					if (rm.odeModel != null)
					{
						if (rm.PhysicsBodies != null)
						{
							foreach (var body in rm.PhysicsBodies)
							{
								if (body != null)
								{
									body.BecomeDynamic(10);

									BProject.PhysicsWorld.Add(body);
									BProject.ModelDrawer.Add(body);
								}
							}
						}
						RenderModels.Add(rm);

						PassBoneNameVarsToJSForDropdown(rm.Rig.GetNonVirtualBoneNames());

						vCount += rm.odeModel.OdeType.Meshes.Sum(m => m.vertices.FilledLength);
						iCount += rm.odeModel.OdeType.Meshes.Sum(m => m.indicies.FilledLength);

						if (BProject.VisNormals)
						{
							AddNormalsRenderToVis(newRootLayer, rm);
						}
					}
				}
            }

			// The counters are published after the lock is released.
			BProject.FaceCount = iCount / 3;
			BProject.VertexCount = vCount;
        }

		/// <summary>
		/// For each vertex, draws a red arrow from its world position along its world-space normal
		/// scaled by 10. usedPoints is shared across the model's meshes, so a shared vertex gets
		/// one arrow. Each mesh registers a "Normals" action that draws dark-blue fill, then white
		/// wireframe, then the arrows.
		/// </summary>
		private void AddNormalsRenderToVis(IGCFreeOwner owner, RenderModel renderModel)
		{
			GraphicsDevice dev = DI.Import<GraphicsDevice>();
			HashSet<VertexPoint> usedPoints = new HashSet<VertexPoint>();
			for (int i = 0; i < renderModel.renderMeshes.Count; i++)
			{
				var mesh = renderModel.renderMeshes[i].bMesh;

				List<VertexPositionColor> list = new List<VertexPositionColor>();

				WorldMatrix world = mesh.World.Transform.Transform;
				foreach (var face in mesh.Faces)
				{
					foreach (var loop in face.Loops)
					{
						if (usedPoints.Contains(loop.Vertex) == false)
						{
							var point = loop.Vertex.Position.ToWorld(ref world);
							var normal = loop.Vertex.Normal.TransformNormalise(world.value);
							LineArrowVis.CreateLineArrow(ref list, point.value, point.value + (normal * 10f), Color.Red);

							usedPoints.Add(loop.Vertex);
						}


					}
				}

				VertexBuffer buffer = null;

				// No buffer is made when there are no arrows, and the draw action skips the line
				// pass.
				if (list.Count > 0)
				{
					buffer = new VertexBuffer(dev, typeof(VertexPositionColor), list.Count, BufferUsage.None);
					buffer.SetData(list.ToArray());

				}

				var fillModel = mesh.ToModel(owner, UpdateRenderLock, false);
				Vis.Add("Normals", (r) =>
				{
					r.WithStates(BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullNone, () =>
					{
						fillModel.OdeType.Texture = BProject.darkBlueTex;
						fillModel.Draw(r);
					});

					r.WithStates(BlendState.Opaque, DepthStencilState.Default, RasterizerStates.WireFrameBias, () =>
					{
						fillModel.OdeType.Texture = (Texture2D)BProject.whiteTex;
						fillModel.Draw(r);
					});//draw edges

					if (buffer != null)
					{
						LineArrowVis.DrawLineBuffer(r, buffer, DepthStencilState.Default);
					}
				});
			}





		}

		/// <summary>
		/// Sends the names as a JSON array. For example ["Root","Arm"] runs
		/// SetBoneVarsForSelectedModel(["Root","Arm"]) on the UI thread. When it returns early,
		/// animPoseBoneVarsIsDirty stays set.
		/// </summary>
		void PassBoneNameVarsToJSForDropdown(List<string> boneNames)
		{
			if (BProject.OnChangeObj == null) return;
			if (BProject.OnChangeObj.OnWelcomeScreen) return;

			string boneNamesOut = JsonConvert.SerializeObject(boneNames);

			BProject.Instance.UIDispatchAction(() =>
			{
				BProject.OnChangeObj.browser.ExecuteScript($"SetBoneVarsForSelectedModel({boneNamesOut})");
			});

			animPoseBoneVarsIsDirty = false;
		}
		#endregion


		/// <summary>
		/// Works only when the layout's texture flag is set. A failure is reported as a block error
		/// on SelectedUVBlock, and the flag is cleared either way, so a failing layout is not
		/// retried. Returns true whenever an attempt was made; UVSize becomes, e.g., "(512, 256)".
		/// </summary>
		public bool CreateUVTexturesIfDirty(UVFlattenedLayout uvLayout)
        {
            if (uvLayout != null && uvLayout.uvTexturesDirty)
            {
                try
                {
                    UVCreator.CreateTextures(SelectedUVBlock, uvLayout, this.UpdateRenderLock);
                    this.UVSize = $"({uvLayout.TextureSize.X}, {uvLayout.TextureSize.Y})";
                }
                catch (Exception ex)
                {
                    BProject.Instance.DispatchError(new BlockErrorItem(SelectedUVBlock, BlockErrorType.Error, "Error Creating UV Texture: " + ex.Message, "", UVCreator.ErrorTag));
                }
                uvLayout.uvTexturesDirty = false;
                return true;
            }
            return false;
        }

        

		/// <summary>
		/// Animation advances only while ragdoll physics is off. A model with a single collision
		/// mesh gets its world set to the offset translation multiplied by that mesh's transform,
		/// so it follows the physics body.
		/// </summary>
		public void Update()
        {
            bool isAnimate = !BProject.PhysicsRagdollOn;
            foreach (var renderModel in RenderModels)
            {
                renderModel.odeModel.Update(Atom.Elapsed, isAnimate);
                if (renderModel.singleCollisionMesh != null)
                {
                    renderModel.odeModel.world = WorldMatrix.CreateTranslation(renderModel.singleCollisionOffset);
                    renderModel.odeModel.world.MulBy(new WorldMatrix(renderModel.singleCollisionMesh.WorldTransform));
                }
            }
        }

		/// <summary>
		/// Does nothing without a diffuse texture. The quad is created once and scaled to half the
		/// texture's pixel size; for 512x256 the labels land at (-128, 99) for "(0, 0)" and (128,
		/// -99) for the size, each pushed 35 units beyond its corner.
		/// </summary>
		public void RenderUVMap(IMessageRenderer r)
		{
			if (this.UVFlattened?.UVModelDiffuseTexture == null)
			{
				return;
			}
			lock (this.UpdateRenderLock)
			{
				if (this.uvBackgroundQuad == null)
				{
					this.uvBackgroundQuad = new Quad(null, Vector2.Zero, Vector2.One);
				}
				int uvMapWidth = this.UVFlattened.UVModelDiffuseTexture.Width;
				int uvMapHeight = this.UVFlattened.UVModelDiffuseTexture.Height;

				r.WithStates(BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullNone, () =>
				{
					var scale = Matrix.CreateScale(uvMapWidth, uvMapHeight, 1) * Matrix.CreateScale(0.5f, 0.5f, 1);
					this.uvBackgroundQuad.DiffuseTexture = this.UVFlattened.UVModelDiffuseTexture;
					this.uvBackgroundQuad.World = scale;
					this.uvBackgroundQuad.Render(r);
				});
				var offset = Vector3.UnitY * 35;
				TextVis.Draw($"(0, 0)", new Vector3(-uvMapWidth * 0.5f * 0.5f, uvMapHeight * 0.5f * 0.5f, 0) + offset, 10, Color.Black);
				TextVis.Draw(this.UVSize, new Vector3(uvMapWidth * 0.5f * 0.5f, -uvMapHeight * 0.5f * 0.5f, 0) - offset, 10, Color.Black);
            }
		}
		public void Render(SandboxLib.Render.IMessageRenderer r)
        {
		}

	}
}
