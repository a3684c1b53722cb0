/*
 * Names the sound effect kinds; DigWall is the only one.
 */
namespace SandboxLib.Audio {
    using Microsoft.Xna.Framework;


    public enum SoundEffectType {
        DigWall
    }
}
