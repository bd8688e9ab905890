/*
 * Puts the native libraries that travel inside the one-file exe on disk, so they can be loaded by
 * name. Each lands in folder/stamp/Name; a file already there with the same length and SHA-256 is
 * kept as it is, anything else is written to a temporary name and moved into place.
 */
using System.Security.Cryptography;

namespace TaskNest.Core;

public static class NativeLibraries
{
    /// <summary>One library: its file name, its length, and a way to open its bytes afresh.</summary>
    public sealed record Library(string Name, long Length, Func<Stream?> Open);

    /// <summary>
    /// The full paths of the unpacked libraries, in the order given. IO and access errors reach
    /// the caller.
    /// </summary>
    public static List<string> Unpack(IEnumerable<Library> libraries, string folder, string stamp)
    {
        var target = Path.Combine(folder, stamp);
        Directory.CreateDirectory(target);
        var paths = new List<string>();
        foreach (var library in libraries)
        {
            var path = Path.Combine(target, library.Name);
            paths.Add(path);
            byte[] hash;
            using (var source = Open(library))
            {
                hash = SHA256.HashData(source);
            }
            if (File.Exists(path) && new FileInfo(path).Length == library.Length)
            {
                using var existing = File.OpenRead(path);
                if (SHA256.HashData(existing).AsSpan().SequenceEqual(hash))
                {
                    continue;
                }
            }
            var temp = $"{path}.{Guid.NewGuid():N}.tmp";
            using (var source = Open(library))
            using (var file = File.Create(temp))
            {
                source.CopyTo(file);
            }
            File.Move(temp, path, overwrite: true);
        }
        return paths;
    }

    private static Stream Open(Library library)
        => library.Open() ?? throw new IOException($"The bundled library {library.Name} can't be read.");
}
