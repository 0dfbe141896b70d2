using System.Windows;

namespace Launcher;

public partial class Dialog : Window
{
    private Dialog(Window? owner, string heading, string message, string yes, string? no)
    {
        InitializeComponent();
        // The translated heading is the window title; the inner heading shows it in upper case.
        Title = Tr.Get(heading);
        Heading.Text = Tr.Upper(Title);
        // The message is shown as passed, untranslated, unlike the heading and buttons.
        Message.Text = message;
        YesButton.Content = Tr.Get(yes);
        if (no is not null)
            NoButton.Content = Tr.Get(no);
        else
        {
            NoButton.Visibility = Visibility.Collapsed;
            // With no second button, Escape and the close gesture route to the OK button; Inform
            // ignores the result.
            YesButton.IsCancel = true;
        }
        if (owner is not null)
            Owner = owner;
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>
    /// Only Yes returns true. The No button and closing the window leave the result false or null,
    /// which Ask treats as false.
    /// </summary>
    void OnYes(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>True when the player chose the first button.</summary>
    public static bool Ask(Window? owner, string heading, string message, string yes, string no = "CANCEL")
        => new Dialog(owner, heading, message, yes, no).ShowDialog() == true;

    /// <summary>Shows a notice the player must dismiss, like a native MessageBox.</summary>
    public static void Inform(Window? owner, string heading, string message)
        => new Dialog(owner, heading, message, "OK", null).ShowDialog();
}
