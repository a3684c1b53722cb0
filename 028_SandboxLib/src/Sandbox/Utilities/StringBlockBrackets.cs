/*
 * Kinds of wrapping that can be placed around a block of text.
 */
using Microsoft.Xna.Framework;



using Sandbox.Utilities;

namespace Sandbox.Utilities {
    public enum StringBlockBrackets {
        None,
        Curly,
        CurlyWithSemiColonEnd,
        Commented,
        Region
    }
}
