using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;

namespace CodeModel.Blockly.Tests
{
    /// <summary>
    /// Blockly XML as the editor writes it, for the registered block types and the fields each reads.
    /// </summary>
    static class Workspaces
    {
        static string F(float value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// A bezier curve in the curve editor's JSON: straight segments through the points.
        /// </summary>
        public static string Bezier(bool closeLoop, params Vector3[] points)
        {
            var items = points.Select(p => $"{{\"x\":{F(p.X)},\"y\":{F(p.Y)},\"z\":{F(p.Z)},\"cp1X\":{F(p.X)},\"cp1Y\":{F(p.Y)},\"cp1Z\":{F(p.Z)},\"cp2X\":{F(p.X)},\"cp2Y\":{F(p.Y)},\"cp2Z\":{F(p.Z)},\"isSurfacePoint\":\"true\"}}");
            return "{\"closeLoop\":" + (closeLoop ? "true" : "false") + ",\"origin\":{\"x\":0,\"y\":0,\"z\":0},\"points\":[" + string.Join(",", items) + "]}";
        }

        public static string Xml(params string[] rootBlocks) => "<xml xmlns=\"https://developers.google.com/blockly/xml\">" + string.Concat(rootBlocks) + "</xml>";

        static string Escape(string text) => System.Security.SecurityElement.Escape(text);

        /// <summary>
        /// A pattern that extrudes a square surface (side 10) along a straight line of the given
        /// length up Y.
        /// </summary>
        public static string Pattern(string name, string id, float length, int x = 0, int y = 0, string surfaceType = "pattern_surface_rhs_value")
        {
            var square = Bezier(false, new Vector3(-5, -5, 0), new Vector3(5, -5, 0), new Vector3(5, 5, 0), new Vector3(-5, 5, 0));
            var line = Bezier(false, Vector3.Zero, new Vector3(0, length, 0));
            return $"<block type=\"pattern_extrude_process\" id=\"{id}\" x=\"{x}\" y=\"{y}\"><field name=\"processName\">{name}</field>" +
                   $"<next><block type=\"pattern_set_extrude_surface\" id=\"{id}_surface\"><value name=\"surface\"><block type=\"{surfaceType}\" id=\"{id}_square\"><field name=\"surface\">{Escape(square)}</field><field name=\"degreeChange\">20</field></block></value>" +
                   $"<next><block type=\"pattern2_set_curve\" id=\"{id}_curve\"><field name=\"curveOption\">position</field><field name=\"command\">XYZ</field><value name=\"curve\"><block type=\"pattern_curve_rhs_value\" id=\"{id}_line\"><field name=\"surface\">{Escape(line)}</field><field name=\"command\">XYZ</field><field name=\"degreeChange\">20</field></block></value>" +
                   $"<next><block type=\"pattern2_extrude_iterate_by\" id=\"{id}_extrude\"><field name=\"command\">:end</field></block></next></block></next></block></next></block>";
        }
    }
}
