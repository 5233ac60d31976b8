/*
 * A modal dialog that asks what to do with a formatted paste or a dropped image: switch the
 * document to HTML or Markdown, paste plain text (text content only), or abort. The caller reads
 * Choice after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalnoLin.App
{
    internal sealed class RichPasteDialog : Window
    {
        /// <summary>
        /// Abort is the default, so closing the window or pressing Escape without clicking a button
        /// still reports Abort.
        /// </summary>
        internal RichPasteChoice Choice { get; private set; } = RichPasteChoice.Abort;
        internal RichPasteDialog(bool image, string verb = "Paste")
        {
            // Any verb other than "Paste" selects the drop wording, whatever the value of the
            // image flag.
            Title = verb == "Paste" ? (image ? "Paste Image" : "Paste Formatted Text") : "Insert Dropped Image"; SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            var panel = new StackPanel { Margin = new Thickness(20), Width = 370 };
            panel.Children.Add(new TextBlock { Text = $"Choose HTML or Markdown to preserve the {(verb == "Paste" ? "pasted" : "dropped")} content. Your existing text will be kept in the converted document, and the render view will open.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            Add($"Switch to HTML and {verb}", RichPasteChoice.Html, panel); Add($"Switch to Markdown and {verb}", RichPasteChoice.Markdown, panel);
            // Images have no plain-text form, so this option is offered only for text content.
            if (!image) Add("Paste without Formatting", RichPasteChoice.PlainText, panel);
            Add($"Abort {verb}", RichPasteChoice.Abort, panel); Content = panel;
        }
        private void Add(string title, RichPasteChoice choice, StackPanel panel)
        {
            var button = new Button { Content = title, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 4, 0, 0) };
            if (choice == RichPasteChoice.Abort) button.IsCancel = true;
            // Setting DialogResult closes the modal window; it is false only for Abort, so every
            // other choice returns true from ShowDialog.
            button.Click += (_, _) => { Choice = choice; DialogResult = choice != RichPasteChoice.Abort; };
            panel.Children.Add(button);
        }
    }
}
