/*
 * Applies a dark theme by loading a WPF or GTK IDarkSkinHandler by type name through reflection
 * and calling its Apply, and holds shared static colors.
 */
using System;
using Eto.Drawing;

namespace Eto.CodeModel
{
	public interface IDarkSkinHandler
	{
		void Apply();
	}

    public static class DarkSkin
    {
		public static void Apply()
		{
			IDarkSkinHandler handler = null;
			if (Platform.Instance.IsWpf)
			{
				var type = Type.GetType("Eto.CodeModel.Wpf.Styles.DarkSkinHandler, Eto.CodeModel.Wpf");
				if (type != null)
					handler = (IDarkSkinHandler)Activator.CreateInstance(type);
			}
			else if (Platform.Instance.IsGtk)
			{
				var type = Type.GetType("Eto.CodeModel.Gtk.Styles.DarkSkinHandler, Eto.CodeModel.Gtk");
				if (type != null)
					handler = (IDarkSkinHandler)Activator.CreateInstance(type);
			}

			// On other platforms, or when Type.GetType cannot resolve the name and returns null,
			// handler stays null and Apply does nothing.
			if (handler != null)
				handler.Apply();
		}

		#region Colors

		public static Color dark0 = Colors.Black;
		public static Color dark1 = Colors.Gray;
		public static Color dark2 = Colors.DimGray;
		public static Color dark3 = Colors.SlateGray;
		public static Color dark4 = Colors.DarkGray;
		#endregion
	}
}
