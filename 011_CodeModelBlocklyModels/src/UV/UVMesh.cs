/*
 * Pairs a pattern layer with the mesh holding its UV layout, both fixed at construction.
 */
namespace CodeModel.Blockly.Models.UV {
    public class UVMesh
    {

        public readonly Compose.PatternLayer Layer;
        public readonly BMesh Mesh;

        public UVMesh(Compose.PatternLayer patternLayer, BMesh uvMesh)
        {
            this.Layer = patternLayer;
            this.Mesh = uvMesh;
        }

    }

}
