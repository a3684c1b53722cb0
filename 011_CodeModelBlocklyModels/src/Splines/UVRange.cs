/*
 * Holds a start and end string pair for one UV range; a shared empty array marks UV as enabled
 * with no ranges.
 */
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Utils;

namespace CodeModel.Blockly.Models.Splines {
    public class UVRange {
        public static UVRange[] UVIsEnabledButNoRanges = new UVRange[] {};
        public readonly string start;
        public readonly string end;

        public UVRange(string start, string end) {
            this.start = start;
            this.end = end;
        }
    }
}
