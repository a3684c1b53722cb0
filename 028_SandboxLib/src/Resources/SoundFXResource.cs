/*
 * Empty placeholder class with only a default constructor.
 */
namespace SandboxLib.Resources
{
    public class SoundFXResource
    {
        public SoundFXResource()
        {
        }
    }
}
