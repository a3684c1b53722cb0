/*
 * Keeps a table of loaded sound effects and a table of looping instances that the game restarts by
 * polling. LoadContent must run before Play, PlayLooping or GetLengthOfEffect, because the effects
 * table is only created there. PlayLooping starts one instance per effect type. Update, called
 * each frame, replays any of those instances that has stopped, which keeps them looping.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace SandboxLib.Audio
{
    public static class AudioManager
    {
        static Dictionary<SoundEffectType, SoundEffect> effects;
        static Dictionary<SoundEffectType, SoundEffectInstance> loopingEffects;

        public static void LoadContent(ContentManager content)
        {
            effects = new Dictionary<SoundEffectType, SoundEffect>();
            // Only DigWall is loaded, so any other SoundEffectType throws KeyNotFoundException in
            // the lookups below.
            effects.Add(SoundEffectType.DigWall, content.Load<SoundEffect>(@"Audio\digWall"));
        }

        static AudioManager()
        {
            // Created in the static constructor, so Update and StopAllLoopingSounds work even
            // before LoadContent.
            loopingEffects = new Dictionary<SoundEffectType, SoundEffectInstance>();
        }

        public static void Update()
        {
            //Loop the looping sounds
            foreach (var effect in loopingEffects)
            {
                if (effect.Value.State == SoundState.Stopped)
                {
                    // A stopped looping instance is restarted from its beginning on the next
                    // Update, so the loop gap depends on how often Update runs.
                    effect.Value.Play();
                }
            }
        }

        public static float GetLengthOfEffect(SoundEffectType type)
        {
            // Converts the clip's duration to milliseconds, so a 1.5 second clip returns 1500.
            return (float)effects[type].Duration.TotalMilliseconds;
        }

        public static void Play(SoundEffectType effectType, float volume = 1.0f, float pitch = 0.0f, float pan = 0.0f)
        {
            effects[effectType].Play(volume, pitch, pan);
        }

        public static void PlayLooping(SoundEffectType effectType)
        {
            // A repeated request for a type already looping is ignored, so at most one instance
            // per type is held.
            if (loopingEffects.ContainsKey(effectType)) return;

            var newInstance = effects[effectType].CreateInstance();
            newInstance.Play();
            loopingEffects.Add(effectType, newInstance);
        }

        public static void StopLooping(SoundEffectType effectType)
        {
            if (!loopingEffects.ContainsKey(effectType)) return;
            // Once removed, Update no longer restarts this instance.
            loopingEffects.Remove(effectType);
        }

        public static void StopAllLoopingSounds()
        {
            loopingEffects.Clear();
        }
    }
}
