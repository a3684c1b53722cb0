/*
 * Names one material used by a 3D job with its length in millimetres; ToString formats both for
 * logs.
 */
namespace Contracts
{
    public class Material
    {
        public readonly MaterialType MaterialType;
        public readonly int LengthInMm;

        public Material(MaterialType materialType, int lengthInMm)
        {
            MaterialType = materialType;
            LengthInMm = lengthInMm;
        }

        public override string ToString()
        {
            return string.Format("MaterialType=[{0}], LengthInMm=[{1}]", MaterialType, LengthInMm);
        }
    }
}
