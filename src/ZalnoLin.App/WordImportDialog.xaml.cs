/*
 * Modal dialog asking how a named Word file should be opened; the caller reads Choice after
 * ShowDialog, and it is null on cancel.
 */
using System.Windows;
using ZalnoLin.Interop;

namespace ZalnoLin.App;

public partial class WordImportDialog : Window
{
    public WordConversionKind? Choice { get; private set; }

    public WordImportDialog(string fileName)
    {
        InitializeComponent();
        HeadingText.Text = $"Open “{fileName}”";
        // Focus waits for Loaded so the HTML button is focused once the window is shown.
        Loaded += (_, _) => HtmlButton.Focus();
    }

    private void Choose(WordConversionKind kind)
    {
        Choice = kind;
        // Setting DialogResult closes a window opened with ShowDialog and makes it return true.
        DialogResult = true;
    }

    private void HtmlButton_Click(object sender, RoutedEventArgs e) => Choose(WordConversionKind.Html);
    private void MarkdownButton_Click(object sender, RoutedEventArgs e) => Choose(WordConversionKind.Markdown);
    private void MetadataButton_Click(object sender, RoutedEventArgs e) => Choose(WordConversionKind.Metadata);
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = null;
        DialogResult = false;
    }
}
