/*
 * Appends timestamped lines to TaskNest.log in the data folder, from any thread, and never throws.
 * Lines written before Start are dropped. Past about 1 MB the file starts afresh, and the old one
 * is kept once as TaskNest.old.log.
 */
namespace TaskNest;

internal static class Log
{
    private const long MaxBytes = 1024 * 1024;
    private static readonly object Gate = new();
    private static string? _path;

    /// <summary>Opens the log in this folder; until then lines go nowhere.</summary>
    public static void Start(string folder)
    {
        lock (Gate)
        {
            _path = Path.Combine(folder, "TaskNest.log");
        }
    }

    public static void Write(string message)
    {
        lock (Gate)
        {
            if (_path is null)
            {
                return;
            }
            try
            {
                // The full file becomes the one old copy, replacing the copy before it.
                if (File.Exists(_path) && new FileInfo(_path).Length > MaxBytes)
                {
                    File.Move(_path, Path.ChangeExtension(_path, ".old.log"), overwrite: true);
                }
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch (Exception)
            {
                // A log that can't be written must never take the program down with it.
            }
        }
    }

    public static void Write(string context, Exception exception) => Write($"{context}: {exception}");
}
