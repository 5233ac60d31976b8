/*
 * A modal prompt for an SVG transform string. A combo box of templates fills an editable text box,
 * and after the dialog closes with a true result the caller reads the trimmed text from Transform.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalnoLin.App
{
    internal sealed class SvgTransformDialog : Window
    {
        /// <summary>
        /// The array order must match the combo box indices, because the selection handler reads
        /// Templates by SelectedIndex; Custom clears the box for free entry.
        /// </summary>
        private static readonly (string Label, string Value)[] Templates = { ("Translate", "translate(10 10)"), ("Rotate", "rotate(15 72 72)"), ("Scale", "scale(1.25)"), ("Skew X", "skewX(12)"), ("Skew Y", "skewY(12)"), ("Matrix", "matrix(1 0 0 1 0 0)"), ("Custom", "") };
        private readonly TextBox transformBox;
        internal string Transform => transformBox.Text.Trim();

        internal SvgTransformDialog()
        {
            Title = "Apply SVG Transform"; SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            var root = new StackPanel { Margin = new Thickness(20), Width = 380 };
            root.Children.Add(new TextBlock { Text = "Cursor: updates the nearest transformable element. Selection: wraps complete selected elements in a group.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            var picker = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var (label, _) in Templates) picker.Items.Add(label);
            transformBox = new TextBox { Text = Templates[0].Value, FontFamily = new FontFamily("Consolas"), Padding = new Thickness(4, 2, 4, 2), ToolTip = "translate(10 10), rotate(15 72 72), scale(1.25)" };
            // The initial index is set before the handler is attached, so construction does not
            // fire it; the box already holds the first template.
            picker.SelectedIndex = 0; picker.SelectionChanged += (_, _) => { transformBox.Text = Templates[picker.SelectedIndex].Value; transformBox.Focus(); transformBox.SelectAll(); };
            root.Children.Add(picker); root.Children.Add(transformBox);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            // With empty or whitespace text, DialogResult becomes false, which closes the dialog
            // just as Cancel does.
            var apply = new Button { Content = "Apply", IsDefault = true, MinWidth = 76, Padding = new Thickness(10, 4, 10, 4) }; apply.Click += (_, _) => DialogResult = Transform.Length > 0;
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 76, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
            buttons.Children.Add(apply); buttons.Children.Add(cancel); root.Children.Add(buttons);
            // Focus is set on Loaded because a control cannot take keyboard focus before the
            // window is shown; selecting the text lets typing replace the template.
            Content = root; Loaded += (_, _) => { transformBox.Focus(); transformBox.SelectAll(); };
        }
    }
}
