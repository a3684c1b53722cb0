using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;

namespace SandboxLib
{
    public static class DictionaryExt
    {
        /// <summary>
        /// The value under the key, or the type's default when the key is absent.
        /// </summary>
        public static TValue LookupOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary[key] = value;
        }

        /// <summary>
        /// Makes room for the count of items without growing again.
        /// </summary>
        public static void SetCapacity<T>(this HashSet<T> set, int capacity)
        {
            set.EnsureCapacity(capacity);
        }

        public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items)
        {
            set.UnionWith(items);
        }
    }

    public static class StringExt
    {
        /// <summary>
        /// The name itself when isFree accepts it, else the name with the first number from 1 up
        /// that isFree accepts, e.g. "Bone" → "Bone2" when "Bone" and "Bone1" are taken.
        /// </summary>
        public static string SelfOrFreeName(this string name, Func<string, bool> isFree)
        {
            return name.SelfOrFreeName(isFree, out _);
        }

        /// <summary>
        /// As SelfOrFreeName; number is the number appended (0 for the name itself).
        /// </summary>
        public static string SelfOrFreeName(this string name, Func<string, bool> isFree, out int number)
        {
            number = 0;
            var candidate = name;
            while (!isFree(candidate))
            {
                number++;
                candidate = name + number;
            }

            return candidate;
        }

        public static string ToFormat(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// The name with each character a file name cannot hold replaced by '_'.
        /// </summary>
        public static string ToSafeFileName(this string name)
        {
            return string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Deletes the file at this path.
        /// </summary>
        public static void Delete(this string filepath)
        {
            File.Delete(filepath);
        }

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

    public static class DirectoryExt
    {
        /// <summary>
        /// Creates the folder and its parents when missing; an empty path is the current folder.
        /// </summary>
        public static void Create(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Deletes the folder with everything in it, when it exists.
        /// </summary>
        public static void Delete(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }

    public static class BoundingBoxExt
    {
        /// <summary>
        /// The box around the transformed corners.
        /// </summary>
        public static BoundingBox Transform(this BoundingBox box, Matrix transform)
        {
            var corners = box.GetCorners();
            Vector3.Transform(corners, ref transform, corners);
            return BoundingBox.CreateFromPoints(corners);
        }

        public static Vector3 GetSize(this BoundingBox box)
        {
            return box.Max - box.Min;
        }

        public static Vector3 GetCenter(this BoundingBox box)
        {
            return (box.Min + box.Max) / 2;
        }
    }

    public static class BinaryExt
    {
        public static Vector3 ReadVector3(this BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public static Vector2 ReadVector2(this BinaryReader reader)
        {
            return new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }

        public static Vector4 ReadVector4(this BinaryReader reader)
        {
            return new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public static Utils.IntVector4 ReadIntVector4(this BinaryReader reader)
        {
            return new Utils.IntVector4(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        }

        public static void Write(this BinaryWriter writer, Vector2 value)
        {
            writer.Write(value.X);
            writer.Write(value.Y);
        }

        public static void Write(this BinaryWriter writer, Vector4 value)
        {
            writer.Write(value.X);
            writer.Write(value.Y);
            writer.Write(value.Z);
            writer.Write(value.W);
        }

        public static void Write(this BinaryWriter writer, Utils.IntVector4 value)
        {
            writer.Write(value._1);
            writer.Write(value._2);
            writer.Write(value._3);
            writer.Write(value._4);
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

        /// <summary>
        /// The vector normalised, turned to point the same way as the reference.
        /// </summary>
        public static Vector3 SetNormalisedSignOf(this Vector3 vector, Vector3 reference)
        {
            var normalised = Vector3.Normalize(vector);
            return Vector3.Dot(normalised, reference) < 0 ? -normalised : normalised;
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

    public static class QuaternionExt
    {
        /// <summary>
        /// The shortest rotation that turns the first direction onto the second.
        /// </summary>
        public static Quaternion GetRotationQuat(Vector3 from, Vector3 to)
        {
            return Quaternion.CreateFromRotationMatrix(MatrixExt.GetRotationMatrix(from, to));
        }

        public static bool IsZeroOrNaN(Quaternion rotation)
        {
            return float.IsNaN(rotation.X + rotation.Y + rotation.Z + rotation.W) || rotation.LengthSquared() == 0;
        }

        /// <summary>
        /// The rotation's unit axis and its angle in radians (0 to 2π); any axis for no rotation.
        /// </summary>
        public static Vector3 ToAxisAngle(Quaternion rotation, out float angle)
        {
            rotation.Normalize();
            angle = 2 * (float)Math.Acos(MathHelper.Clamp(rotation.W, -1f, 1f));
            var sine = (float)Math.Sqrt(1 - rotation.W * rotation.W);
            return sine < 1e-6f ? Vector3.UnitX : new Vector3(rotation.X, rotation.Y, rotation.Z) / sine;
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

        public static Color[] NextColours(Random random, int count)
        {
            var colours = new Color[count];
            for (var i = 0; i < count; i++)
            {
                colours[i] = random.NextColour();
            }

            return colours;
        }
    }
}
