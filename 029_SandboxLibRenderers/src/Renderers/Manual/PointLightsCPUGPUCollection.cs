/*
 * Holds point lights in a fixed-capacity CPU array mirrored by a dynamic vertex buffer of the same
 * capacity, which instanced drawing reads. UpdateFrom copies a single light to the GPU.
 * SendAnyNewCPUDataToGPU uploads from the lowest flagged index to the end of the filled range,
 * then resets the flags. The two counters change here only on that reset, so code that adds lights
 * must set them, or no upload happens.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Utils;
using SandboxLib.Foundations;

namespace SandboxLib.Renderers.Renderers.Manual
{
    public class PointLightsCPUGPUCollection
    {
        public DynamicVertexBuffer GPUBuffer;
        public ArrayBuffer<PointLightInstance> CPUBuffer;

        public int LightsEnabledThisFrame = 0;
        /// <summary>
        /// Int32.MaxValue means nothing is flagged; a lower value marks the first slot to upload.
        /// </summary>
        public int LightsEnabledThisFrameMinIndex = Int32.MaxValue;

        public PointLightsCPUGPUCollection(int maxLightsForThisBlock)
        {
            CPUBuffer = new ArrayBuffer<PointLightInstance>(maxLightsForThisBlock);

            // The graphics device comes from DI, so it must be registered before this constructor
            // runs.
            var device = DI.Import<GraphicsDevice>();
            GPUBuffer = new DynamicVertexBuffer(device, PointLightInstance.Declaration, maxLightsForThisBlock, BufferUsage.None);
        }

        public void UpdateFrom(int indexOfLight)
        {
            // The byte offset and the start index point at the same slot: light 3 writes 36 bytes
            // at byte offset 108, taken from array index 3.
            GPUBuffer.SetData<PointLightInstance>(indexOfLight * PointLightInstance.SizeInBytes,  //offsetInBytes
                                                            CPUBuffer.InternalArray, //data
                                                            indexOfLight, //startIndex
                                                            1, //elementCount
                                                            PointLightInstance.SizeInBytes); //vertexStride
        }

        public void SendAnyNewCPUDataToGPU()
        {
            if (LightsEnabledThisFrame > 0)
            {
                // Example: with FilledLength 10 and min index 4, six lights upload starting at
                // byte 144.
                var accessibleRange = CPUBuffer.FilledLength - LightsEnabledThisFrameMinIndex;
                GPUBuffer.SetData<PointLightInstance>(LightsEnabledThisFrameMinIndex * PointLightInstance.SizeInBytes, //offsetInBytes
                                                             CPUBuffer.InternalArray, //data
                                                             LightsEnabledThisFrameMinIndex, //startIndex
                                                             accessibleRange, //elementCount
                                                             PointLightInstance.SizeInBytes); //vertexStride

                // Reset so that the next call uploads only if new lights are flagged again.
                LightsEnabledThisFrame = 0;
                LightsEnabledThisFrameMinIndex = Int32.MaxValue;
            }
        }
    }
}
