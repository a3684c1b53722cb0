using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;

namespace CodeModel.Blockly.Tests
{
    public enum Shape
    {
        /// <summary>The square grows from nothing at the start of the line.</summary>
        Pyramid,
        /// <summary>The square keeps its size along the line; the ends stay open.</summary>
        Box,
        /// <summary>The square grows to full size half way and back to nothing: a closed solid.</summary>
        Diamond,
    }

    /// <summary>
    /// Blockly XML as the editor writes it, for the registered block types and the fields each reads.
    /// </summary>
    static class Workspaces
    {
        static string F(float value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// A bezier curve in the curve editor's JSON: straight segments through the points, each
        /// point starting the bone named at its index, if any.
        /// </summary>
        public static string Bezier(bool closeLoop, Vector3[] points, string[] bones = null)
        {
            var items = points.Select((p, i) => $"{{\"x\":{F(p.X)},\"y\":{F(p.Y)},\"z\":{F(p.Z)},\"cp1X\":{F(p.X)},\"cp1Y\":{F(p.Y)},\"cp1Z\":{F(p.Z)},\"cp2X\":{F(p.X)},\"cp2Y\":{F(p.Y)},\"cp2Z\":{F(p.Z)},\"isSurfacePoint\":\"true\"" +
                (bones?.ElementAtOrDefault(i) is string bone ? $",\"boneName\":\"{bone}\"" : "") + "}");
            return "{\"closeLoop\":" + (closeLoop ? "true" : "false") + ",\"origin\":{\"x\":0,\"y\":0,\"z\":0},\"points\":[" + string.Join(",", items) + "]}";
        }

        public static string Xml(params string[] rootBlocks) => "<xml xmlns=\"https://developers.google.com/blockly/xml\">" + string.Concat(rootBlocks) + "</xml>";

        static string Escape(string text) => System.Security.SecurityElement.Escape(text);

        /// <summary>
        /// Statement blocks (each an opening tag with its fields and values) joined through their
        /// next connections.
        /// </summary>
        static string Chain(params string[] blocks) => blocks.Reverse().Aggregate("", (rest, block) => block + (rest == "" ? "" : "<next>" + rest + "</next>") + "</block>");

        static string Curve(string type, string id, string json) => $"<block type=\"{type}\" id=\"{id}\"><field name=\"surface\">{Escape(json)}</field><field name=\"command\">XYZ</field><field name=\"degreeChange\">20</field></block>";

        /// <summary>
        /// A pattern that extrudes a square surface (side 10) along a straight line of the given
        /// length, from the origin down; the line's points are evenly spaced, one per bone name
        /// given and one more at the end. More statement blocks may follow the extrusion.
        /// </summary>
        public static string Pattern(string name, string id, float length, int x = 0, int y = 0, Shape shape = Shape.Pyramid, string surfaceType = "pattern_surface_rhs_value", string[] bones = null, params string[] more)
        {
            var square = Bezier(false, new[] { new Vector3(-5, -5, 0), new Vector3(5, -5, 0), new Vector3(5, 5, 0), new Vector3(-5, 5, 0) });
            var count = (bones?.Length ?? 1) + 1;
            var line = Bezier(false, Enumerable.Range(0, count).Select(i => new Vector3(0, length * i / (count - 1), 0)).ToArray(), bones);
            var blocks = new[]
            {
                $"<block type=\"pattern_extrude_process\" id=\"{id}\" x=\"{x}\" y=\"{y}\"><field name=\"processName\">{name}</field>",
                $"<block type=\"pattern_set_extrude_surface\" id=\"{id}_surface\"><value name=\"surface\"><block type=\"{surfaceType}\" id=\"{id}_square\"><field name=\"surface\">{Escape(square)}</field><field name=\"degreeChange\">20</field></block></value>",
                $"<block type=\"pattern2_set_curve\" id=\"{id}_curve\"><field name=\"curveOption\">position</field><field name=\"command\">XYZ</field><value name=\"curve\">{Curve("pattern_curve_rhs_value", id + "_line", line)}</value>",
            }.ToList();
            if (shape != Shape.Pyramid)
            {
                // The scale curve is read in percent through X: 100 keeps the square's size.
                var hold = shape == Shape.Box ? new[] { new Vector3(100, 0, 0), new Vector3(100, length, 0) } : new[] { Vector3.Zero, new Vector3(100, length / 2, 0), new Vector3(0, length, 0) };
                blocks.Add($"<block type=\"pattern2_set_curve\" id=\"{id}_scale\"><field name=\"curveOption\">scale</field><field name=\"command\">XXX</field><value name=\"curve\">{Curve("pattern_curve_rhs_value", id + "_hold", Bezier(false, hold))}</value>");
            }
            blocks.Add($"<block type=\"pattern2_extrude_iterate_by\" id=\"{id}_extrude\"><field name=\"command\">:end</field>");
            blocks.AddRange(more);
            return Chain(blocks.ToArray());
        }

        /// <summary>
        /// A physics body on a bone, as a statement of a pattern.
        /// </summary>
        public static string Body(string id, string bone, string collisionType) => $"<block type=\"physics_add_to_bone\" id=\"{id}\"><field name=\"availableBones\">{bone}</field><field name=\"collisiontype\">{collisionType}</field>";

        /// <summary>
        /// A composition of two layers of one pattern, the second moved along the axes by 2 + 3
        /// (and scaled along all three by the factor, if one is given) and joined to the first
        /// with the given boolean operation.
        /// </summary>
        public static string Compose(string name, string id, string pattern, string booleanOp, string axes, int x = 0, int y = 0, string scaleFactor = null)
        {
            string Layer(int i, string op, string target) => $"<block type=\"compose2_layer\" id=\"{id}_l{i}\"><value name=\"layer\"><block type=\"compose2_layer_var\" id=\"{id}_v{i}\"><field name=\"layerName\">{pattern}</field><field name=\"booleanOp\">{op}</field></block></value>{target}";
            string Number(string numberId, float value) => $"<block type=\"math_number\" id=\"{numberId}\"><field name=\"NUM\">{F(value)}</field></block>";
            var sum = $"<block type=\"math_arithmetic\" id=\"{id}_sum\"><field name=\"OP\">ADD</field><value name=\"A\">{Number(id + "_a", 2)}</value><value name=\"B\">{Number(id + "_b", 3)}</value></block>";
            var target = $"<value name=\"target\"><block type=\"transform_offset\" id=\"{id}_t1\"><field name=\"dir\">{axes}</field><value name=\"length\">{sum}</value></block></value>";
            if (scaleFactor != null)
                target += $"<value name=\"scale\"><block type=\"transform_scale\" id=\"{id}_s1\"><field name=\"scaleFactor\">{scaleFactor}</field><field name=\"axis\">xyz</field></block></value>";
            return Chain($"<block type=\"compose_var\" id=\"{id}\" x=\"{x}\" y=\"{y}\"><field name=\"composeName\">{name}</field>", Layer(0, "none", ""), Layer(1, booleanOp, target));
        }

        /// <summary>
        /// A UV layout laying out the whole of one pattern, turned by the given degrees.
        /// </summary>
        public static string Uv(string name, string id, string pattern, float degrees, int x = 0, int y = 0) =>
            Chain($"<block type=\"uv_layout\" id=\"{id}\" x=\"{x}\" y=\"{y}\"><field name=\"varName\">{name}</field>",
                $"<block type=\"uv_material\" id=\"{id}_m\"><value name=\"pattern\"><block type=\"uv_material_pattern\" id=\"{id}_p\"><field name=\"patternName\">{pattern}</field></block></value>",
                $"<block type=\"uv_rotate\" id=\"{id}_r\"><field name=\"rotateDegrees\">{F(degrees)}</field>");

        /// <summary>
        /// A pose of a model turning one bone about X.
        /// </summary>
        public static string Pose(string name, string id, string model, string bone, float degrees, int x = 0, int y = 0) =>
            Chain($"<block type=\"anim_pose\" id=\"{id}\" x=\"{x}\" y=\"{y}\"><field name=\"poseVar\">{name}</field><field name=\"model\">{model}</field>",
                $"<block type=\"pose_rotate_axis\" id=\"{id}_r\"><field name=\"boneVar\">{bone}</field><field name=\"xdegrees\">{F(degrees)}</field><field name=\"ydegrees\">0</field><field name=\"zdegrees\">0</field>");

        /// <summary>
        /// A looping clip holding one pose for the given seconds.
        /// </summary>
        public static string Clip(string name, string id, string pose, float seconds, int x = 0, int y = 0) =>
            Chain($"<block type=\"anim_clip_var\" id=\"{id}\" x=\"{x}\" y=\"{y}\"><field name=\"clipName\">{name}</field><field name=\"loop\">true</field>",
                $"<block type=\"anim_clip_added_pose\" id=\"{id}_p\"><field name=\"poseName\">{pose}</field><field name=\"durationSecs\">{F(seconds)}</field><field name=\"interpolation\">lerp</field>");

        /// <summary>
        /// The marker that stops evaluation of the blocks below it.
        /// </summary>
        public static string Break(string id, int y) => $"<block type=\"break_execution\" id=\"{id}\" x=\"0\" y=\"{y}\"></block>";
    }
}
