/*
 * Empty marker attribute; it holds no data, so only its presence can matter.
 */
using SandboxLib;
using System;
using System.Collections.Concurrent;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SandboxLib.Rendering
{
    class CreatedFromType : Attribute
    {
        public CreatedFromType()
        {
        }
    }
}
