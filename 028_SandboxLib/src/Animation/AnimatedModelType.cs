/*
 * Loads a skinned XNA model along with the skinning, bounding-box and optional ragdoll data that
 * its content processor stores in the model's Tag dictionary, and draws it with a bone pose
 * supplied by the caller. SetModel must run before Draw, DrawMeshes or the bone queries, either
 * directly or through Load or LoadContent, because they all read the model, skinInfo,
 * meshesSkinInfos and BonePoses fields it fills. Draw turns the pose into one matrix palette per
 * skinned mesh, reusing the arrays SetModel allocated. It then passes world, palette, shader
 * variant and texture to the renderer one mesh part at a time. Instances come from GetInstance and
 * share this type.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using SandboxLib.MathSpace;
using SandboxLib.Resources;
using SandboxLib.Physics;
using SandboxLib.Render;
using Sandbox.Animation;
using Sandbox.Animation.Ragdoll;
using BEPUphysics;

namespace SandboxLib.Animation
{
    public class AnimatedModelType : IModelType
    {
        /// <summary>
        /// SetModel rejects a model whose total bone count, counting every bone and not only
        /// skinned ones, is above this.
        /// </summary>
        public const int MAX_BONES = 64;

        #region Members

        private string contentPath;
        public Microsoft.Xna.Framework.Graphics.Model model;
        public AnimationInfoCollection animations;
        public BonePoseCollection BonePoses; //the pose ; one per bone
        /// <summary>
        /// One SkinInfoCollection per mesh, read from the tag's "SkinInfo" entry; each entry maps a
        /// model bone index to a palette slot and carries that bone's inverse bind pose.
        /// </summary>
        public SkinInfoCollection[] skinInfo;
        /// <summary>
        /// Per-mesh palette buffers sized to that mesh's skin entry count, or null for an unskinned
        /// mesh; Draw refills them on every call and sends them to the renderer as the bones array.
        /// </summary>
        public Matrix[][] meshesSkinInfos;

        private RasterizerState WireState = new RasterizerState() { CullMode = CullMode.None, FillMode = FillMode.WireFrame };

        #endregion

        #region Properties

        public string ContentPath { get { return contentPath; } set { contentPath = value; } }
        public BoundingBox AABB { get; set; }
        public RagdollType RagdollType { get; set; }

        #endregion

        /// <summary>
        /// Only stores the path; nothing is loaded until LoadContent or SetModel runs.
        /// </summary>
        public AnimatedModelType(string contentPath) { ContentPath = contentPath; }
        public IModelInstance GetInstance(WorldMatrix world, Space physicsWorld = null)
        {
            // Each call creates a new instance, and all of them share this type and its loaded
            // model.
            return new AnimatedModelInstance(new AnimatedModelTypeResource(ContentPath, this), world);
        }

        #region Loading / Content

        /// <summary>
        /// Loads an animated model type
        /// </summary>
        public static AnimatedModelType Load(string filepath, ContentManager contentManager = null)
        {
            AnimatedModelType resultModel = new AnimatedModelType(filepath);
            // Load always passes Vector3.Zero as the additional scale.
            resultModel.LoadContent(Vector3.Zero, contentManager);
            return resultModel;
        }

        /// <summary>
        /// Loads the content of an animated model. Specifies a content manager if one exists in scope
        /// </summary>
        public void LoadContent(Vector3 additionalScale, ContentManager contentManager = null)
        {
            // Without an explicit manager, the ContentManager registered with DI is used.
            ContentManager content = contentManager ?? SandboxLib.Foundations.DI.Import<ContentManager>();
            Microsoft.Xna.Framework.Graphics.Model model = content.Load<Microsoft.Xna.Framework.Graphics.Model>(ContentPath);
            SetModel(model, additionalScale);
        }
        public void SetModel(Microsoft.Xna.Framework.Graphics.Model model, Vector3 additionalScale)
        {
            this.model = model;

            animations = AnimationInfoCollection.FromModel(model);

            BonePoses = BonePoseCollection.FromModelBoneCollection(model.Bones);

            // Look up our custom skinning information.
            Dictionary<string, object> modelTag = (Dictionary<string, object>)model.Tag;

            if (modelTag == null)
            {
                throw new Exception("Model Processor must subclass AnimatedModelProcessor.");
            }

            // A missing "SkinInfo" key makes the dictionary indexer throw KeyNotFoundException; a
            // key whose value is null reaches the check below.
            skinInfo = (SkinInfoCollection[])modelTag["SkinInfo"];

            if (skinInfo == null)
            {
                throw new Exception("Model processor must pass skinning info through the tag.");
            }

            // Example: a skinned mesh with 20 skin entries gets a 20-matrix array here, while an
            // unskinned mesh keeps null, which Draw reads as "do not skin".
            meshesSkinInfos = new Matrix[model.Meshes.Count][];
            for (int i = 0; i < skinInfo.Length; i++)
            {
                if (Util.IsSkinned(model.Meshes[i]))
                {
                    meshesSkinInfos[i] = new Matrix[skinInfo[i].Count];
                }
                else
                {
                    meshesSkinInfos[i] = null;
                }
            }

            if (model.Bones.Count > MAX_BONES)
            {
                throw new Exception("Model has too many skinned bones.");
            }

            // "AABB" is a required key and is unboxed directly, so a missing key or a value of
            // another type throws.
            AABB = (BoundingBox)modelTag["AABB"];

            object ragdollInfo;
            // Ragdoll data is optional; the as-cast hands a null RagdollInfo to RagdollType if the
            // stored value has another type.
            if(modelTag.TryGetValue("ragdoll", out ragdollInfo))
            {
                RagdollType = new RagdollType(ContentPath, ragdollInfo as RagdollInfo, this, additionalScale);
            }
        }

        #endregion

        #region Drawing
        /// <summary>
        /// pose is indexed by model bone index, so it needs at least as many entries as the largest
        /// BoneIndex in skinInfo.
        /// </summary>
        public void Draw(WorldMatrix world, Matrix[] pose,
            IMessageRenderer renderer,
            ShaderVariants? variantOverride = null,
            bool withStates = true)
        {
            #region Skin Info Apply
            // Set up our skinning information.
            for (int i = 0; i < skinInfo.Length; i++)
            {
                if (meshesSkinInfos[i] != null)
                {
                    foreach (SkinInfo skinEntry in skinInfo[i])
                    {
                        // Palette slot = inverse bind pose times the posed bone. Example: an entry
                        // with BoneIndex 5 and PaletteIndex 2 writes inverseBindPose × pose[5]
                        // into slot 2.
                        Matrix inverseBindPose = skinEntry.InverseBindPoseTransform;
                        Matrix.Multiply(ref inverseBindPose,
                            ref pose[skinEntry.BoneIndex],
                            out meshesSkinInfos[i][skinEntry.PaletteIndex]);
                    }
                }
            }
            #endregion

            // The world matrix is set once and shared by every mesh in this draw.
            renderer.Set_ShaderGlobal_World(ref world.value);

            // Counter-clockwise culling applies to every mesh drawn inside this callback.
            renderer.WithStates(null, null, RasterizerState.CullCounterClockwise,
                () =>
                {
                    // An override forces one variant on all meshes and also disables the per-mesh
                    // choice further down.
                    if (variantOverride != null)
                    {
                        renderer.SetShaderVariant((ShaderVariants)variantOverride);
                    }
                    else
                    {
                        // The initial choice comes from mesh 0; each mesh then selects its own
                        // variant in the loop below.
                        if (meshesSkinInfos != null && meshesSkinInfos.Length > 0 && meshesSkinInfos[0] != null)
                        {
                            renderer.SetShaderVariant(ShaderVariants.Vertex_Normal | ShaderVariants.Vertex_TexCoords | ShaderVariants.Vertex_Skinned | ShaderVariants.Colour_FromTexture);
                        }
                        else
                        {
                            renderer.SetShaderVariant(ShaderVariants.Vertex_Normal | ShaderVariants.Vertex_TexCoords | ShaderVariants.Colour_FromTexture);
                        }
                    }

                    #region Mesh Drawing
                    //Draw Mesh by Mesh
                    for (int meshNumber = 0; meshNumber < model.Meshes.Count; meshNumber++)
                    {
                        ModelMesh currentMesh = model.Meshes[meshNumber];
                        // The device comes from the first part's vertex buffer, so each mesh needs
                        // at least one part.
                        GraphicsDevice device = currentMesh.MeshParts[0].VertexBuffer.GraphicsDevice;

                        if (variantOverride == null)
                        {
                            renderer.SetShaderVariant(meshesSkinInfos[meshNumber] != null
                                ? ShaderVariants.Vertex_Normal | ShaderVariants.Vertex_TexCoords | ShaderVariants.Vertex_Skinned | ShaderVariants.Colour_FromTexture
                                : ShaderVariants.Vertex_Normal | ShaderVariants.Vertex_TexCoords | ShaderVariants.Colour_FromTexture);
                        }

                        if (meshesSkinInfos[meshNumber] != null)
                        {
                            renderer.Set_ShaderGlobal_BonesArray(ref meshesSkinInfos[meshNumber]);
                        }

                        for (int l = 0, meshPartCount = currentMesh.MeshParts.Count;
                            l < meshPartCount; l++)
                        {
                            ModelMeshPart currentPart = currentMesh.MeshParts[l];

                            // Parts with no vertices or no primitives are skipped, so no draw call
                            // is issued for empty geometry.
                            if (currentPart.NumVertices == 0) { continue; }
                            if (currentPart.PrimitiveCount == 0) { continue; }

                            device.SetVertexBuffer(currentPart.VertexBuffer);
                            device.Indices = currentPart.IndexBuffer;

                            // Each part's effect must be a BasicEffect; only its texture is taken,
                            // and the shader comes from the renderer.
                            renderer.ShaderGlobal_Texture = (currentPart.Effect as BasicEffect).Texture;
                            
                            // The draw call is repeated once for each pass of the current shader.
                            renderer.EachShaderPassApply(
                                 () =>
                                 device.DrawIndexedPrimitives(
                                      PrimitiveType.TriangleList,
                                      currentPart.VertexOffset,
                                      currentPart.StartIndex,
                                      currentPart.PrimitiveCount)
                                     );
                        }
                    }
                    #endregion
                });
        }

        /// <summary>
        /// Draws geometry only: no world, bone palette, shader variant, texture or render state is
        /// set, so the caller must set up the renderer first.
        /// </summary>
        public void DrawMeshes(IMessageRenderer renderer)
        {
            #region Mesh Drawing
            //Draw Mesh by Mesh
            for (int meshNumber = 0; meshNumber < model.Meshes.Count; meshNumber++)
            {
                ModelMesh currentMesh = model.Meshes[meshNumber];
                GraphicsDevice device = currentMesh.MeshParts[0].VertexBuffer.GraphicsDevice;
                
                for (int l = 0, meshPartCount = currentMesh.MeshParts.Count;
                            l < meshPartCount; l++)
                {
                    ModelMeshPart currentPart = currentMesh.MeshParts[l];

                    if (currentPart.NumVertices == 0) { continue; }
                    if (currentPart.PrimitiveCount == 0) { continue; }

                    device.SetVertexBuffer(currentPart.VertexBuffer);
                    device.Indices = currentPart.IndexBuffer;

                    renderer.EachShaderPassApply(
                            () =>
                            device.DrawIndexedPrimitives(
                                    PrimitiveType.TriangleList,
                                    currentPart.VertexOffset,
                                    currentPart.StartIndex,
                                    currentPart.PrimitiveCount)
                                    );
                }
            }
            #endregion
        }
        #endregion

        #region IModelType

        // IModelType
        public Matrix[] GetAbsoluteBoneTransforms()
        {
            // Allocates a new array on each call and fills it from BonePoses, not from a pose
            // passed to Draw.
            Matrix[] bonePoseAbsoluteTransforms = new Matrix[model.Bones.Count];
            BonePoses.CopyAbsoluteTransformsTo(bonePoseAbsoluteTransforms, null, null, 0);
            return bonePoseAbsoluteTransforms;
        }

        public Vector3 GetBonePosition(string name)
        {
            // Computes the transforms of all bones in order to read one translation.
            return GetAbsoluteBoneTransforms()[GetBoneIndex(name)].Translation;
        }

        public int GetBoneIndex(string name)
        {
            return BonePoses[name].Index;
        }

        public object GetAnimationsCollection() { return animations; }
        #endregion
    }


}
