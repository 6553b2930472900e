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

/// <summary>
/// Most tests go through Loaded; DevLoadStaysInert builds the host directly to see the plug-in stay
/// inert.
/// </summary>
public class PluginTests
{
    [Fact]
    public void DevLoadStaysInert()
    {
        // Initialize is never called here, so the command is not handled, nothing is drawn, and
        // unload writes no config file.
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
        // A load in town leaves the main window closed. The command opens it even when it carries
        // an argument.
        using var loaded = new Loaded();
        Assert.False(loaded.Plugin.MainWindow.IsOpen);

        Assert.True(loaded.Host.Type("/tyniaradar anything"));
        loaded.Frame();
        Assert.True(loaded.Plugin.MainWindow.IsOpen);
        Assert.Contains("IxtaRel", ImGui.Frame.Windows);

        // The host's main button closes the main window and its config button opens settings. Both
        // UI-hide opt-outs are expected to be set.
        loaded.Host.ClickMainButton();
        Assert.False(loaded.Plugin.MainWindow.IsOpen);
        loaded.Host.ClickConfigButton();
        Assert.True(loaded.Plugin.SettingsWindow.IsOpen);
        Assert.True(loaded.Host.Interface.UiBuilder.DisableCutsceneUiHide && loaded.Host.Interface.UiBuilder.DisableAutomaticUiHide);
    }

    [Fact]
    public void SavedConfigIsRepairedOnLoadAndWrittenBack()
    {
        // Saved values outside their ranges are repaired on load: size 500 becomes 200 and style 7
        // becomes 2. The menu order loses the unknown "Foo" and the second AddWatch, then the
        // missing entries are appended until there are 9. The watch collections end up as a single
        // default list.
        var saved = new PluginConfig
        {
            JobIcon3DSize = 500,
            JobIcon3DStyle = 7,
            ContextMenuItemsOrder = ["AddWatch", "Foo", "Inspect", "AddWatch"],
            Lines = [new 连线数据 { TargetCID = 1 }, new 连线数据 { TargetCID = 2, IsTemporary = true }],
        };
        using var loaded = new Loaded(saved: saved);

        Assert.Equal(200, loaded.Config.JobIcon3DSize);
        Assert.Equal(2, loaded.Config.JobIcon3DStyle);
        Assert.Equal(["AddWatch", "Inspect", "AdventurerPlate"], loaded.Config.ContextMenuItemsOrder.Take(3));
        Assert.Equal(9, loaded.Config.ContextMenuItemsOrder.Count);
        Assert.False(loaded.Config.ShowMarkerIcon);
        Assert.Equal("默认列表", Assert.Single(loaded.Config.WatchCollections).Name);

        // The repaired config is written back without temporary lines, so only the line to content
        // id 1 reaches the file.
        loaded.WaitForSave();
        Assert.Equal(1uL, Assert.Single(loaded.Saved()!.Lines).TargetCID);
    }

    [Fact]
    public void SavesAreDebouncedWithoutTemporaryLinesAndMadeOnUnload()
    {
        using var loaded = new Loaded();
        loaded.Config.Lines.Add(new 连线数据 { TargetCID = 1, TargetName = "甲" });
        loaded.Config.Lines.Add(new 连线数据 { TargetCID = 2, TargetName = "乙", IsTemporary = true });
        // SaveConfig only starts the quiet period, so the frame right after it writes nothing.
        loaded.Plugin.SaveConfig();
        loaded.Frame();
        Assert.Null(loaded.Saved());

        // The temporary line is left out of the file but stays in memory.
        loaded.WaitForSave();
        Assert.Equal("甲", Assert.Single(loaded.Saved()!.Lines).TargetName);
        Assert.Equal(2, loaded.Config.Lines.Count);

        // A zone change and a new line while a background write is held up both stay after it.
        loaded.Plugin.SaveConfig();
        Thread.Sleep(2100);
        // The lock is held across the frame that starts the write. The zone change then drops the
        // temporary 乙, and 丙 is added before the write finishes. The expected 甲, 丙 shows that
        // neither change is lost to the write.
        lock (loaded.Host.Interface)
        {
            loaded.Frame();
            Thread.Sleep(200);
            loaded.Host.ChangeTerritory(Loaded.Town);
            loaded.Config.Lines.Add(new 连线数据 { TargetCID = 3, TargetName = "丙" });
        }
        loaded.WaitForSave();
        Assert.Equal(["甲", "丙"], loaded.Config.Lines.Select(l => l.TargetName));

        loaded.Config.GridColumns = 5;
        loaded.Plugin.SaveConfig();
        // Unload writes at once, without the quiet period: GridColumns 5 and both kept lines reach
        // the file.
        loaded.Unload();
        Assert.Equal(5, loaded.Saved()!.GridColumns);
        Assert.Equal(2, loaded.Saved()!.Lines.Count);
    }

    [Fact]
    public void ZoneChangesDropTemporaryLinesResetPanelAndOpenOrCloseWindows()
    {
        using var loaded = new Loaded();
        var plugin = loaded.Plugin;
        Assert.False(plugin.AllPlayersWindow.IsOpen);
        loaded.Config.Lines.Add(new 连线数据 { TargetCID = 1 });
        loaded.Config.Lines.Add(new 连线数据 { TargetCID = 2, IsTemporary = true });
        // A preset target on row 0 lets the zone change be seen clearing the panel.
        loaded.Config.MarkerConfigs[0].玩家CID = 7;

        // Entering a PvP zone opens the three windows, drops the temporary line and empties the
        // marker rows.
        loaded.Host.ChangeTerritory(Loaded.PvpZone);
        Assert.True(plugin.MainWindow.IsOpen && plugin.AllPlayersWindow.IsOpen && plugin.MarkerPanel.IsOpen);
        Assert.Equal(1uL, Assert.Single(loaded.Config.Lines).TargetCID);
        Assert.Null(loaded.Config.MarkerConfigs[0].玩家CID);

        // A main window the user closed stays closed on a move to another PvP zone.
        plugin.MainWindow.IsOpen = false;
        loaded.Host.ChangeTerritory(Loaded.OtherPvpZone);
        Assert.False(plugin.MainWindow.IsOpen);

        loaded.Host.ChangeTerritory(Loaded.Town);
        Assert.False(plugin.AllPlayersWindow.IsOpen || plugin.MarkerPanel.IsOpen);

        // Login reads the current territory, so the PvP zone is set first. Logout then closes the
        // windows again.
        Game.TerritoryType = Loaded.PvpZone;
        loaded.Host.Login();
        Assert.True(plugin.MainWindow.IsOpen);
        loaded.Host.Logout();
        Assert.False(plugin.MainWindow.IsOpen || plugin.AllPlayersWindow.IsOpen);
    }

    [Fact]
    public void WindowStatesAreKeptWhenSaveWindowStatesIsOn()
    {
        // With SaveWindowStates on, the saved open states win over the defaults at load: the panel
        // opens and the main window stays closed.
        var saved = new PluginConfig { SaveWindowStates = true, MarkerPanelIsOpen = true, MainWindowIsOpen = false };
        using var loaded = new Loaded(saved: saved);
        Assert.True(loaded.Plugin.MarkerPanel.IsOpen);
        Assert.False(loaded.Plugin.MainWindow.IsOpen);

        // Closing the panel from its title bar and the later town change are both expected to
        // reach the saved states.
        ImGui.QueueClose("标记面板");
        loaded.Frame();
        Assert.False(loaded.Plugin.MarkerPanel.IsOpen);
        loaded.Host.ChangeTerritory(Loaded.Town);
        Assert.True(loaded.Plugin.AllPlayersWindow.IsOpen);

        loaded.WaitForSave();
        Assert.False(loaded.Saved()!.MarkerPanelIsOpen);
        Assert.True(loaded.Saved()!.AllPlayersWindowIsOpen);
    }

    [Fact]
    public void ReturnPromptIsAnsweredOnlyInPvp()
    {
        using var loaded = new Loaded();
        // In town the return prompt is left unanswered. After entering PvP, the next frame answers
        // it once, and the answer records the prompt's text.
        Game.YesNoPrompt = "确定要回到出发地点吗？";
        loaded.Frame();
        Assert.Empty(Game.YesNoAnswers);

        loaded.Host.ChangeTerritory(Loaded.PvpZone);
        loaded.Frame();
        Assert.Equal("确定要回到出发地点吗？", Assert.Single(Game.YesNoAnswers));
    }
}
