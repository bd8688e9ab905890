/*
 * Tests NativeLibraries.Unpack, which writes libraries into a stamp-named folder under a base
 * folder and returns their paths in input order. Each Library's opener counts its calls in
 * _opened, so tests can see how often content was read.
 */
using System.Text;
using TaskNest.Core;

namespace TaskNest.Tests;

public sealed class NativeLibrariesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("tasknest-native").FullName;
    private int _opened;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private NativeLibraries.Library Library(string name, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Each call to the factory bumps _opened and returns a fresh stream over the same bytes.
        return new(name, bytes.Length, () => { _opened++; return new MemoryStream(bytes); });
    }

    [Fact]
    public void UnpacksEachLibraryIntoTheStampFolderInOrder()
    {
        var paths = NativeLibraries.Unpack([Library("b.dll", "bee"), Library("a.dll", "ay")], _folder, "stamp1");
        Assert.Equal([Path.Combine(_folder, "stamp1", "b.dll"), Path.Combine(_folder, "stamp1", "a.dll")], paths);
        Assert.Equal("ay", File.ReadAllText(paths[1]));
        // Sorting the folder's files in descending order gives b then a, matching the returned
        // list, so no other files were written.
        Assert.Equal(paths, Directory.GetFiles(Path.Combine(_folder, "stamp1")).OrderDescending());
    }

    [Fact]
    public void KeepsAnIdenticalFileAndReplacesADamagedOne()
    {
        var path = NativeLibraries.Unpack([Library("a.dll", "ay")], _folder, "s")[0];
        var written = File.GetLastWriteTimeUtc(path);
        // The counter is reset after the first unpack. A second unpack of the same content opens
        // the source once and keeps the write time, so the file was compared, not rewritten.
        _opened = 0;
        NativeLibraries.Unpack([Library("a.dll", "ay")], _folder, "s");
        Assert.Equal(1, _opened);
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));

        // Same length but different content must still be replaced with the right bytes.
        File.WriteAllText(path, "az");
        NativeLibraries.Unpack([Library("a.dll", "ay")], _folder, "s");
        Assert.Equal("ay", File.ReadAllText(path));
    }
}
