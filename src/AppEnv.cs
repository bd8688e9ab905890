/*
 * Where this copy of TaskNest keeps its data and how it was asked to run: the version, the data
 * folder, the test switches read from the environment (TASKNEST_TEST_DATA, TASKNEST_SANDBOX,
 * TASKNEST_OFFSCREEN), and the names that keep one copy per signed-in user.
 */
namespace TaskNest;

internal static class AppEnv
{
    /// <summary>The assembly's version as major.minor.build.</summary>
    public static string Version { get; } = typeof(AppEnv).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>TASKNEST_TEST_DATA: a folder that takes the place of the data and install folders.</summary>
    public static string? TestData => Variable("TASKNEST_TEST_DATA");

    /// <summary>TASKNEST_SANDBOX: a trial run that installs nothing, registers no hotkeys and keeps the licence clock in memory.</summary>
    public static bool Sandbox => Variable("TASKNEST_SANDBOX") is not null;

    /// <summary>TASKNEST_OFFSCREEN: draws no windows of its own on screen (no tour, no backdrops).</summary>
    public static bool OffScreen => Variable("TASKNEST_OFFSCREEN") is not null;

    /// <summary>Settings, licence and log: TestData when set, else TaskNest under local application data.</summary>
    public static string DataFolder => TestData
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskNest");

    /// <summary>Held by the running copy; Local\ keeps it to this sign-in session.</summary>
    public static string MutexName => $@"Local\TaskNest-{Environment.UserName}";

    /// <summary>The pipe a second launch hands its arguments down; pipe names are machine-wide, so it names the user and session.</summary>
    public static string PipeName => $"TaskNest-{Environment.UserName}-{System.Diagnostics.Process.GetCurrentProcess().SessionId}";

    private static string? Variable(string name)
        => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}
