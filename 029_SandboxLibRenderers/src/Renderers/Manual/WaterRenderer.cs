/*
 * Adds point-light drawing and inverse-transpose world upkeep to the generated water renderer,
 * following the deferred renderer's per-light and instanced paths. The constructor registers one
 * data stage, CreatePointLightsStencilPhase, whose payload is cast to a
 * PointLightsCPUGPUCollection. The per-light path sizes and places the sphere from each light's
 * fields. The instanced path binds the sphere geometry alongside the collection's GPU buffer. Both
 * restore the rasterizer state they change.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Shapes._3D;
using SandboxLib.Foundations;
using SandboxLib.Renderers.Renderers.Autogen;
using SandboxLib.Render;

namespace SandboxLib.Renderers.Renderers.Manual
{
    public class WaterRenderer : WaterRendererAutogen
    {
        /// <summary>
        /// When true, the stage draws all filled lights from the GPU buffer with instancing instead
        /// of one draw per light.
        /// </summary>
        public bool UseInstancedPointLights = false;

        /// <summary>
        /// Sphere mesh drawn as each light's volume and used as the instanced geometry.
        /// </summary>
        public Sphere sphere;
        public WaterRenderer(GraphicsDevice device)
            : base(device)
        {
            sphere = new Sphere();

            // The stage payload must be a PointLightsCPUGPUCollection, or the cast in the handler
            // throws.
            DataStages.Add("CreatePointLightsStencilPhase", DrawPointLightsOutsideCamera);
        }

        /// <summary>
        /// Keeps the inverse-transpose, used for normals, derived from every World assignment.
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
                // For World = CreateScale(1,4,1), the inverse transpose has 0.25 on y, which
                // counters the stretch on normals.
                Matrix.Transpose(ref value, out inverseTransposeWorld);
                Matrix.Invert(ref inverseTransposeWorld, out inverseTransposeWorld);

                base.ShaderGlobal_InverseTransposeWorld = inverseTransposeWorld;
            }
        }

        /// <summary>
        /// Matches the property setter so that both entry points keep the two matrices consistent.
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
            // The per-light path reads only the CPU array up to FilledLength; no GPU upload is
            // needed.
            if (!UseInstancedPointLights)
            {

                for (int i = 0; i < pointLightsCollection.CPUBuffer.FilledLength; i++)
                {
                    DrawPointLight(pointLightsCollection.CPUBuffer[i]);
                }
            }

            else
            {
                // The instanced path reads GPUBuffer, so it shows only data already sent by
                // SendAnyNewCPUDataToGPU.
                DrawPointLights_Instanced(
                    PointLightPassEffectShader.Effect,
                    pointLightsCollection.GPUBuffer,
                    pointLightsCollection.CPUBuffer.FilledLength);
            }
        }

        private void DrawPointLight(PointLightInstance light)
        {

            // Scaling by the radius before translating: radius 3 at (0,2,0) gives a sphere of
            // scale 3 centred at (0,2,0).
            PointLightPassEffectShader.World = Matrix.CreateScale(light.Radius) * Matrix.CreateTranslation(light.Position);
            PointLightPassEffectShader.Diffuse = light.Diffuse;
            PointLightPassEffectShader.LightWorldPosition = light.Position;
            PointLightPassEffectShader.LightRadius = light.Radius;
            PointLightPassEffectShader.LightIntensity = light.Intensity;

            // The saved state is restored after the draw so that CullClockwise does not leak into
            // later draws.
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
            Device.RasterizerState = RasterizerState.CullCounterClockwise;
            for (int i = 0; i < sphere.Resource.Model.Meshes.Count; i++)
            {
                for (int j = 0; j < sphere.Resource.Model.Meshes[i].MeshParts.Count; j++)
                {
                    var meshPart = sphere.Resource.Model.Meshes[i].MeshParts[j];
                    Device.Indices = meshPart.IndexBuffer;
                    // Instance stream at frequency 1 advances one PointLightInstance per sphere
                    // instance.
                    Device.SetVertexBuffers(
                        new VertexBufferBinding(meshPart.VertexBuffer),
                        new VertexBufferBinding(instanceVertexBuffer, 0, 1));

                    // Draws count copies of each mesh part, with count taken from the CPU buffer's
                    // filled length.
                    Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0,
                        meshPart.NumVertices, 0, meshPart.PrimitiveCount, count);
                }
            }
            Device.RasterizerState = priorRasterState;
        }
        #endregion PointLights
    }
}
