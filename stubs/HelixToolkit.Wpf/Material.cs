// Stand-in for HelixToolkit.Wpf (a WPF 3D toolkit, not served). ODEMesh keeps a field of this type
// that nothing reads or writes.
namespace HelixToolkit.Wpf
{
    public class Material
    {
    }
}
