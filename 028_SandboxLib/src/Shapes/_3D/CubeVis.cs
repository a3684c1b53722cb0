using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Sandbox.Visualisation;
using Sandbox.Visualisation.Global;
using SandboxLib.Foundations;
using SandboxLib.Render;

namespace SandboxLib.Shapes._3D
{
    /// <summary>
    /// Shows a wire cube at a focus point of the algorithm visualiser, like LineArrowVis.ShowLine.
    /// </summary>
    public static class CubeVis
    {
        public static void ShowCube(int size, Matrix world, MethodVisualisationPoint methodVisualisationPoint)
        {
            if (!VisualisationCore.On)
            {
                return;
            }

            Task.Run(() =>
            {
                var item = new VisualisationItem();
                item.VisAction = () => Render(DI.Import<IMessageRenderer>(), size, methodVisualisationPoint.Colour, world);
                Atom.VisualisationActions.Enqueue(item);
            }).Wait();
        }

        /// <summary>
        /// The twelve edges of a cube from the origin to (size, size, size).
        /// </summary>
        public static void Render(IMessageRenderer renderer, int size, Color colour, Matrix world)
        {
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1) * size;
                for (var axis = 1; axis < 8; axis <<= 1)
                {
                    if ((i & axis) == 0)
                    {
                        var other = i | axis;
                        LineArrowVis.Render(renderer, corner, new Vector3(other & 1, (other >> 1) & 1, (other >> 2) & 1) * size, colour, world);
                    }
                }
            }
        }
    }
}
