/*
 * Writes all given models into one Wavefront OBJ file. When any model has materials and a diffuse
 * path is given, it also writes a companion MTL file named after the diffuse texture. Vertices are
 * transformed by posTransform and deduplicated per model, and each vertex's position, normal and
 * UV lines share one index. Output gathers in four builders that are written as positions,
 * normals, UVs, then faces.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using CodeModel._2_0;
using CodeModel.Blockly.Models;
using Microsoft.Xna.Framework;
using SandboxLib;
using VertexPoint = CodeModel._2_0.VertexPoint;

namespace Ode.Model.Native
{
    public static class OdeOBJExporter
    {
        public static bool Export(List<ExportModel> models, Matrix posTransform, string filepath, string diffusePath)
        {
            string dir = Path.GetDirectoryName(filepath);
            if (!Directory.Exists(dir))
                DirectoryExt.Create(dir);
            // Names the MTL file after the diffuse texture: a diffuse path of tex/skin.png gives
            // skin, so the OBJ refers to skin.mtl in its own folder.
            string basename = String.IsNullOrEmpty(diffusePath) ? null : Path.GetFileNameWithoutExtension(diffusePath);
            var sbVerts = new StringBuilder();
            var sbUvs = new StringBuilder();
            var sbNorms = new StringBuilder();
            var sbFaces = new StringBuilder();


            // Reads Materials.Count on every model without a null check, so each model needs a
            // non-null Materials list.
            bool anyMatHasMat = models.Any(m => (m.Materials.Count > 0));
            if (anyMatHasMat)
                sbVerts.AppendFormat("mtllib {0}.mtl", basename).AppendLine();

            int offset = 1; //Obj format is 1-indexed
            var refs = new List<int>(10);
            for (int modelId = 0; modelId < models.Count; modelId++)
            {
                // Faces are grouped by material so each usemtl line comes directly before its
                // faces. A null material writes an empty name. The index dictionary is per model,
                // so a vertex is only shared within one model.
                var materialGroups = models[modelId].Model.Faces.GroupBy(f => f.Material);
                var indicies = new Dictionary<VertexPoint, int>();
                foreach (var group in materialGroups)
                {
                    var material = group.Key;
                    sbFaces.AppendFormat("usemtl {0}", material == null ? "" : material.Name).AppendLine();
                    foreach (var face in group)
                    {
                        foreach (var loop in face.Loops)
                        {
                            int i;
                            if (!indicies.TryGetValue(loop.Vertex, out i))
                            {
                                // A new vertex gets the next local index, and its v, vn and vt
                                // lines are appended together. Line k of each section therefore
                                // describes the same vertex.
                                i = indicies.Count;
                                indicies.Add(loop.Vertex, i);
                                var vert = loop.Vertex;
                                var pos = Vector3.Transform(vert.Position.Value, posTransform);
                                var uv = vert.TexCoords ?? Vector2.Zero;
                                sbVerts.AppendFormat(CultureInfo.InvariantCulture, "v {0} {1} {2}", pos.X, pos.Y, pos.Z).AppendLine();
                                sbNorms.AppendFormat(CultureInfo.InvariantCulture, "vn {0} {1} {2}", vert.Normal.X, vert.Normal.Y, vert.Normal.Z).AppendLine();
                                sbUvs.AppendFormat(CultureInfo.InvariantCulture, "vt {0} {1}", uv.X, uv.Y).AppendLine();
                            }
                            refs.Add(offset + i);
                        }
                        // Each corner uses one index for position, UV and normal, e.g. "f 1/1/1
                        // 2/2/2 3/3/3". refs is then cleared for the next face.
                        sbFaces.AppendLine("f " + String.Join(" ", refs.Select(c => String.Format("{0}/{1}/{2}", c, c, c))));
                        refs.Clear();
                    }
                }
                // Moves the global index base past this model's unique vertices. If model 0 has 8
                // vertices, model 1's first vertex is written as 9.
                offset += indicies.Count;
            }

            // FileMode.Create replaces any existing file at the path.
            using (var objStream = new FileStream(filepath, FileMode.Create))
            {
                using (var sr = new StreamWriter(objStream))
                {
                    sr.Write(sbVerts.ToString());
                    sr.Write(sbNorms.ToString());
                    sr.Write(sbUvs.ToString());
                    sr.Write(sbFaces.ToString());
                }
            }
            // Lists every material of every model in order, so a material shared by two models
            // appears twice.
            if (anyMatHasMat && !String.IsNullOrEmpty(basename))
            {
                using (var objStream = new FileStream(Path.Combine(dir, basename + ".mtl"), FileMode.Create))
                {
                    using (var sw = new StreamWriter(objStream))
                        foreach (var material in models.SelectMany(m => m.Materials))
                        {
                            // Kd takes the diffuse tint's RGB and d takes its alpha, while Ks and
                            // Ke use RGB only.
                            var diffuse = material.DiffuseTint.ToVector4();
                            var specular = material.Specular.ToVector3();
                            var emissive = material.Emissive.ToVector3();
                            sw.WriteLine(String.Format("newmtl {0}", material.Name));
                            sw.WriteLine(String.Format(CultureInfo.InvariantCulture, "Kd {0} {1} {2}", diffuse.X, diffuse.Y, diffuse.Z));
                            sw.WriteLine(String.Format(CultureInfo.InvariantCulture, "Ks {0} {1} {2}", specular.X, specular.Y, specular.Z));
                            sw.WriteLine(String.Format(CultureInfo.InvariantCulture, "Ke {0} {1} {2}", emissive.X, emissive.Y, emissive.Z));
                            sw.WriteLine("illum 0");
                            sw.WriteLine(String.Format(CultureInfo.InvariantCulture, "d {0}", diffuse.W));
                            sw.WriteLine(String.Format(CultureInfo.InvariantCulture, "Ns {0}", material.SpecularIntensity));
                            // Every material points at the same texture: the diffuse file, whose
                            // path is relative to the OBJ.
                            sw.WriteLine(String.Format("map_Kd {0}", diffusePath.Replace('\\', '/')));
                        }
                }
            }
            return true;
        }
    }
}
