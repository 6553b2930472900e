/*
 * The all-players window and its player menu as a user drives them: right click, menu items,
 * frames, and the stand-in game's state read back.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using OmenTools.Interop.Game.ExecuteCommand.Implementations;
using StandIn;
using Xunit;

namespace IxtaRel.Tests;

public class AllPlayersWindowTests
{
    /// <summary>Right-clicks the player's cell, then clicks the given menu path in the next frame.</summary>
    private static void Menu(Loaded loaded, params string[] clicks)
    {
        // The cell id uses 3, the content id the InPvp foe gets, as the line test reads TargetCID
        // 3 back. Clicks are queued so that they land in the next frame, where the popup opened by
        // the right click is drawn, which lets a submenu and its item both be clicked in that one
        // frame.
        loaded.Click("所有玩家/3/##cell", ImGuiMouseButton.Right);
        foreach (var click in clicks) ImGui.QueueClick(click);
        loaded.Frame();
    }

    /// <summary>
    /// Colours are compared as packed ImGui values, so callers also pass expected colours through
    /// ImGui.GetColorU32.
    /// </summary>
    private static bool CellHas(string kind, uint colour) =>
        ImGui.Frame.Draws.Any(d => d.List == "所有玩家" && d.Kind == kind && d.Color == colour);

    [Fact]
    public void QuickAndPersistentMarksFromTheMenu()
    {
        var (loaded, foe) = Loaded.InPvp();
        using var _ = loaded;
        Menu(loaded, "player_menu/快捷标记", "快捷标记/攻击1");
        // 攻击1 is expected in marker slot 0, and 方块 further down in slot 10.
        Assert.Equal(foe.GameObjectId, Game.MarkerHolder(0));

        Menu(loaded, "player_menu/快捷标记", "快捷标记/持续标记");
        // Persistent marking is kept per content id, 3 here.
        Assert.True(loaded.Plugin.QuickMarker.IsPersistentOn(3));
        Menu(loaded, "player_menu/快捷标记", "快捷标记/方块");
        // The square mark is checked only after one more frame, so it may be placed by per-frame
        // work rather than by the click.
        loaded.Frame();
        Assert.Equal(foe.GameObjectId, Game.MarkerHolder(10));

        // Reopening the menu without clicking anything lets the checked state of both items be
        // read from the drawn frame.
        Menu(loaded, "player_menu/快捷标记");
        Assert.True(ImGui.Frame.Item("快捷标记/方块")!.Checked);
        Assert.True(ImGui.Frame.Item("快捷标记/持续标记")!.Checked);
    }

    [Fact]
    public void WaymarksFollowAndStopFromTheMenu()
    {
        var (loaded, foe) = Loaded.InPvp();
        using var _ = loaded;
        Menu(loaded, "player_menu/场景标记跟随", "场景标记跟随/场景标记A");
        // Waymark A is active at the foe's position as soon as the item is clicked.
        Assert.Equal((true, foe.Position), (Game.Waymark(FieldMarkerPoint.A).Active, Game.Waymark(FieldMarkerPoint.A).Position));
        loaded.Frame();
        // While a player is tracked, the cell gets a filled rectangle in the config's overlay
        // colour.
        Assert.True(CellHas("RectFilled", ImGui.GetColorU32(loaded.Config.WaymarkTrackOverlayColor)));

        Menu(loaded, "player_menu/场景标记跟随", "场景标记跟随/停止跟随");
        Assert.False(Game.Waymark(FieldMarkerPoint.A).Active);
        Assert.False(loaded.Plugin.WaymarkTracking.IsTracked(3));
    }

    [Fact]
    public void LinesAreAddedAndTakenAwayFromTheMenu()
    {
        var (loaded, _) = Loaded.InPvp();
        using var __ = loaded;
        var c = loaded.Config;
        Menu(loaded, "player_menu/添加连线");
        var line = Assert.Single(c.Lines);
        Assert.Equal((3uL, "敌人", "拉诺西亚", false), (line.TargetCID, line.TargetName, line.ServerName, line.IsTemporary));
        loaded.Frame();
        Assert.True(loaded.Drew("◆敌人"));
        // The background hint keeps the enemy line colour but takes its alpha from
        // LineBgHintAlpha.
        Assert.True(CellHas("RectFilled", ImGui.GetColorU32(c.EnemyLineColor with { W = c.LineBgHintAlpha })));

        Menu(loaded, "player_menu/添加临时连线");
        // A temporary line for the same player replaces the permanent one instead of being added
        // beside it, and choosing the item again removes it.
        Assert.True(Assert.Single(c.Lines).IsTemporary);
        Menu(loaded, "player_menu/添加临时连线");
        Assert.Empty(c.Lines);
    }

    [Fact]
    public void PlayersJoinAndLeaveWatchListsFromTheMenu()
    {
        var (loaded, _) = Loaded.InPvp();
        using var __ = loaded;
        var list = loaded.Config.WatchCollections[0];
        // The item label carries the list id after ##, so the click path must include it.
        Menu(loaded, "player_menu/添加到关注列表", $"默认列表##{list.Id}");
        var member = Assert.Single(list.Members);
        Assert.Equal((3uL, "敌人", "拉诺西亚"), (member.CID, member.Name, member.ServerName));
        loaded.Frame();
        // A watched player's cell gets an opaque yellow outline.
        Assert.True(CellHas("Rect", ImGui.GetColorU32(new Vector4(1, 1, 0, 1))));

        Menu(loaded, "player_menu/添加到关注列表", $"默认列表##{list.Id}");
        // Choosing the same list again takes the player off it.
        Assert.Empty(list.Members);
    }

    [Fact]
    public void MenuCopiesTheNameAndAsksTheGame()
    {
        var (loaded, foe) = Loaded.InPvp();
        using var _ = loaded;
        Menu(loaded, "复制名字");
        // With CopyServerName on, the copied text is name@world; with it off, only the name is
        // copied.
        Assert.Equal("敌人@拉诺西亚", ImGui.Clipboard);
        loaded.Config.CopyServerName = false;
        Menu(loaded, "复制名字");
        Assert.Equal("敌人", ImGui.Clipboard);

        Menu(loaded, "查看装备");
        Menu(loaded, "冒险者铭牌");
        // Both requests carry the game object id cast to uint, in the order the items were chosen.
        Assert.Equal([$"Inspect {(uint)foe.GameObjectId}", $"AdventurerPlate {(uint)foe.GameObjectId}"], Game.Requests);

        loaded.Config.ShowInspectMenuItem = false;
        Menu(loaded);
        // With ShowInspectMenuItem off, the inspect item is not drawn at all, so the lookup gives
        // null.
        Assert.Null(ImGui.Frame.Item("player_menu/查看装备"));
    }

    [Fact]
    public void NameHistoryComesFromTheUsedNamePlugin()
    {
        var (loaded, _) = Loaded.InPvp();
        using var __ = loaded;
        Menu(loaded, "player_menu/曾用名");
        // Until UsedName's IPC functions are in the host, the menu shows a notice instead of a
        // history.
        Assert.True(loaded.Drew("未加载 UsedName 插件"));

        // Creating the plug-in registers its IPC functions on the host, and the record is keyed by
        // content id 3, the foe's.
        new UsedNamePlugin(loaded.Host).AddRecord(3, ["旧名字"], ["萌芽池"]);
        Menu(loaded, "player_menu/曾用名");
        Assert.True(loaded.Drew("旧名字"));
        Menu(loaded, "player_menu/转服记录");
        Assert.True(loaded.Drew("萌芽池"));
    }

    [Fact]
    public void LeftClickTargetsWhenEnabled()
    {
        var (loaded, foe) = Loaded.InPvp();
        using var _ = loaded;
        loaded.Config.EnableLeftClickSelect = false;
        loaded.Click("所有玩家/3/##cell");
        // With left-click selection off, the click leaves the game target empty.
        Assert.Null(Game.Target);

        loaded.Config.EnableLeftClickSelect = true;
        loaded.Click("所有玩家/3/##cell");
        Assert.Same(foe, Game.Target);
    }

    [Fact]
    public void TitleBarRefreshesFlips3DIconsAndPreviews()
    {
        var (loaded, _) = Loaded.InPvp();
        using var __ = loaded;
        var players = loaded.Plugin.PlayerManager;
        var version = players.PlayerListVersion;
        loaded.Click("所有玩家/Sync##titlebar");
        // Sync empties the player list and changes PlayerListVersion at once. The next frame fills
        // the list again from the game, here with the single foe.
        Assert.Empty(players.AllPlayers);
        Assert.NotEqual(version, players.PlayerListVersion);
        loaded.Frame();
        Assert.Single(players.AllPlayers);

        loaded.Click("所有玩家/Cube##titlebar");
        Assert.False(loaded.Config.Show3DJobIcons);

        loaded.Click("所有玩家/Eye##titlebar");
        loaded.Frame();
        // The preview draws sample players such as 示例玩家16 without adding them to AllPlayers.
        Assert.True(loaded.Drew("示例玩家16"));
        Assert.Single(players.AllPlayers);
    }

    [Fact]
    public void CellsShowTheSkillBeingCastOrTheMarkerAndDimPlayersOutOfRange()
    {
        var (loaded, foe) = Loaded.InPvp();
        using var _ = loaded;
        // The Action row gives cast id 29000 the icon 3000 that the cell is expected to show.
        Game.AddRow(new Lumina.Excel.Sheets.Action(29000, "技能", 3000));
        loaded.Config.ShowMarkerIcon = true;
        loaded.Config.AutoMarkerSkillPriority = true;
        MarkerCommands.SendSetMarker(foe.GameObjectId, 0);
        loaded.Frame(2);
        bool Icon(int id) => ImGui.Frame.Draws.Any(d => d.List == "所有玩家" && d.Kind == "Image" && d.Texture == id);
        // 61201 is the icon this test expects for the marker set above, checked after two frames.
        Assert.True(Icon(61201));

        foe.CastActionId = 29000;
        loaded.Frame();
        // With AutoMarkerSkillPriority on, the skill being cast is drawn in place of the marker
        // icon.
        Assert.True(Icon(3000) && !Icon(61201));

        loaded.Config.ShowSkillIcon = false;
        loaded.Frame();
        // Hiding skill icons brings the marker icon back even while the cast goes on.
        Assert.True(Icon(61201) && !Icon(3000));

        Game.Objects.Remove(foe);
        loaded.Frame(2);
        // Once the foe is gone from the object table, its cell is covered by a 70% black fill
        // after two frames.
        Assert.True(CellHas("RectFilled", ImGui.GetColorU32(new Vector4(0, 0, 0, 0.7f))));
    }

    [Fact]
    public void PlayersNearbyShowOutsidePvpInAllMapsMode()
    {
        using var loaded = new Loaded();
        loaded.AddPlayer(5, "路人", team: 0);
        loaded.Config.EnableOnAllMaps = true;
        loaded.Plugin.AllPlayersWindow.IsOpen = true;
        loaded.Frame();
        // Outside PvP, EnableOnAllMaps lists nearby players under a header that shows their count,
        // here 1.
        Assert.True(loaded.Drew("附近玩家 (1)") && loaded.Drew("路人"));
    }
}
