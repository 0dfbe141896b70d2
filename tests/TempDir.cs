namespace Launcher.Tests;

/// <summary>A fresh folder under the system temp folder, deleted with everything in it.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("privitra-test-").FullName;

    public string File(string relative, string? text = null)
    {
        var path = System.IO.Path.Combine(Path, relative);
        if (text != null)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path, text);
        }
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); }
        catch (IOException) { }
    }
}
