/*
 * Round-trips an AppConfig through ConfigStore in a temp folder that each test instance creates
 * and Dispose deletes. It also checks that a damaged config file is recovered from its .bak copy,
 * and that Import gives null for JSON it did not export.
 */
using TaskNest.Core;

namespace TaskNest.Tests;

public sealed class ConfigStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("tasknest-config").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Sample sets values in the look, auto-hide, profiles and OriginalAutoHide, so a field lost in
    /// saving shows up as a failed assert.
    /// </summary>
    private static AppConfig Sample()
    {
        var config = new AppConfig { OriginalAutoHide = true };
        config.Settings.Look = BarLook.Preset(BarShape.Island);
        config.Settings.AutoHide = AutoHideMode.WhenMaximised;
        config.Settings.Profiles.Add(new Profile { When = ProfileCondition.Presenting, Shape = BarShape.Windows });
        return config;
    }

    [Fact]
    public void SaveThenLoadGivesTheSameConfig()
    {
        ConfigStore.Save(_folder, Sample());
        var loaded = ConfigStore.Load(_folder);
        // A fresh Sample is built for the comparison, so SameAs compares values rather than one
        // instance with itself.
        Assert.True(loaded.Settings.Look.SameAs(Sample().Settings.Look));
        Assert.Equal(AutoHideMode.WhenMaximised, loaded.Settings.AutoHide);
        Assert.Equal(ProfileCondition.Presenting, Assert.Single(loaded.Settings.Profiles).When);
        Assert.True(loaded.OriginalAutoHide);
    }

    [Fact]
    public void ADamagedFileFallsBackToTheBackup()
    {
        // Two saves come before the damage so that a .bak copy exists. With the main file broken,
        // Load reads Island from the backup. Once the backup is deleted, it gives the default
        // Floating shape.
        ConfigStore.Save(_folder, Sample());
        ConfigStore.Save(_folder, Sample());
        File.WriteAllText(ConfigStore.PathIn(_folder), "{ not json");
        Assert.Equal(BarShape.Island, ConfigStore.Load(_folder).Settings.Look.Shape);
        File.Delete(ConfigStore.PathIn(_folder) + ".bak");
        Assert.Equal(BarShape.Floating, ConfigStore.Load(_folder).Settings.Look.Shape);
    }

    [Fact]
    public void ExportThenImportGivesTheSettingsAndOtherJsonGivesNull()
    {
        var imported = ConfigStore.Import(ConfigStore.Export(Sample().Settings));
        Assert.Equal(BarShape.Island, imported?.Look.Shape);
        // Valid JSON of another shape, a JSON array and non-JSON text must each give null instead
        // of throwing.
        Assert.Null(ConfigStore.Import("""{ "name": "package.json" }"""));
        Assert.Null(ConfigStore.Import("[1, 2]"));
        Assert.Null(ConfigStore.Import("not json"));
    }
}
