/*
 * Holds a skinned mesh model and moves it between memory, the GPU and files. The model is a flat
 * list of bones, a list of meshes, named animation clips and up to three textures. It loads from
 * deflate-compressed BinaryFormatter data or from XML, and both paths end in OnDeserialization,
 * which rebuilds each bone's flatten index, parent link and the bind pose. LoadContent builds each
 * mesh's vertex and index buffers on the graphics device taken from DI. Draw picks shader variants
 * from which textures are set and whether a pose is given. OBJ text can be written out, or read
 * back into plain vertex and index lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Utils;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using SandboxLib.Foundations;
using SandboxLib.Animation;
using SandboxLib.MathSpace;
using SandboxLib.Physics;
using SandboxLib.Render;
using SandboxLib.Resources;
using System.IO;
using SandboxLib.Cache;
using Ode.Animation;


using System.Xml.Serialization;
using BEPUphysics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using Sandbox.Visualisation;

namespace Ode.Model
{
	[Serializable]
    public class ODEModel : IModelType, IDeserializationCallback, IDisposable
    {
        #region Data
        [NonSerialized]
        string contentPath;
        public string ContentPath { get { return contentPath; } set { contentPath = value; } }

        /// <summary>
        /// Bones in flattened order; a bone's position in this list is its FlattenIndex, and
        /// parents refer to each other by that index.
        /// </summary>
        public List<ODEBone> FlattenedBoneList;
        public List<ODEMesh> Meshes;

        /// <summary>
        /// Not serialized; UpdateBindPose rebuilds it, one entry per bone in FlattenedBoneList
        /// order.
        /// </summary>
        [NonSerialized]
        public List<BoneLocalMatrix> FlattenedBindPose;

        public SerializableDictionary<string, AnimationClip> Animations;

		[NonSerialized]
		[XmlIgnore]
		RagdollType _RagdollType;

        [NonSerialized]
        [XmlIgnore]
        Texture2D texture;

        /// <summary>
        /// Serialized in place of the texture itself; Import uses it to reload the texture through
        /// the ContentManager.
        /// </summary>
        public string TextureName;

        [NonSerialized]
        [XmlIgnore]
        public Texture2D NormalTexture;

        [NonSerialized]
        [XmlIgnore]
        public Texture2D SpecularTexture;

        public BoundingBox AABB { get; set; }

		[XmlIgnore]
		public RagdollType RagdollType
		{
			get { return _RagdollType; }
			set { _RagdollType = value; }
		}

		[XmlIgnore]
		public Texture2D Texture
		{
			get { return texture; }
			// Setting the texture also sets TextureName from its Name, and setting null clears the
			// name, so the two never disagree.
			set
			{
				texture = value; TextureName = value?.Name;
			}
		}
        #endregion

        #region Constructors

        public ODEModel()
        {
            FlattenedBoneList = new List<ODEBone>();
            Meshes = new List<ODEMesh>();

            Animations = new SerializableDictionary<string, AnimationClip>();
        }

        #endregion

        #region methods
        /// <summary>
        /// Merges the boxes of all meshes into AABB. With no meshes AABB is the default box, with
        /// both corners at zero.
        /// </summary>
        public void CalculateBoundingBox()
        {
            if (Meshes.Count == 0)
            {
                AABB = default(BoundingBox);
            }
            else
            {
                // Starting at the extreme float values means the first mesh's box always replaces
                // them; e.g. meshes spanning x 0..2 and x -1..1 give x -1..2.
                Vector3 min = new Vector3(float.MaxValue), max = new Vector3(float.MinValue);

                Vector3 newMin, newMax;

                foreach (ODEMesh mesh in Meshes)
                {
                    BoundingBox meshAABB = mesh.CalculateBoundingBox();
                    newMin = min; newMax = max;

                    Vector3.Min(ref min, ref meshAABB.Min, out newMin);
                    Vector3.Max(ref max, ref meshAABB.Max, out newMax);

                    min = newMin; max = newMax;
                }

                AABB = new BoundingBox(min, max);
            }
        }

        /// <summary>
        /// Writes each bone's list position into its FlattenIndex, so the indices stay right after
        /// bones are added, removed or reordered.
        /// </summary>
        public void UpdateBonesFlattenIndicies()
        {
            for (int i = 0; i < FlattenedBoneList.Count; i++)
            {
                FlattenedBoneList[i].FlattenIndex = i;
            }
        }

        /// <summary>
        /// A negative ParentFlattenIndex marks a root, which gets a null ParentBone; any other
        /// value must be a valid index into FlattenedBoneList.
        /// </summary>
        public void UpdateBonesParentRelationships()
        {
            for (int i = 0; i < FlattenedBoneList.Count; i++)
            {
                FlattenedBoneList[i].ParentBone = (FlattenedBoneList[i].ParentFlattenIndex < 0)
                    ? null : FlattenedBoneList[FlattenedBoneList[i].ParentFlattenIndex];
            }
        }

        /// <summary>
        /// Copies each bone's LocalWorld into a new list, so the bind pose lines up index for index
        /// with FlattenedBoneList.
        /// </summary>
        public void UpdateBindPose()
        {
            FlattenedBindPose = new List<BoneLocalMatrix>(FlattenedBoneList.Count);
            for (int i = 0; i < FlattenedBoneList.Count; i++)
            {
                FlattenedBindPose.Add(FlattenedBoneList[i].LocalWorld);
            }
        }

        /// <summary>
        /// Linear search by exact, case-sensitive name; returns the first match, or -1 when no bone
        /// has that name.
        /// </summary>
        public int GetBoneIndex(string name)
        {
            for (int i = 0; i < FlattenedBoneList.Count; i++)
            {
                if (FlattenedBoneList[i].Name == name) { return i; }
            }

            return -1;
        }

        public ODEBone GetBone(string name)
        {
            for (int i = 0; i < FlattenedBoneList.Count; i++)
            {
                if (FlattenedBoneList[i].Name == name) { return FlattenedBoneList[i]; }
            }

            return null;
        }

        /// <summary>
        /// Returns Vector3.Zero for an unknown name, which looks the same as a bone whose
        /// GlobalHead is at the origin.
        /// </summary>
        public Vector3 GetBonePosition(string name)
        {
            for (int i = 0; i < FlattenedBoneList.Count; i++)
            {
                if (FlattenedBoneList[i].Name == name) { return FlattenedBoneList[i].GlobalHead; }
            }

            return Vector3.Zero;
        }
        #endregion

        #region IModelType Members

        /// <summary>
        /// Reads the GraphicsDevice from DI and builds the GPU vertex and index buffers for every
        /// mesh.
        /// </summary>
        public void LoadContent(Vector3 additionalScale, ContentManager contentManager = null)
        {
            var graphicsDevice = DI.Import<GraphicsDevice>();

            foreach (ODEMesh mesh in Meshes)
            {
                mesh.SetVertexBuffer(graphicsDevice);
                mesh.SetIndexBuffer(graphicsDevice);
            }
        }

        public IModelInstance GetInstance(WorldMatrix world, Space physicsWorld = null)
        {
            // The instance gets this model wrapped with ContentPath, which is still empty if the
            // model came from Import(Stream) alone.
            return new ODEModelInstance(new ModelTypeResource(ContentPath, this), world, physicsWorld);
        }

		public void Draw(WorldMatrix world, Matrix[] pose, IMessageRenderer renderer, ShaderVariants? variantOverride, bool withStates = true)
		{
            // A zero or NaN world matrix would give a degenerate or invalid transform, so the draw
            // is skipped without touching renderer state.
            if (world.value.IsZeroOrNaN())
            {
                return;
            }
			ShaderVariants variants;
			// With no override, the variant is built up from the flags below. The diffuse texture
			// enables texcoords and normals, then a normal map or supplied normals, and a specular
			// map when one is set.
			if (!variantOverride.HasValue)
			{
				variants = ShaderVariants.None;
				if (Texture != null)
				{
					variants |= ShaderVariants.Texcoord|ShaderVariants.Normal;
					renderer.ShaderGlobal_Texture = Texture;
					if (NormalTexture != null)
					{
						variants |= ShaderVariants.NormalMapping;
						renderer.ShaderGlobal_NormalMap = NormalTexture;
					}
					else
					{
						variants |= ShaderVariants.NormalSupplied;
					}

					if (SpecularTexture != null)
					{
						variants |= ShaderVariants.SpecularMapping;
						renderer.ShaderGlobal_SpecularMap = SpecularTexture;
					}
				}
				else
				{
					// Without a diffuse texture the mesh is drawn in a solid colour with supplied
					// normals, and any normal or specular maps are ignored.
					variants |= ShaderVariants.SolidColour | ShaderVariants.NormalSupplied;
				}

				if (pose != null && pose.Length > 0)
				{
					variants |= ShaderVariants.SkinnedAnim;

					// Any zero or NaN bone matrix cancels the whole draw, before the shader
					// variant is set.
					if (!DebugValidatePose(ref pose))
					{
						return;
					}
				}

				renderer.SetShaderVariant(variants);
			}
			else
			{
				// The override is used as given: only the diffuse texture is bound, normal and
				// specular maps are not, and the pose is not checked.
				renderer.SetShaderVariant(variantOverride.Value);
				if (Texture != null)
				{
					renderer.ShaderGlobal_Texture = Texture;
				}
			}

			// The bones array is uploaded only for poses of at most 72 matrices; a longer pose is
			// not sent, though the world matrix still is and the meshes are still drawn.
			if (pose != null && pose.Length <= 72)
			{
				renderer.Set_ShaderGlobal_BonesArray(ref pose);
			}
			renderer.Set_ShaderGlobal_World(ref world.value);

			//draw
			if (withStates)
			{
				renderer.WithStates(BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullCounterClockwise, () =>
				{
					DrawMeshes(renderer);
				});
			}
			else
			{
				DrawMeshes(renderer);
			}
		}

		public void DrawMeshes(IMessageRenderer renderer)
		{

			foreach (ODEMesh mesh in Meshes)
			{
				mesh.Draw(renderer);
			}
		}

        /// <summary>
        /// True only if no matrix in the pose is zero or NaN; stops at the first bad one.
        /// </summary>
        bool DebugValidatePose(ref Matrix[] pose)
        {
            for (int i = 0; i < pose.Length; i++)
            {
                if (pose[i].IsZeroOrNaN())
                {
                    return false;
                }
            }
            return true;
        }

		/// <summary>
		/// Returns each bone's GlobalWorld matrix in flattened order, so index i matches
		/// FlattenedBoneList[i].
		/// </summary>
		public Matrix[] GetAbsoluteBoneTransforms()
		{
			var poses = new Matrix[FlattenedBoneList.Count];

			for (int i = 0; i < FlattenedBoneList.Count; i++)
			{
				poses[i] = FlattenedBoneList[i].GlobalWorld.TransformMat;
			}

			return poses;
		}

        public object GetAnimationsCollection()
        {
            return Animations;
        }

        public static ODEModel ImportXML(string filepath)
        {
            var model = SandboxLib.Utils.XmlFile.Load<ODEModel>(filepath);
            // XmlSerializer does not run OnDeserialization: the bones' links and bind pose are
            // rebuilt here.
            model.OnDeserialization(null);
            return model;   
        }

        public void ExportXML(string filepath)
        {
            SandboxLib.Utils.XmlFile.Save(this, filepath);
        }

        /// <summary>
        /// Writes the meshes as OBJ text, with positions moved by posTransform and normals and
        /// texture coordinates left as stored. When a diffuse texture is given, it also writes that
        /// texture as a PNG and an .mtl file beside the OBJ.
        /// </summary>
        public void ExportObj(string filepath, Matrix? posTransform = null, Texture2D diffuse = null)
        {
            string dirPath = Path.GetDirectoryName(filepath);

            if (!Directory.Exists(dirPath))
            {
                DirectoryExt.Create(dirPath);
            }

            Matrix matTransform = posTransform.HasValue ? posTransform.Value : Matrix.Identity;

            var strBuilder = new System.Text.StringBuilder();
            var strBuilderTexture = new System.Text.StringBuilder();
            var strBuilderNormals = new System.Text.StringBuilder();
            var strBuilderFaces = new System.Text.StringBuilder();

            // A file named "ship.obj" gives material "ship_diffuse", so the extra files are
            // "ship_diffuse.png" and "ship_diffuse.mtl".
            string matname = Path.GetFileNameWithoutExtension(filepath) + "_diffuse";

            if (diffuse != null)
            {
                strBuilder.AppendFormat("mtllib {0}.mtl", matname).AppendLine();
                strBuilderFaces.AppendFormat("usemtl {0}", matname).AppendLine();
            }

            // OBJ indices start at 1 and count across the whole file. After a mesh of 4 vertices,
            // the next mesh's local index 0 is written as 5.
            int index = 1;
            for (int i = 0; i < Meshes.Count; i++)
            {
                ODEMesh mesh = Meshes[i];

                if (mesh != null)
                {
                    // One v, vn and vt line is written per vertex, so a single index addresses
                    // position, texture and normal alike in the faces.
                    for (int j = 0; j < mesh.vertices.FilledLength; j++)
                    {
                        var vertex = mesh.vertices[j];
                        Vector3 transformed = Vector3.Transform(vertex.Position, matTransform);
                        // The invariant culture makes decimals use a dot whatever the machine's
                        // locale, as OBJ readers expect.
                        strBuilder.AppendFormat(CultureInfo.InvariantCulture, "v {0} {1} {2}", transformed.X, transformed.Y, transformed.Z).AppendLine();
                        strBuilderNormals.AppendFormat(CultureInfo.InvariantCulture, "vn {0} {1} {2}", vertex.Normal.X, vertex.Normal.Y, vertex.Normal.Z).AppendLine();
                        strBuilderTexture.AppendFormat(CultureInfo.InvariantCulture, "vt {0} {1}", vertex.TexCoords.X, vertex.TexCoords.Y).AppendLine();
                    }

                    if (mesh.indicies != null)
                    {
                        // Indices are read in groups of three, each group one triangle.
                        for (int j = 0; j < mesh.indicies.FilledLength; j+=3)
                        {
                            strBuilderFaces.AppendFormat("f {0}/{0}/{0} {1}/{1}/{1} {2}/{2}/{2}", 
                                index + mesh.indicies[j], 
                                index + mesh.indicies[j + 1], 
                                index + mesh.indicies[j + 2]).AppendLine();
                        }
                    }
                    else
                    {
                        // Without an index buffer, consecutive vertex triples form the triangles.
                        for (int j = 0; j < mesh.vertices.FilledLength; j += 3)
                        {
                            strBuilderFaces.AppendFormat("f {0}/{0}/{0} {1}/{1}/{1} {2}/{2}/{2}", 
                                index + j, 
                                index + j + 1, 
                                index + j + 2).AppendLine();
                        }
                    }

                    index += mesh.vertices.FilledLength;
                }
            }

            // Sections are written in order: mtllib and positions, then normals, then texture
            // coordinates, then usemtl and faces.
            using (var str = new FileStream(filepath, FileMode.Create))
            using (var strWrite = new StreamWriter(str))
            {
                strWrite.Write(strBuilder.ToString());
                strWrite.Write(strBuilderNormals.ToString());
                strWrite.Write(strBuilderTexture.ToString());

                strWrite.Write(strBuilderFaces.ToString());
            }

            if (diffuse != null)
            {
                using (var str = new FileStream(Path.Combine(dirPath, matname + ".png"), FileMode.Create))
                {
                    diffuse.SaveAsPng(str, diffuse.Width, diffuse.Height);
                }

                using (var str = new FileStream(Path.Combine(dirPath, matname + ".mtl"), FileMode.Create))
                using (var strWrite = new StreamWriter(str))
                {
                    strWrite.WriteLine("newmtl {0}", matname);
                    strWrite.WriteLine("map_Kd {0}", matname + ".png");
                }
            }
        }

        /// <summary>
        /// Builds a single-mesh model on the GPU from positions and indices. Normals and texture
        /// coordinates are zeroed, and every vertex is weighted fully to bone 0.
        /// </summary>
        static ODEModel CreateModelFromBuffers(
            IGCFreeOwner owner, List<VertexPositionNormalTexture> vertices, List<ushort> indicies)
        {
            var odeMesh = new ODEMesh(owner, vertices.Count, indicies.Count);

            for (int i = 0; i < vertices.Count; i++ )
            {
                odeMesh.vertices.Add(
                    VertexPositionNormalTexColourAnim.Create(
                        vertices[i].Position, Vector3.Zero, Vector2.Zero, IntVector4.Zero, new Vector4(1, 0, 0, 0)));
            }

            for (int i = 0; i < indicies.Count; i++ )
            {
                odeMesh.indicies.Add(indicies[i]);
            }

            var graphicsDevice = DI.Import<GraphicsDevice>();

            odeMesh.SetVertexBuffer(graphicsDevice);
            odeMesh.SetIndexBuffer(graphicsDevice);

            var model = new ODEModel(){ Meshes = { odeMesh } };
            model.CalculateBoundingBox();

            return model;
        }

        /// <summary>
        /// Reads an OBJ file into plain vertices and zero-based indices. Every line is lowercased
        /// first, and keywords not listed in the switch are skipped.
        /// </summary>
        [AlgorithmVisualisation]
        public static List<VertexPositionNormalTexture> ImportObj(
            string filepath, out List<ushort> indicies, out List<int> cutHoleFaceIndicies, 
            Matrix? posTransform = null)
        {
			using (var h = Sandbox.Visualisation.Global.H.Info("", Color.Red))
			{
				List<VertexPositionNormalTexture> vertices = new List<VertexPositionNormalTexture>();
                indicies = new List<ushort>();
                cutHoleFaceIndicies = new List<int>();

                Matrix matTransform = posTransform.HasValue ? posTransform.Value : Matrix.Identity;

                using (var str = new FileStream(filepath, FileMode.Open))
                using (var strReader = new StreamReader(str))
                {
                    int normalIndex = 0, textureIndex = 0;

                    while (!strReader.EndOfStream)
                    {
                        string strLine = strReader.ReadLine().ToLower();

                        if (strLine.Length <= 0)
                        {
                            continue;
                        }

                        // Splitting drops empty entries, so repeated spaces between values are
                        // allowed.
                        var linePieces = strLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        var firstPiece = linePieces[0];
                        switch (firstPiece)
                        {
                        case "v":
                            Vector3 position;
                            // Expects at least three numbers after "v"; the position is moved by
                            // posTransform as it is read.
                            if (!ParseObjVector3(linePieces, out position))
                            {
                                throw new InvalidDataException("Invalid OBJ line: " + strLine);
                            }
                            vertices.Add(new VertexPositionNormalTexture()
                            {
                                Position = Vector3.Transform(position, matTransform)
                            });
                            break;

                        case "vn":
                            Vector3 normal;
                            if (!ParseObjVector3(linePieces, out normal))
                            {
                                throw new InvalidDataException("Invalid OBJ line: " + strLine);
                            }
                            // Normals go to vertices in file order, not by face reference: the
                            // n-th "vn" becomes the n-th vertex's normal. Normals with no vertex
                            // yet are dropped.
                            if (normalIndex < vertices.Count)
                            {
                                var v = vertices[normalIndex];
                                v.Normal = normal;
                                vertices[normalIndex] = v;
                                normalIndex++;
                            }
                            break;

                        case "vt":
                            Vector2 texCoord;
                            if (!ParseObjVector2(linePieces, out texCoord))
                            {
                                throw new InvalidDataException("Invalid OBJ line: " + strLine);
                            }
                            // Texture coordinates are assigned the same way, by order of
                            // appearance.
                            if (textureIndex < vertices.Count)
                            {
                                var texVertex = vertices[textureIndex];
                                texVertex.TextureCoordinate = texCoord;
                                vertices[textureIndex] = texVertex;
                                textureIndex++;
                            }
                            break;

                        case "f":
                            // Only the position index of each face entry is kept, and every index
                            // on the line is appended, so a triangle adds three.
                            if (!ParseObjFace(linePieces, ref indicies))
                            {
                                throw new InvalidDataException("Invalid OBJ line: " + strLine);
                            }

                            // After each face the buffers so far are handed to the visualisation,
                            // which does nothing unless it is turned on.
                            VisModelBuffers(vertices, indicies, h);
                            break;

                        case "usemtl":
                            bool isCutHolePiece = (linePieces[1].ToLower() == "cut_hole");

                            break;
                        }
                    }
                }

                return vertices;
			}
        }

		/// <summary>
		/// When visualisation is on, builds a temporary model from the buffers read so far and
		/// instantiates it. It then disposes the instance's model type, and the owner is disposed
		/// when the using block ends.
		/// </summary>
		static void VisModelBuffers(List<VertexPositionNormalTexture> vertices, List<ushort> indicies, Sandbox.Visualisation.MethodVisualisationPoint vis)
		{
			if (VisualisationCore.On)
			{
				using (var owner = new GCFreeOwner())
				{
					(CreateModelFromBuffers(owner, vertices, indicies).GetInstance(WorldMatrix.CreateTranslation(new Vector3(-1000, 0, 0)), null) as ODEModelInstance).OdeType.Dispose ();
				}
			}
		}

        /// <summary>
        /// Reads pieces 1 to 3 with the invariant culture; on any parse failure it resets the
        /// result to zero and returns false.
        /// </summary>
        static bool ParseObjVector3(string[] linePieces, out Vector3 result)
        {
            result = new Vector3();

            if (!float.TryParse(linePieces[1], NumberStyles.Float, CultureInfo.InvariantCulture, out result.X))
            {
                result = Vector3.Zero;
                return false;
            }
            if (!float.TryParse(linePieces[2], NumberStyles.Float, CultureInfo.InvariantCulture, out result.Y))
            {
                result = Vector3.Zero;
                return false;
            }
            if (!float.TryParse(linePieces[3], NumberStyles.Float, CultureInfo.InvariantCulture, out result.Z))
            {
                result = Vector3.Zero;
                return false;
            }

            return true;
        }

        static bool ParseObjVector2(string[] linePieces, out Vector2 result)
        {
            result = new Vector2();

            if (!float.TryParse(linePieces[1], NumberStyles.Float, CultureInfo.InvariantCulture, out result.X))
            {
                result = Vector2.Zero;
                return false;
            }
            if (!float.TryParse(linePieces[2], NumberStyles.Float, CultureInfo.InvariantCulture, out result.Y))
            {
                result = Vector2.Zero;
                return false;
            }

            return true;
        }

        /// <summary>
        /// OBJ indices are 1-based, so one is subtracted from each. A negative OBJ index fails
        /// ushort parsing and rejects the line.
        /// </summary>
        static bool ParseObjFace(string[] linePieces, ref List<ushort> indicies)
        {
            ushort i;
            for (int j = 1; j < linePieces.Length; j++)
            {
                if (!ushort.TryParse(linePieces[j].Split('/')[0], out i))
                {
                    return false;
                }
                i--;
                indicies.Add(i);
            }

            return true;
        }

        /// <summary>
        /// Reads a deflate-compressed binary model, then loads its texture from the directory of
        /// contentPath, or of filepath when contentPath is null. The texture loads only if the
        /// matching .xnb exists under the ContentManager root; otherwise it stays null.
        /// </summary>
        public static ODEModel Import(string filepath, string contentPath = null)
        {
            using (var str = new FileStream(filepath, FileMode.Open))
            using (var deflateStream = new DeflateStream(str, CompressionMode.Decompress))
            {
                ODEModel odeModel = Import(deflateStream);
                if (odeModel.TextureName != null)
                {
                    var contentManager = DI.Import<ContentManager>();
                    var trimmedPath = Path.Combine(Path.GetDirectoryName(contentPath ?? filepath), odeModel.TextureName);
                    if (File.Exists(Path.Combine(contentManager.RootDirectory, trimmedPath + ".xnb")))
                    {
                        odeModel.Texture = contentManager.Load<Texture2D>(trimmedPath);
                    }
                }
                // ContentPath is NonSerialized, so it is set here, after the texture lookup.
                odeModel.ContentPath = contentPath ?? filepath;
                return odeModel;
            }
        }

        public static ODEModel Import(Stream importStream)
        {
            // The surrogate selector serializes MonoGame types that are not marked serializable;
            // Export must use the same selector for files to read back.
            BinaryFormatter binFormatter = new BinaryFormatter { SurrogateSelector = new MonoGameSurrogates() };
            return (ODEModel)binFormatter.Deserialize(importStream);
        }

		/// <summary>
		/// Called after the binary object graph is built, and by ImportXML, to rebuild the bone
		/// links and the bind pose that are not stored.
		/// </summary>
		public void OnDeserialization(object sender)
		{
			UpdateBonesFlattenIndicies();
			UpdateBonesParentRelationships();
            UpdateBindPose();
		}

        /// <summary>
        /// Creates the target directory if needed. The inner using disposes the DeflateStream
        /// before the FileStream, so the compressed data is written out before the file closes.
        /// </summary>
        public void Export(string filepath)
        {
            string dirPath = Path.GetDirectoryName(filepath);

            if (!Directory.Exists(dirPath))
            {
                DirectoryExt.Create(dirPath);
            }
            
            using (var str = new FileStream(filepath, FileMode.Create))
            {
                using (var deflateStream = new DeflateStream(str, CompressionMode.Compress))
                {
                    Export(deflateStream);
                }
            }
        }

        public void Export(Stream exportStream)
        {
            BinaryFormatter binFormatter = new BinaryFormatter { SurrogateSelector = new MonoGameSurrogates() };
            binFormatter.Serialize(exportStream, this);
        }

        /// <summary>
        /// Disposes every mesh and empties the list, so a second call has nothing left to dispose.
        /// </summary>
        public void Dispose()
        {
            foreach (ODEMesh mesh in Meshes)
            {
                mesh.Dispose();
            }

            Meshes.Clear();
        }
        #endregion

    }
}
