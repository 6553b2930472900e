/*
 * The plug-in's own jobs as the host and a user drive them: start behind the dev-load check, the
 * command and the host's buttons, the config load, repair and debounced save, zone changes, login
 * and logout, and the window states kept across loads.
 */
using Dalamud.Bindings.ImGui;
using IxtaRel;
using StandIn;
using Xunit;

namespace IxtaRel.Tests;

public class PluginTests
{
    [Fact]
    public void DevLoadStaysInert()
    {
        var host = new Host(Path.Combine(Path.GetTempPath(), "ixtarel-tests", Guid.NewGuid().ToString("N")));
        host.Load<IxtaRel>();
        host.Frame();

        Assert.False(host.Type("/tyniaradar"));
        Assert.False(host.Interface.Ui.HasDraw);
        host.Unload();
        Assert.False(File.Exists(host.Interface.ConfigFile));
    }

    [Fact]
    public void CommandAndHostButtonsToggleWindows()
    {
        using var loaded = new Loaded();
        Assert.False(loaded.Plugin.MainWindow.IsOpen);

        Assert.True(loaded.Host.Type("/tyniaradar anything"));
        loaded.Frame();
        Assert.True(loaded.Plugin.MainWindow.IsOpen);
        Assert.Contains("主窗口", ImGui.Frame.Windows);

        loaded.Host.ClickMainButton();
        Assert.False(loaded.Plugin.MainWindow.IsOpen);
        loaded.Host.ClickConfigButton();
        Assert.True(loaded.Plugin.SettingsWindow.IsOpen);
        Assert.True(loaded.Host.Interface.UiBuilder.DisableCutsceneUiHide && loaded.Host.Interface.UiBuilder.DisableAutomaticUiHide);
    }
}
