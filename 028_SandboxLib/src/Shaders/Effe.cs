/*
 * Loads an Effect by content path and wraps it with name-based parameter access, technique
 * selection and an apply step. Apply applies only the first pass of the current technique, so
 * effects with more passes need their other passes applied some other way.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using System;

namespace SandboxLib.Shaders
{
    public class Effe
    {
        public readonly Effect Effect;
        public Effe(String path)
        {
            Effect = DI.Import<ContentManager>().Load<Effect>(path);
        }

        public EffectParameter this[string parameterName]
        {
            get
            {
                // Returns the parameter object, so callers set values on it before Apply.
                return Effect.Parameters[parameterName];
            }
        }

        public void SetTechnique(String techniqueName)
        {
            Effect.CurrentTechnique = Effect.Techniques[techniqueName];
        }

        public void Apply()
        {
            Effect.CurrentTechnique.Passes[0].Apply();
        }
    }
}
