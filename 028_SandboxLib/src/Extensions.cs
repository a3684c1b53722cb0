using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;

namespace SandboxLib
{
    public static class StringExt
    {
        /// <summary>
        /// Fills named placeholders in order of their first appearance, e.g.
        /// "{a} + {b} = {a}b" with (1, 2) gives "1 + 2 = 1b".
        /// </summary>
        public static string NamedFormat(this string format, params object[] args)
        {
            var names = new List<string>();
            return Regex.Replace(format, @"\{([A-Za-z_]\w*)\}", match =>
            {
                var index = names.IndexOf(match.Groups[1].Value);
                if (index < 0)
                {
                    names.Add(match.Groups[1].Value);
                    index = names.Count - 1;
                }

                return index < args.Length ? Convert.ToString(args[index]) : match.Value;
            });
        }
    }

    public static class BinaryExt
    {
        public static Vector3 ReadVector3(this BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public static Quaternion ReadQuaternion(this BinaryReader reader)
        {
            return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public static void Write(this BinaryWriter writer, Vector3 value)
        {
            writer.Write(value.X);
            writer.Write(value.Y);
            writer.Write(value.Z);
        }

        public static void Write(this BinaryWriter writer, Quaternion value)
        {
            writer.Write(value.X);
            writer.Write(value.Y);
            writer.Write(value.Z);
            writer.Write(value.W);
        }
    }

    public static class VectorMathExt
    {
        /// <summary>
        /// Normalises the vector in place and gives its length before.
        /// </summary>
        public static void Normalize(ref this Vector3 vector, out float length)
        {
            length = vector.Length();
            vector /= length;
        }

        extension(Vector3)
        {
            /// <summary>
            /// The dot product clamped to [-1, 1], safe for Acos.
            /// </summary>
            public static float DotClamp(Vector3 a, Vector3 b)
            {
                return MathHelper.Clamp(Vector3.Dot(a, b), -1f, 1f);
            }
        }
    }

    public static class RandomExt
    {
        /// <summary>
        /// An opaque colour with random channels.
        /// </summary>
        public static Color NextColour(this Random random)
        {
            return new Color(random.Next(256), random.Next(256), random.Next(256));
        }
    }
}
