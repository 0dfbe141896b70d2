using System.Windows.Media;

namespace Launcher;

/// <summary>
/// One language choice in the Language dropdown, with its flag image.
/// </summary>
public sealed record LanguageItem(string Name, ImageSource Flag);
