/*
 * Transform blocks write into an SRTContainer for the current layer, update a marker position
 * passed by reference, and chain to a right-hand transform through GetRHS.
 */
using SandboxLib.MathSpace;
using CodeModel.Blockly.Models.Compose;
using Ode.Animation;
using Microsoft.Xna.Framework;
using Sandbox.Visualisation;
using SandboxLib.Renderers;
using Ode.Model;

namespace CodeModel.Blockly.Models
{
  public interface ITransform
  {
    void SetTransform(SRTContainer transform, PatternLayer currentLayer);
    /// <summary>
    /// curPosition is read and written in place; vis is optional and defaults to null.
    /// </summary>
    void SetMarkerPosition(PatternInstance layerInstance, ref ModelLocalVec3 curPosition, MethodVisualisationPoint vis = null);
    ITransform GetRHS();
  }
}
