/*
 * Converts ExportModel instances into pointer-based structs in unmanaged memory and hands them to
 * a native FBX export function. Each Native* struct copies one managed value. The ones that hold
 * pointers allocate through Marshal and release in Dispose, and NativeOdeModel.Dispose cascades
 * into the faces, materials, bone names and clips it owns. Vertices are deduplicated while faces
 * are built, so face conversion must finish before the vertex array can be sized. Export converts
 * every model, makes the output folder, calls the native function, then frees the converted data.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CodeModel.Blockly.Models;
using CodeModel._2_0;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.MathSpace;
using SandboxLib.Utils;
using VertexPoint = CodeModel._2_0.VertexPoint;
using Ode.Animation;

namespace Ode.Model.Native
{
    /// <summary>
    /// Copies a vector's components into plain float fields. The field order sets the sequential
    /// layout that Marshal.SizeOf and the native side use.
    /// </summary>
    public struct NativeVector2
    {
        public float X;
        public float Y;

        public NativeVector2(Vector2 vector)
        {
            X = vector.X;
            Y = vector.Y;
        }
    }

    public struct NativeVector3
    {
        public float X;
        public float Y;
        public float Z;

        public NativeVector3(Vector3 vector)
        {
            X = vector.X;
            Y = vector.Y;
            Z = vector.Z;
        }
    }

    public struct NativeVector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public NativeVector4(Vector4 vector)
        {
            X = vector.X;
            Y = vector.Y;
            Z = vector.Z;
            W = vector.W;
        }
    }

    /// <summary>
    /// Copies the four integer components _1 to _4 of an IntVector4 into named fields. Vertices use
    /// it for their four bone indices.
    /// </summary>
    public struct NativeIntVector4
    {
        public int Index1;
        public int Index2;
        public int Index3;
        public int Index4;

        public NativeIntVector4(IntVector4 vector)
        {
            Index1 = vector._1;
            Index2 = vector._2;
            Index3 = vector._3;
            Index4 = vector._4;
        }
    }

    public struct NativeQuaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public NativeQuaternion(Quaternion quat)
        {
            X = quat.X;
            Y = quat.Y;
            Z = quat.Z;
            W = quat.W;
        }
    }

    public struct NativeOdeBone
    {
        public readonly unsafe char* Name;
        public readonly int ParentBoneIndex;
        public readonly NativeVector3 Position;
        public readonly NativeQuaternion Rotation;

        /// <summary>
        /// Stores the bone's global head position and the rotation of its global world transform,
        /// not parent-relative values. ParentBoneIndex is taken from the bone's ParentFlattenIndex.
        /// </summary>
        public unsafe NativeOdeBone(ODEBone bone, bool isRoot)
        {
            // Allocated with StringToHGlobalAnsi and released by NativeOdeModel.Dispose.
            Name = (char*)Marshal.StringToHGlobalAnsi(bone.Name);
            ParentBoneIndex = bone.ParentFlattenIndex;

            Position = new NativeVector3(bone.GlobalHead);
            Rotation = new NativeQuaternion(bone.GlobalWorld.rotation);
        }
    }

    public struct NativeAnimPoseBoneTransform
    {
        public readonly int BoneIndex;
        public readonly NativeVector3 Scale;
        public readonly NativeQuaternion Rotation;
        public readonly NativeVector3 Translation;

        /// <summary>
        /// Splits one bone's SRT matrix into scale, rotation and translation, tagged with the index
        /// of the bone it drives.
        /// </summary>
        public NativeAnimPoseBoneTransform(int boneIndex, SRTMatrix transform)
        {
            BoneIndex = boneIndex;
            Scale = new NativeVector3(transform.scale);
            Rotation = new NativeQuaternion(transform.rotation);
            Translation = new NativeVector3(transform.translation);
        }
    }

    /// <summary>
    /// A pose's duration plus an unmanaged array of per-bone transforms. The array is allocated in
    /// the constructor and freed in Dispose, which NativeAnimationClip.Dispose calls for each pose.
    /// </summary>
    public struct NativeAnimationTimedPose : IDisposable
    {
        public readonly float DurationSecs;

        public readonly int BoneTransformCount;
        public readonly unsafe NativeAnimPoseBoneTransform* BoneTransforms;

        public unsafe NativeAnimationTimedPose(TimedDecomposedPose timedPose)
        {
            DurationSecs = timedPose.DurationSecs;

            BoneTransformCount = timedPose.Pose.BoneTransforms.Count;
            // Allocates one block of BoneTransformCount entries, filled in the collection's
            // enumeration order. BoneIndex, not array position, therefore identifies which bone
            // each entry drives.
            BoneTransforms = (NativeAnimPoseBoneTransform*)Marshal.AllocHGlobal(BoneTransformCount * Marshal.SizeOf(typeof(NativeAnimPoseBoneTransform)));
            int i = 0;
            foreach (var boneTransform in timedPose.Pose.BoneTransforms)
            {
                BoneTransforms[i] = new NativeAnimPoseBoneTransform(boneTransform.Key, boneTransform.Value.Transform);
                i += 1;
            }
        }

        public unsafe void Dispose()
        {
            Marshal.FreeHGlobal((IntPtr)BoneTransforms);
        }
    }

    public struct NativeAnimationClip : IDisposable
    {
        public readonly unsafe char* Name;
        public readonly bool IsLoop;
        public readonly int PoseCount;
        public readonly unsafe NativeAnimationTimedPose* Poses;

        public unsafe NativeAnimationClip(AnimationExportClip clip, int index)
        {
            // A null or empty clip name is replaced by "Clip_" plus the first four characters of a
            // new GUID, so the native side never receives an empty name.
            Name = (char*)Marshal.StringToHGlobalAnsi(String.IsNullOrEmpty(clip.Name) ? "Clip_" + Guid.NewGuid().ToString().Remove(4) : clip.Name);
            IsLoop = clip.Loops;

            PoseCount = clip.Poses.Count;

            // Each converted pose is copied by value into this array. From then on the array entry
            // carries that pose's bone-transform pointer and is what Dispose frees.
            Poses = (NativeAnimationTimedPose*)Marshal.AllocHGlobal(PoseCount * Marshal.SizeOf(typeof(NativeAnimationTimedPose)));
            for (int i = 0; i < PoseCount; i++)
            {
                var pose = clip.Poses[i];
                var nativePose = new NativeAnimationTimedPose(pose);
                Poses[i] = nativePose;
            }
        }

        public unsafe void Dispose()
        {
            // Frees the name, the per-pose bone blocks and the pose array.
            Marshal.FreeHGlobal((IntPtr)Name);
            // The poses live inside the Poses block, so each pose must be disposed before the
            // block itself is freed.
            for (int i = 0; i < PoseCount; i++)
                Poses[i].Dispose();
            Marshal.FreeHGlobal((IntPtr)Poses);
        }
    }

    public struct NativeBMaterial : IDisposable
    {
        public readonly unsafe char* Name;
        public readonly NativeVector4 Diffuse;
        public readonly NativeVector4 Emissive;
        public readonly NativeVector4 Specular;
        public readonly float SpecularIntensity;

        /// <summary>
        /// Copies the diffuse tint, emissive and specular colours as four-component vectors, plus
        /// the specular intensity. Only Name is unmanaged, and Dispose frees it.
        /// </summary>
        public unsafe NativeBMaterial(BMaterial material)
        {
            Name = (char*)Marshal.StringToHGlobalAnsi(material.Name);
            Diffuse = new NativeVector4(material.DiffuseTint.ToVector4());
            Emissive = new NativeVector4(material.Emissive.ToVector4());
            Specular = new NativeVector4(material.Specular.ToVector4());
            SpecularIntensity = material.SpecularIntensity;
        }

        public unsafe void Dispose()
        {
            Marshal.FreeHGlobal((IntPtr)Name);
        }
    }

    public struct NativeOdeVertex
    {
        public readonly NativeVector3 Position;
        public readonly NativeVector3 Normal;
        public readonly NativeVector2 TexCoord;
        public readonly NativeIntVector4 BoneIndicies;
        public readonly NativeVector4 BoneWeights;

        /// <summary>
        /// Missing texture coordinates become (0,0). Position is read through .Value, and the bone
        /// indices and weights are copied as they are.
        /// </summary>
        public NativeOdeVertex(VertexPoint vertex)
        {
            Position = new NativeVector3(vertex.Position.Value);
            Normal = new NativeVector3(vertex.Normal);
            TexCoord = new NativeVector2(vertex.TexCoords ?? new Vector2());
            BoneIndicies = new NativeIntVector4(vertex.BlendIndicies);
            BoneWeights = new NativeVector4(vertex.BlendWeights);
        }
    }

    public struct NativeBFace : IDisposable
    {
        public readonly int IndiciesCount;
        public readonly unsafe int* Indicies;
        public readonly int MaterialIndex;

        /// <summary>
        /// Turns the face's loops into indices in a vertex list that all faces of a model share,
        /// adding a vertex the first time any face refers to it. For example, triangles A,B,C and
        /// C,B,D give indices 0,1,2 and 2,1,3, with four listed vertices. The caller passes the
        /// same dictionary and list for every face.
        /// </summary>
        public unsafe NativeBFace(BFace face, System.Collections.Generic.Dictionary<object, int> indexedMaterials, System.Collections.Generic.Dictionary<VertexPoint, int> mut_indexedVertices, System.Collections.Generic.List<VertexPoint> mut_vertexList)
        {
            IndiciesCount = face.Loops.Count;
            Indicies = (int*)Marshal.AllocHGlobal(IndiciesCount * Marshal.SizeOf(typeof(int)));
            int i = 0;
            foreach (var loop in face.Loops)
            {
                int index;
                if (!mut_indexedVertices.TryGetValue(loop.Vertex, out index))
                {
                    index = mut_vertexList.Count;
                    mut_indexedVertices.Add(loop.Vertex, index);
                    mut_vertexList.Add(loop.Vertex);
                }
                Indicies[i] = index;
                i += 1;
            }
            // A face without a material gets index 0. Otherwise its material Id must be a key in
            // indexedMaterials, or the dictionary lookup throws KeyNotFoundException.
            MaterialIndex = face.Material == null ? 0 : indexedMaterials[face.Material.Id];
        }

        public unsafe void Dispose()
        {
            Marshal.FreeHGlobal((IntPtr)Indicies);
        }
    }

    public struct NativeOdeModel : IDisposable
    {
        public readonly unsafe char* Name;
        public readonly int VertexCount;
        public readonly unsafe NativeOdeVertex* Vertices;
        public readonly int FaceCount;
        public readonly unsafe NativeBFace* Faces;
        public readonly int MaterialCount;
        public readonly unsafe NativeBMaterial* Materials;
        public readonly int BoneCount;
        public readonly unsafe NativeOdeBone* Bones;
        public readonly int AnimationCount;
        public readonly unsafe NativeAnimationClip* Animations;
        public readonly unsafe char* DiffusePath;

        /// <summary>
        /// Faces are converted before vertices because they discover and number the vertices. Only
        /// after every face is done is the vertex count known, so the vertex array is allocated and
        /// filled last. Populate then fills the materials, bones and clips.
        /// </summary>
        public unsafe NativeOdeModel(ExportModel model, string diffusePath)
        {
            Name = (char*)Marshal.StringToHGlobalAnsi(model.Model.Name);
            FaceCount = model.Model.Faces.Count;
            Faces = (NativeBFace*)Marshal.AllocHGlobal(FaceCount * Marshal.SizeOf(typeof(NativeBFace)));

            // A null collection gives a count of 0 and a zero-sized allocation, and Populate then
            // writes nothing into it.
            MaterialCount = model.Materials?.Count ?? 0;
            Materials = (NativeBMaterial*)Marshal.AllocHGlobal(MaterialCount * Marshal.SizeOf(typeof(NativeBMaterial)));

            BoneCount = model.Bones?.Count ?? 0;
            Bones = (NativeOdeBone*)Marshal.AllocHGlobal(BoneCount * Marshal.SizeOf(typeof(NativeOdeBone)));

            AnimationCount = model.Animations?.Count ?? 0;
            Animations = (NativeAnimationClip*)Marshal.AllocHGlobal(AnimationCount * Marshal.SizeOf(typeof(NativeAnimationClip)));

            DiffusePath = (char*)Marshal.StringToHGlobalAnsi(diffusePath);

            var vertList = new System.Collections.Generic.List<VertexPoint>();
            var vertInd = new System.Collections.Generic.Dictionary<VertexPoint, int>();
            for (int i = 0; i < model.Model.Faces.Count; i++)
                Faces[i] = new NativeBFace(model.Model.Faces[i], model.IndexedMaterials, vertInd, vertList);
            VertexCount = vertList.Count;
            Vertices = (NativeOdeVertex*)Marshal.AllocHGlobal(VertexCount * Marshal.SizeOf(typeof(NativeOdeVertex)));
            for (int i = 0; i < VertexCount; i++)
                Vertices[i] = new NativeOdeVertex(vertList[i]);
            Populate(model);
        }

        /// <summary>
        /// Fills the pre-sized material, bone and animation arrays in list order, so item i of each
        /// list lands at index i of its native array.
        /// </summary>
        unsafe void Populate(ExportModel model)
        {
            if (model.Materials != null)
            {
                for (int i = 0; i < model.Materials.Count; i++)
                    Materials[i] = new NativeBMaterial(model.Materials[i]);
            }
            if (model.Bones != null)
            {
                for (int i = 0; i < model.Bones.Count; i++)
                {
                    var bone = model.Bones[i];
                    Bones[i] = new NativeOdeBone(bone, i == 0);
                }
            }
            if (model.Animations != null)
            {
                int i = 0;
                foreach (var exportAnim in model.Animations)
                {
                    var anim = new NativeAnimationClip(exportAnim, i);
                    Animations[i] = anim;
                    i += 1;
                }
            }
        }

        /// <summary>
        /// Frees the top-level blocks along with the names, index arrays and pose data owned by
        /// the nested structs.
        /// </summary>
        public unsafe void Dispose()
        {
            Marshal.FreeHGlobal((IntPtr)Name);
            Marshal.FreeHGlobal((IntPtr)Vertices);
            for (int i = 0; i < FaceCount; i++)
                Faces[i].Dispose();
            Marshal.FreeHGlobal((IntPtr)Faces);
            for (int i = 0; i < MaterialCount; i++)
                Materials[i].Dispose();
            Marshal.FreeHGlobal((IntPtr)Materials);
            // NativeOdeBone has no Dispose, so each bone's name block is released here before the
            // bone array is freed.
            for (int i = 0; i < BoneCount; i++)
                Marshal.FreeHGlobal((IntPtr)Bones[i].Name);
            Marshal.FreeHGlobal((IntPtr)Bones);
            for (int i = 0; i < AnimationCount; i++)
                Animations[i].Dispose();
            Marshal.FreeHGlobal((IntPtr)Animations);
            Marshal.FreeHGlobal((IntPtr)DiffusePath);
        }
    }

    public static class OdeFBXExporter
    {
        /// <summary>
        /// Native entry point that receives the model array and its count, with the path marshalled
        /// as ANSI text. Export treats any nonzero return as failure. The error buffer is marked
        /// [Out] for the native side to write into.
        /// </summary>
        [DllImport("FbxInteropLayer15.dll", EntryPoint = "ExportFBX", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern unsafe int FbxSdkExportFBX(NativeOdeModel* models, int modelCount, string path, bool binary, [Out] StringBuilder error);

        /// <summary>
        /// The caller owns the returned struct and must Dispose it to release its unmanaged memory.
        /// </summary>
        public static NativeOdeModel ToNative(ExportModel model, string diffusePath)
        {
            return new NativeOdeModel(model, diffusePath);
        }

        /// <summary>
        /// Converts every model into one unmanaged array and ensures the output folder exists
        /// before calling the native exporter. On success it disposes each model, frees the array
        /// and returns true. On a nonzero result it returns false.
        /// </summary>
        public static unsafe bool Export(System.Collections.Generic.List<ExportModel> models, string path, string diffusePath, bool binary)
        {
            var nativeModels = (NativeOdeModel*)Marshal.AllocHGlobal(models.Count * Marshal.SizeOf(typeof(NativeOdeModel)));
            for (int i = 0; i < models.Count; i++)
            {
                nativeModels[i] = ToNative(models[i], diffusePath);
            }

            var error = new StringBuilder();
            // Reserves room for 100 characters of native error text.
            error.EnsureCapacity(100);

            // The target file's folder is created first, since the native call writes straight to
            // the path.
            DirectoryExt.Create(System.IO.Path.GetDirectoryName(path));
            if (FbxSdkExportFBX(nativeModels, models.Count, path, binary, error) != 0)
            {
                return false;
            }
            for (int i = 0; i < models.Count; i++)
            {
                nativeModels[i].Dispose();
            }
            Marshal.FreeHGlobal((IntPtr)nativeModels);
            return true;
        }
    }
}
