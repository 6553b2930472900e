/*
 * The main window's buttons and title-bar buttons, and the settings window: a change reaching the
 * saved config, the ranges, the skill/marker icon rule and the player menu's order.
 */
using Dalamud.Bindings.ImGui;
using Xunit;

namespace IxtaRel.Tests;

/// <summary>
/// Each test builds its own Loaded, which gets a new temporary config directory and is removed
/// again by the using declaration.
/// </summary>
public class MainAndSettingsWindowTests
{
    /// <summary>
    /// Typing the command only opens the main window; it draws on the next frame, so Frame runs
    /// here to make its buttons exist for Click and Frame.Item.
    /// </summary>
    private static Loaded WithMainOpen()
    {
        var loaded = new Loaded();
        loaded.Host.Type("/tyniaradar");
        loaded.Frame();
        return loaded;
    }

    [Fact]
    public void MainWindowButtonsToggleTheirWindows()
    {
        using var loaded = WithMainOpen();
        var plugin = loaded.Plugin;
        // Click runs the frame that takes the click, so the window's IsOpen has already changed
        // when it is checked. The label is also passed as the assertion message, so a failure
        // names the button.
        foreach (var (label, window) in new (string, Dalamud.Interface.Windowing.Window)[]
                 { ("IxtaRel/所有玩家", plugin.AllPlayersWindow), ("IxtaRel/标记面板", plugin.MarkerPanel), ("IxtaRel/连线列表", plugin.LineListWindow), ("IxtaRel/关注列表", plugin.WatchListWindow) })
        {
            loaded.Click(label);
            Assert.True(window.IsOpen, label);
        }

        // The button's height comes from the last frame's item rectangle, Max.Y minus Min.Y, and
        // is expected to be 30.
        Assert.Equal(30f, ImGui.Frame.Item("IxtaRel/所有玩家")!.Max.Y - ImGui.Frame.Item("IxtaRel/所有玩家")!.Min.Y);
        // With these two options off, one more frame must drop the two buttons from the frame
        // entirely, so Frame.Item returns null for them.
        loaded.Config.ShowLineListInMain = false;
        loaded.Config.ShowWatchListInMain = false;
        loaded.Frame();
        Assert.Null(ImGui.Frame.Item("IxtaRel/连线列表"));
        Assert.Null(ImGui.Frame.Item("IxtaRel/关注列表"));
    }

    [Fact]
    public void TitleBarButtonsOpenSettingsAndLockTheWindow()
    {
        using var loaded = WithMainOpen();
        loaded.Click("IxtaRel/Cog##titlebar");
        Assert.True(loaded.Plugin.SettingsWindow.IsOpen);

        // The open-lock button clears AllowMainWindowMoveAndResize at once. The window flags
        // follow only on the next frame, and then the title bar shows the closed-lock button in
        // its place.
        loaded.Click("IxtaRel/LockOpen##titlebar");
        Assert.False(loaded.Config.AllowMainWindowMoveAndResize);
        loaded.Frame();
        Assert.Equal(ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoResize, loaded.Plugin.MainWindow.Flags);
        Assert.NotNull(ImGui.Frame.Item("IxtaRel/Lock##titlebar"));

        // The flag reaches the file only after the two-second quiet period, and WaitForSave sleeps
        // past it.
        loaded.WaitForSave();
        Assert.False(loaded.Saved()!.AllowMainWindowMoveAndResize);

        loaded.Config.ShowSettingsButtonInMainWindowTitleBar = false;
        loaded.Frame();
        Assert.Null(ImGui.Frame.Item("IxtaRel/Cog##titlebar"));
    }

    [Fact]
    public void SettingsChangesAreSavedWithinTheirRanges()
    {
        using var loaded = new Loaded();
        // The settings window opened by the host button draws on the next frame, so Frame runs
        // before its first checkbox can be clicked.
        loaded.Host.ClickConfigButton();
        loaded.Frame();
        loaded.Click("PVP中自动确认返回");
        Assert.False(loaded.Config.AutoConfirmYesNo);

        loaded.Click("绘制");
        // Both inputs are queued outside the allowed ranges. A size of 500 is expected to come out
        // as 200, and style 0 as 1.
        ImGui.QueueInput("3D职业图标大小", 500f);
        ImGui.QueueInput("3D职业图标样式", 0);
        loaded.Frame();
        // The job entries are toggles: after both clicks only 24 is left enabled.
        loaded.Click("白魔法师##job_24");
        loaded.Click("舞者##job_38");
        Assert.Equal((200f, 1), (loaded.Config.JobIcon3DSize, loaded.Config.JobIcon3DStyle));
        Assert.Equal([24u], loaded.Config.Enabled3DJobIds);

        loaded.WaitForSave();
        var saved = loaded.Saved()!;
        Assert.False(saved.AutoConfirmYesNo);
        Assert.Equal(200f, saved.JobIcon3DSize);
        Assert.Equal([24u], saved.Enabled3DJobIds);
    }

    [Fact]
    public void SkillAndMarkerIconsExcludeEachOtherUnlessAutoPriority()
    {
        using var loaded = new Loaded();
        var c = loaded.Config;
        loaded.Host.ClickConfigButton();
        loaded.Click("玩家列表");
        // The skill icon starts on and the marker icon off. Turning the marker icon on then turns
        // the skill icon off.
        Assert.True(c.ShowSkillIcon && !c.ShowMarkerIcon);

        loaded.Click("显示标记图标");
        Assert.True(c.ShowMarkerIcon && !c.ShowSkillIcon);

        // Auto priority turns both icons on and records the pair it replaced (skill off, marker
        // on). Turning it off again brings back exactly that pair.
        loaded.Click("咏唱时技能图标优先");
        Assert.True(c.ShowSkillIcon && c.ShowMarkerIcon);
        Assert.Equal((false, true), (c.SavedSkillIconBeforeAuto, c.SavedMarkerIconBeforeAuto));

        loaded.Click("咏唱时技能图标优先");
        Assert.Equal((false, true), (c.ShowSkillIcon, c.ShowMarkerIcon));
    }

    [Fact]
    public void MenuEntriesMoveAndHide()
    {
        using var loaded = new Loaded();
        loaded.Host.ClickConfigButton();
        loaded.Click("右键菜单");
        // One move-up puts AdventurerPlate ahead of Inspect. A second move-up while it is already
        // first changes nothing, and one move-down is enough to leave AddWatch last.
        loaded.Click("AdventurerPlate/上移");
        Assert.Equal(["AdventurerPlate", "Inspect"], loaded.Config.ContextMenuItemsOrder.Take(2));
        loaded.Click("AdventurerPlate/上移");
        loaded.Click("AddWatch/下移");
        Assert.Equal(["AdventurerPlate", "Inspect"], loaded.Config.ContextMenuItemsOrder.Take(2));
        Assert.Equal("AddWatch", loaded.Config.ContextMenuItemsOrder[^1]);

        loaded.Click("QuickMark/快捷标记");
        Assert.False(loaded.Config.ShowQuickMarkMenuItem);

        // There is no WaitForSave here: Unload itself writes the config, so the new order is
        // already in the file.
        loaded.Unload();
        Assert.Equal("AdventurerPlate", loaded.Saved()!.ContextMenuItemsOrder[0]);
    }
}
