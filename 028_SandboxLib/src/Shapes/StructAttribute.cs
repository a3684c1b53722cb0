/*
 * Empty marker attribute with no data; only its presence can matter.
 */
using SandboxLib.GameMath;
using SandboxLib.Rendering;
using System;

namespace SandboxLib.Shapes
{
    class StructAttribute : Attribute
    {
        public StructAttribute()
        {

        }
    }
}
