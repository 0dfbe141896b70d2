using System.Windows;

namespace Launcher;

/// <summary>
/// "priviTra Rules & Player Guidelines". Accepting closes the dialog with
/// DialogResult = true. The version constant lets a rewritten handbook be shown again.
/// </summary>
public partial class RulesWindow : Window
{
    /// <summary>Rules handbook version. Bump to re-show.</summary>
    public const int Version = 1;

    public RulesWindow()
    {
        InitializeComponent();
        Title = Tr.Get("priviTra Rules & Player Guidelines");
        Heading.Text = Tr.Upper(Title);
    }

    /// <summary>
    /// A stored version at or above Version counts. With Version 1, a stored 0 shows the dialog.
    /// </summary>
    public static bool IsAccepted(int acceptedVersion) => acceptedVersion >= Version;

    /// <summary>
    /// Setting DialogResult closes a modal window.
    /// </summary>
    void OnAccept(object sender, RoutedEventArgs e) => DialogResult = true;
}
