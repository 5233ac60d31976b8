/*
 * A modal window stands in for a message box. The constructor shows or hides the Yes/OK, No and
 * Cancel buttons to match the requested button set, picks which button Escape triggers, and
 * focuses the default once the window loads. Each click handler stores a MessageBoxResult in
 * Result and sets DialogResult, which closes the window.
 */
using System.Windows;

namespace ZalnoLin.App;

public partial class ConfirmDialog : Window
{
  /// <summary>
  /// Stays Cancel if the window closes without a button click, for example from the title bar.
  /// </summary>
  public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

  public ConfirmDialog(string text, string caption, MessageBoxButton button,
                       MessageBoxResult defaultResult)
  {
    InitializeComponent();

    Title = caption;
    MessageText.Text = text;

    var hasCancel = button is MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel;
    var isYesNo = button is MessageBoxButton.YesNoCancel or MessageBoxButton.YesNo;

    CancelButton.Visibility = hasCancel ? Visibility.Visible : Visibility.Collapsed;
    NoButton.Visibility = isYesNo ? Visibility.Visible : Visibility.Collapsed;

    // For YesNo caption, "Yes" reads better than "OK".
    YesButton.Content = isYesNo ? "Yes" : "OK";

    // At least one button is always Cancel or the equivalent of it.
    if (hasCancel)
      CancelButton.IsCancel = true;
    else if (isYesNo)
      NoButton.IsCancel = true;  // YesNo: Escape = No (standard MessageBox behaviour)
    else
      YesButton.IsCancel = true; // OK-only: Escape = OK

    Loaded += (_, _) =>
    {
      // With an OK-only set, a requested Cancel default falls back to YesButton, because
      // CancelButton is collapsed.
      var defaultButton = defaultResult switch
      {
        MessageBoxResult.Cancel => hasCancel ? CancelButton : YesButton,
        MessageBoxResult.No => NoButton,
        _ => YesButton
      };
      defaultButton.Focus();
    };
  }

  private void YesButton_Click(object sender, RoutedEventArgs e)
  {
    // OK and Yes are told apart only by the label set in the constructor, so changing that text
    // changes the result.
    Result = YesButton.Content as string == "OK"
      ? MessageBoxResult.OK
      : MessageBoxResult.Yes;
    DialogResult = true;
  }

  private void NoButton_Click(object sender, RoutedEventArgs e)
  {
    Result = MessageBoxResult.No;
    // No also gives true, so callers must read Result rather than ShowDialog's return to tell Yes
    // from No.
    DialogResult = true;
  }

  private void CancelButton_Click(object sender, RoutedEventArgs e)
  {
    Result = MessageBoxResult.Cancel;
    DialogResult = false;
  }
}
