/*
 * A MEF export that builds the lobby control: composition imports the host editor, then each
 * Create call returns a new MainPage initialized with it.
 */
namespace Lego.Retail.LobbyPlugin
{
	using Lego.Retail.Lobby;
	using NationalInstruments.X3.PluginInterfaces;
	using System.ComponentModel.Composition;
	using System.Windows.Controls;

	[Export(typeof(ICreateLobby))]
	public class LobbyCreator : ICreateLobby
	{
		private IX3Editor x3Editor;

		[Import]
		public IX3Editor X3Editor
		{
			get => x3Editor;
			set => x3Editor = value;
		}

		public Control Create()
		{
			MainPage mainPage = new MainPage();

			// Create relies on composition having set X3Editor first; otherwise Init receives
			// null.
			mainPage.Init(this.X3Editor);
			return mainPage;
		}
	}
}
