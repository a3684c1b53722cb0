/*
 * Extends the generated deferred renderer with point-light drawing and keeps the inverse-transpose
 * world matrix in step with the world matrix. The constructor registers two named data stages,
 * each taking an object payload. The outside-camera stage takes a PointLightsCPUGPUCollection and
 * draws it light by light from the CPU array or in one instanced call from the GPU buffer. The
 * inside-camera stage draws a plain list of lights one by one with the NotOutside shader variant.
 * Both stages render the same sphere mesh as the light volume and restore the device rasterizer
 * state afterwards.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Shapes;
using SandboxLib.Shapes._3D;
using SandboxLib.Foundations;
using SandboxLib.Render;
using SandboxLib.Renderers.Renderers.Autogen;

namespace SandboxLib.Renderers.Renderers.Manual
{
    /// <summary>
    /// needs to be manually updated with Autogen/DeferredRenderer.cs
    /// </summary>
    public class DeferredRenderer : DeferredRendererAutogen
    {
        /// <summary>
        /// When true, the outside-camera stage draws every filled light with one instanced call per
        /// sphere mesh part instead of one draw per light.
        /// </summary>
        public bool UseInstancedPointLights = false;

        /// <summary>
        /// Sphere mesh used as the light volume: it is scaled per light in the single-light path,
        /// and its mesh parts supply the geometry for instanced drawing.
        /// </summary>
        public Sphere sphere;
        public DeferredRenderer(GraphicsDevice device)
            : base(device)
        {
            sphere = new Sphere();

            // The payload passed to each stage must be the type its handler casts to, or the cast
            // throws InvalidCastException.
            DataStages.Add("PointLightsOutsideCamera", DrawPointLightsOutsideCamera);
            DataStages.Add("PointLightsInsideCamera", DrawPointLightsInsideCamera);
        }

        /// <summary>
        /// Setting World also recomputes the inverse-transpose, which transforms normals so that
        /// non-uniform scaling doesn't skew them.
        /// </summary>
        public override Matrix ShaderGlobal_World
        {
            get
            {
                return base.ShaderGlobal_World;
            }
            set
            {
                base.ShaderGlobal_World = value;

                //NOTE: this depends on world

                Matrix inverseTransposeWorld;
                // Transposing then inverting gives the inverse transpose; for example, World =
                // CreateScale(2,1,1) gives a diagonal of (0.5,1,1,1), so normals shrink along x as
                // the geometry stretches.
                Matrix.Transpose(ref value, out inverseTransposeWorld);
                Matrix.Invert(ref inverseTransposeWorld, out inverseTransposeWorld);

                base.ShaderGlobal_InverseTransposeWorld = inverseTransposeWorld;
            }
        }

        /// <summary>
        /// The ref setter repeats the same derivation so that both ways of setting World keep the
        /// inverse-transpose in sync; change one without the other and they drift apart.
        /// </summary>
        public override void Set_ShaderGlobal_World(ref Matrix value)
        {
            base.Set_ShaderGlobal_World(ref value);

            Matrix inverseTransposeWorld;
            Matrix.Transpose(ref value, out inverseTransposeWorld);
            Matrix.Invert(ref inverseTransposeWorld, out inverseTransposeWorld);

            Set_ShaderGlobal_InverseTransposeWorld(ref inverseTransposeWorld);
        }

        #region PointLights
        public void DrawPointLightsOutsideCamera(object data)
        {
            var pointLightsCollection = (PointLightsCPUGPUCollection)data;
            // The per-light path reads only CPUBuffer entries below FilledLength, so it does not
            // depend on the GPU buffer having been uploaded.
            if (!UseInstancedPointLights)
            {

                for (int i = 0; i < pointLightsCollection.CPUBuffer.FilledLength; i++)
                {
                    DrawPointLight(pointLightsCollection.CPUBuffer[i]);
                }
            }
            else
            {
                // The instanced path reads per-light data from GPUBuffer, so changes appear only
                // after SendAnyNewCPUDataToGPU has copied them over.
                PointLightPassEffectShader.SetShaderVariant(ShaderVariants.Outside);

                DrawPointLights_Instanced(
                    PointLightPassEffectShader.Effect,
                    pointLightsCollection.GPUBuffer,
                    pointLightsCollection.CPUBuffer.FilledLength);
            }
        }

        public void DrawPointLightsInsideCamera(object data)
        {
            var pointLightsList = (List<PointLightInstance>)data;
            // A list has no instanced option; each light is drawn with a separate call.
            PointLightPassEffectShader.SetShaderVariant(ShaderVariants.NotOutside);
            foreach (var i in pointLightsList)
            {
                DrawPointLight(i);
            }
        }

        //NOTE: ensure the point light radius doesn't extend past our far clip plane or you will clip the sphere
        private void DrawPointLight(PointLightInstance light)
        {
            // Scale comes before translation, so the sphere is sized about its own origin and then
            // moved: a light of radius 5 at (10,0,0) yields a sphere scaled by 5 centred at
            // (10,0,0).
            PointLightPassEffectShader.World = Matrix.CreateScale(light.Radius) * Matrix.CreateTranslation(light.Position);
            PointLightPassEffectShader.Diffuse = light.Diffuse;
            PointLightPassEffectShader.LightWorldPosition = light.Position;
            PointLightPassEffectShader.LightRadius = light.Radius;
            PointLightPassEffectShader.LightIntensity = light.Intensity;

            // The previous rasterizer state is saved and restored so that the CullClockwise
            // setting applies only to this sphere.
            var priorRasterState = Device.RasterizerState;
            Device.RasterizerState = RasterizerState.CullClockwise;
            sphere.Render(this);
            Device.RasterizerState = priorRasterState;
        }

        //based on the XNA DPL demo
        //http://xbox.create.msdn.com/en-US/education/catalog/utility/dynamic_point_lighting#pointLightShader

        public void DrawPointLights_Instanced(Effect pointLightPassEffect, DynamicVertexBuffer instanceVertexBuffer, int count)
        {
            var priorRasterState = Device.RasterizerState;
            // The instanced path culls counter-clockwise, unlike the per-light path's
            // CullClockwise.
            Device.RasterizerState = RasterizerState.CullCounterClockwise;
            for (int i = 0; i < sphere.Resource.Model.Meshes.Count; i++)
            {
                for (int j = 0; j < sphere.Resource.Model.Meshes[i].MeshParts.Count; j++)
                {
                    var meshPart = sphere.Resource.Model.Meshes[i].MeshParts[j];
                    Device.Indices = meshPart.IndexBuffer;
                    // Stream 0 carries the sphere vertices; stream 1 binds the instance buffer
                    // with frequency 1, so each instance steps one PointLightInstance forward.
                    Device.SetVertexBuffers(

                        new VertexBufferBinding(meshPart.VertexBuffer),
                        new VertexBufferBinding(instanceVertexBuffer, 0, 1));

                    // Only pass 0 is applied, so the effect parameters must already be set before
                    // this call.
                    pointLightPassEffect.CurrentTechnique.Passes[0].Apply();

                    // Draws count instances of the part; the outside-camera stage passes
                    // CPUBuffer.FilledLength as count.
                    Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0,
                        meshPart.NumVertices, 0, meshPart.PrimitiveCount, count);
                }
            }
            Device.RasterizerState = priorRasterState;
        }

        /// <summary>
        /// Debug view: draws each filled light as a sphere of fixed scale 10 at its position, using
        /// the debug variant with opaque blending, default depth and no culling, through the given
        /// renderer.
        /// </summary>
        public void DrawPointLightsSpheresForDebug(PointLightsCPUGPUCollection pointLightsCollection, IMessageRenderer r)
        {
            r.SetShaderVariant(ShaderVariants.Debug);

            r.WithStates(BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullNone, () =>
            {
                for (int i = 0; i < pointLightsCollection.CPUBuffer.FilledLength; i++)
                {
                    var light = pointLightsCollection.CPUBuffer[i];
                    r.ShaderGlobal_World = Matrix.CreateScale(10) * Matrix.CreateTranslation(light.Position);
                    sphere.Render(r);
                }
            });
        }
        #endregion PointLights

    }
}
