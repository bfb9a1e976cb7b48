/*
 * Checks plugin startup: the load message with no disabled or failed notices, and moving legacy
 * settings into Guest-Role.cfg. HostRun's optional action gets the config folder path and prepares
 * files there before the plugin starts. The migration tests then check the resulting files under
 * run.ConfigFolder.
 */
using Xunit;

namespace GuestMedic.Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsWithEveryRoleAndFeature()
    {
        using var run = new HostRun();
        run.Run("players Alice Bob", "frames 120");
        Assert.Contains("Guest-Role 2.13.410 loaded: ", run.Log);
        // The case-insensitive, whole-word pattern fails the test if any log line says something
        // was disabled, stopped, unavailable or failed.
        Assert.DoesNotMatch(@"(?i)\b(disabled|stopped|unavailable|failed)\b", run.Log);
    }

    [Fact]
    public void LegacySettingsMoveToTheNewFileWithTheirValues()
    {
        // Only the legacy file exists, so it has to be moved: the legacy file is gone afterwards
        // and its value of 80 is in Guest-Role.cfg.
        using var run = new HostRun(config =>
        {
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "local.bei.guesthealthpackgrant.cfg"), "[Revival]\nMedicReviveHealth = 80\n");
        });
        Assert.Contains("Settings moved to Guest-Role.cfg; existing values preserved.", run.Log);
        Assert.False(File.Exists(Path.Combine(run.ConfigFolder, "local.bei.guesthealthpackgrant.cfg")));
        Assert.Contains("MedicReviveHealth = 80", File.ReadAllText(Path.Combine(run.ConfigFolder, "Guest-Role.cfg")));
    }

    [Fact]
    public void AnExistingSettingsFileIsNeverOverwritten()
    {
        // Both files exist here, so no move happens: the legacy file stays and the existing value
        // of 30 wins over the legacy 80.
        using var run = new HostRun(config =>
        {
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "local.bei.guesthealthpackgrant.cfg"), "[Revival]\nMedicReviveHealth = 80\n");
            File.WriteAllText(Path.Combine(config, "Guest-Role.cfg"), "[Revival]\nMedicReviveHealth = 30\n");
        });
        Assert.DoesNotContain("Settings moved", run.Log);
        Assert.True(File.Exists(Path.Combine(run.ConfigFolder, "local.bei.guesthealthpackgrant.cfg")));
        Assert.Contains("MedicReviveHealth = 30", File.ReadAllText(Path.Combine(run.ConfigFolder, "Guest-Role.cfg")));
    }
}
