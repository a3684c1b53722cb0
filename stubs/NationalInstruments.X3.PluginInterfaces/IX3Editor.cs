// Stand-in for the X3 editor host's plug-in interfaces (not in the repo, not served): the editor
// a plug-in is given. No member of it is used.
namespace NationalInstruments.X3.PluginInterfaces
{
    public interface IX3Editor
    {
    }
}
