// Stand-in for the lobby host (not in the repo): the contract of a plug-in that makes the lobby's
// view.
using System.Windows.Controls;

namespace Lego.Retail.Lobby
{
    public interface ICreateLobby
    {
        Control Create();
    }
}
