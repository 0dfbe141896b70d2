/*
 * Tests the checks that explain why the game fails to start. They read a PE file's imports and
 * chase missing ones through the game and system folders, map a DLL name to the runtime that ships
 * it, compare the game folder with a published manifest, and judge from an exception whether
 * antivirus is likely involved. PE inputs are made by copying a framework assembly of the running
 * runtime and overwriting its one import name in the bytes, so no binary files are checked in.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Launcher.Tests;

public class DiagnosticsTests
{
    /// <summary>An IL-only framework assembly: a 32-bit PE file whose one import is mscoree.dll.</summary>
    static readonly string IlOnly = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "mscorlib.dll");

    /// <summary>A copy of <see cref="IlOnly"/> whose import is renamed, to build an import chain.</summary>
    static void CopyImporting(string target, string dll)
    {
        var bytes = File.ReadAllBytes(IlOnly);
        var name = Encoding.ASCII.GetBytes("mscoree.dll");
        // Finds the first occurrence of the ASCII import name; the new name is written over it in
        // place.
        var at = bytes.AsSpan().IndexOf(name);
        // The new name must be exactly as long as the old one, because it overwrites the bytes
        // without shifting anything else in the file.
        Assert.Equal(name.Length, dll.Length);
        Encoding.ASCII.GetBytes(dll).CopyTo(bytes, at);
        File.WriteAllBytes(target, bytes);
    }

    [Fact]
    public void Imports_are_read_off_the_PE_header()
    {
        // The framework assembly reports mscoree.dll as its only import and has a 32-bit header.
        Assert.Equal(["mscoree.dll"], Diagnostics.ImportsOf(IlOnly, out var is64));
        Assert.False(is64);
    }

    [Theory]
    [InlineData("engine1.dll", false, "mscoree.dll")]
    [InlineData("engine1.dll", true, "")]
    [InlineData("api-ms-.dll", false, "")]
    public void Missing_imports_follow_the_game_DLLs_to_the_system_folder(string import, bool inSystem, string expected)
    {
        using var dir = new TempDir();
        var game = Directory.CreateDirectory(dir.File("game")).FullName;
        var system = Directory.CreateDirectory(dir.File("system")).FullName;
        var exe = Path.Combine(game, "TClient.exe");
        // All three import names are eleven characters long, as CopyImporting requires.
        // engine1.dll exists in the game folder and itself imports mscoree.dll, so that name is
        // reported missing unless a file of that name is in the system folder. An api-ms- name is
        // not reported even though no such file exists anywhere.
        CopyImporting(exe, import);
        File.Copy(IlOnly, Path.Combine(game, "engine1.dll"));
        // An empty file is enough for the import to count as found.
        if (inSystem) dir.File("system/mscoree.dll", "");

        // expected holds comma-separated names, and an empty string splits to no names.
        Assert.Equal(expected.Split(',', StringSplitOptions.RemoveEmptyEntries), Diagnostics.MissingImports(exe, game, system));
    }

    /// <summary>
    /// Names match regardless of case, as MSVCP120 and msvcp140 show. d3dcompiler_43 maps to
    /// DirectX but d3dcompiler_47 does not, and system DLLs map to None.
    /// </summary>
    [Theory]
    [InlineData("MSVCP120.dll", "VisualCpp2013")]
    [InlineData("msvcp140.dll", "VisualCpp")]
    [InlineData("VCRUNTIME140_1.dll", "VisualCpp")]
    [InlineData("d3dx9_43.dll", "DirectX")]
    [InlineData("d3dcompiler_43.dll", "DirectX")]
    [InlineData("d3dcompiler_47.dll", "None")]
    [InlineData("kernel32.dll", "None")]
    public void Runtime_names_the_redistributable_behind_a_DLL(string dll, string expected) =>
        Assert.Equal(expected, Diagnostics.RuntimeOf(dll).ToString());

    [Fact]
    public async Task Unknown_DLLs_and_changed_game_files_are_judged_against_the_manifest()
    {
        using var game = new TempDir();
        using var publish = new TempDir();
        game.File("TClient.exe", "client");
        game.File("core.dll", "core");
        game.File("fmod.dll", "fmod");
        game.File("Data/plugin.dll", "plugin");
        game.File("readme.txt", "read me");
        // The manifest is built from the folder as first written; every write after it is the
        // drift being checked.
        var manifest = await ManifestBuilder.BuildAsync(game.Path, publish.Path, "1.0", null, [], default);
        game.File("Inject.dll", "unknown");
        game.File("Data/other.dll", "not top level");
        game.File("core.dll", "CORE");
        game.File("Data/plugin.dll", "changed");
        game.File("readme.txt", "changed");
        File.Delete(game.File("TClient.exe"));

        // Only Inject.dll is reported: a top-level DLL the manifest does not list. Data/other.dll
        // sits in a subfolder, and fmod.dll and core.dll are listed even though core.dll changed.
        Assert.Equal(["Inject.dll"], Diagnostics.UnknownDlls(game.Path, manifest));
        // Here the result is core.dll, whose content changed, and TClient.exe, which was deleted,
        // in that order. Data/plugin.dll and readme.txt also changed but are not in the result.
        Assert.Equal(["core.dll", "TClient.exe"], Diagnostics.ChangedFiles(game.Path, manifest, default).Select(f => f.Path));
    }

    /// <summary>
    /// Win32 errors are given by bare code and I/O errors by full HResult. The 0x20 case shares its
    /// low bits with the sharing case but lacks the 0x8007 Win32 prefix, and it is not counted.
    /// Access-denied and file-not-found exceptions count; an unrelated InvalidOperationException
    /// does not.
    /// </summary>
    public static TheoryData<Exception, bool> Failures => new()
    {
        { new Win32Exception(5), true },
        { new Win32Exception(225), true },
        { new Win32Exception(87), false },
        { new UnauthorizedAccessException(), true },
        { new FileNotFoundException(), true },
        { new IOException("sharing", unchecked((int)0x80070020)), true },
        { new IOException("virus", unchecked((int)0x800700E2)), true },
        { new IOException("disk full", unchecked((int)0x80070070)), false },
        { new IOException("no Win32 code", 0x20), false },
        { new InvalidOperationException(), false },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void Antivirus_is_suspected_from_access_and_virus_errors(Exception failure, bool expected) =>
        Assert.Equal(expected, Diagnostics.LooksLikeAntivirus(failure));
}
