/*
 * Gives Eto controls a dark look on the WPF platform by registering one default style per control
 * type, coloured from the DarkSkin palette. Apply is the only entry point, and each lambda it
 * registers receives a control of that type. Simple controls get Eto background and text colours
 * at once. Others cast ControlObject to the underlying WPF control and defer their changes to its
 * Loaded event, when its visual parts exist.
 */
using Eto.Forms;
using Eto.Wpf.Forms.Controls;
using Eto.Wpf;
using Eto.Drawing;

namespace Eto.CodeModel.Wpf.Styles
{

    public class DarkSkinHandler : IDarkSkinHandler
    {



        public void Apply()
        {
            // A null style name makes the style apply to every TableLayout, not only to controls
            // given a style name.
            Style.Add<TableLayout>(null, (s) =>
            {
                s.BackgroundColor = DarkSkin.dark1;

            });


            Style.Add<GroupBox>(null, (s) =>
            {
                s.BackgroundColor = DarkSkin.dark1;
                // The header label and border are changed inside Loaded rather than here, so the
                // changes act on the loaded WPF control.
                var groupbox = s.ControlObject as System.Windows.Controls.GroupBox;
                groupbox.Loaded += (sender, e) =>
                {
                    (groupbox.Header as System.Windows.Controls.Label).Foreground = System.Windows.Media.Brushes.LightBlue;
                    groupbox.BorderThickness = new System.Windows.Thickness(0);

                };
            });
            // Splitter, Label, Button and StackLayout share dark1 with layouts, while TabControl,
            // ListBox and grids use the darker-numbered dark2.
            Style.Add<Splitter>(null, (s) =>
            {
                s.BackgroundColor = DarkSkin.dark1;
            });
            Style.Add<TabControl>(null, (s) =>
            {
                s.BackgroundColor = DarkSkin.dark2;
            });
            Style.Add<Label>(null, (s) =>
            {
                s.BackgroundColor = DarkSkin.dark1;
                s.TextColor = Colors.White;
            });
            Style.Add<ListBox>(null, (s) =>
            {
                s.BackgroundColor = DarkSkin.dark2;
                s.TextColor = Colors.White;
            });
            Style.Add<Button>(null, (s) =>
            {
                s.BackgroundColor = DarkSkin.dark1;
                s.TextColor = Colors.White;
            });

            Style.Add<RadioButton>(null, (s) =>
            {
                s.TextColor = Colors.White;
            });

            Style.Add<CheckBox>(null, (s) =>
            {
                s.TextColor = Colors.White;
            });
            Style.Add<DropDown>(null, (s) =>
            {
                var w = s.ControlObject as System.Windows.Controls.ComboBox;
                // Unlike ComboBox below, the DropDown background is only assigned once the WPF
                // ComboBox has loaded.
                w.Loaded += (sender, e) =>
                {
                    s.BackgroundColor = DarkSkin.dark4;
                };

            });
            Style.Add<ComboBox>(null, (s) =>
            {

                s.BackgroundColor = DarkSkin.dark4;

            });
            Style.Add<GridView>(null, (s) =>
            {
                s.BackgroundColor = DarkSkin.dark2;
                var grid = s.ControlObject as EtoDataGrid;

                grid.Loaded += (sender, e) =>
                {
                    grid.FindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));

                    // Basing the new style on the grid's current DataGridColumnHeader style keeps
                    // its other setters, so only background and foreground are overridden.
                    System.Windows.Style sortedColumnHeaderPresenterStyle = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), (System.Windows.Style)grid.FindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)));
                    sortedColumnHeaderPresenterStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, DarkSkin.dark3.ToWpfBrush(new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, 90d))));
                    sortedColumnHeaderPresenterStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, System.Windows.Media.Brushes.White));

                    // Rows use the same dark2 as the control background, and the white foreground
                    // keeps cell text readable on it.
                    grid.RowBackground = DarkSkin.dark2.ToWpfBrush(null);
                    grid.ColumnHeaderStyle = sortedColumnHeaderPresenterStyle;
                    grid.Foreground = System.Windows.Media.Brushes.White;
                };
            });
            Style.Add<TreeGridView>(null, (s) =>
            {
                s.BackgroundColor = DarkSkin.dark2;
                var grid = s.ControlObject as EtoDataGrid;
                // The TreeGridView gets the same row and text colours as GridView but keeps its
                // default column header style.
                grid.Loaded += (sender, e) =>
                {
                    grid.RowBackground = DarkSkin.dark2.ToWpfBrush(null);
                    grid.Foreground = System.Windows.Media.Brushes.White;
                };
            });
            Style.Add<StackLayout>(null, (s) =>
            {
                s.BackgroundColor = DarkSkin.dark1;
            });
        }

    }

}
