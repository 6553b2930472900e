/*
 * Head markers and waymarks: the marker panel driven by clicks (pick through the target picker,
 * clear, clear mode, enable), the picker's groups and cancel, quick and persistent marks, waymark
 * tracking, and the rules they rest on.
 */
using System.Numerics;
using IxtaRel;
using OmenTools.Interop.Game.ExecuteCommand.Implementations;
using StandIn;
using Xunit;

namespace IxtaRel.Tests;

public class MarkerTests
{
    [Fact]
    public void MarkerPanelPicksEnablesClearsAndClearMode()
    {
        // InPvp puts the local player (content id 1) and the foe (3) in a PvP zone, and loading
        // there is expected to have the marker panel open already.
        var (loaded, foe) = Loaded.InPvp();
        using var _ = loaded;
        Assert.True(loaded.Plugin.MarkerPanel.IsOpen);

        // The select button on the Attack1 row opens the picker. Clicking the entry for content id
        // 3 stores that id in MarkerConfigs[0], closes the picker, and the panel then draws the
        // foe's name.
        loaded.Click("选择目标##select_Attack1");
        Assert.True(loaded.Plugin.TargetSelectWindow.IsOpen);
        loaded.Click("3/##select");
        Assert.False(loaded.Plugin.TargetSelectWindow.IsOpen);
        Assert.Equal(3uL, loaded.Config.MarkerConfigs[0].玩家CID);
        Assert.True(loaded.Drew("敌人"));

        // The enable button does not mark anyone during its own frame. The extra frame lets the
        // panel put slot 0 on the foe, after which it counts content id 3 as a target it manages.
        loaded.Click("启用目标标记/清除目标标记");
        loaded.Frame();
        Assert.Equal(foe.GameObjectId, Game.MarkerHolder(0));
        Assert.True(loaded.Plugin.MarkerPanel.IsTargetManaged(3));

        // Clearing the target empties the row's CID. Clear mode on that row then empties slot 0 on
        // the next frame.
        loaded.Click("清除目标##clear_target_Attack1");
        Assert.Null(loaded.Config.MarkerConfigs[0].玩家CID);
        loaded.Click("##clear_Attack1");
        Assert.True(loaded.Config.MarkerConfigs[0].清除模式);
        loaded.Frame();
        Assert.Equal(0uL, Game.MarkerHolder(0));
    }

    [Fact]
    public void TargetPickerGroupsByFactionAndCancelClearsTheRow()
    {
        using var loaded = new Loaded(Loaded.PvpZone);
        // Two players are on team 1 and one each on teams 2, 3 and 0, so one faction heading shows
        // a count of 2 and the others show 1.
        loaded.AddPlayer(11, "甲", team: 3);
        loaded.AddPlayer(12, "乙", team: 1);
        loaded.AddPlayer(13, "丙", team: 2);
        loaded.AddPlayer(14, "丁", team: 1);
        loaded.AddPlayer(15, "无阵营", team: 0);
        // Row 8 (Bind1) gets a preset target so that Cancel can be seen to clear it.
        loaded.Config.MarkerConfigs[8].玩家CID = 12;

        loaded.Frame();
        loaded.Click("选择目标##select_Bind1");
        var texts = Dalamud.Bindings.ImGui.ImGui.Frame.Texts;
        // IndexOf gives -1 for a heading that was not drawn. The sorted-order check then requires
        // the four headings to be drawn in exactly this sequence.
        var order = new[] { "黑涡团 (2)", "双蛇党 (1)", "恒辉队 (1)", "未知 (1)" }.Select(t => texts.IndexOf(t)).ToList();
        Assert.DoesNotContain(-1, order);
        Assert.Equal(order.Order(), order);

        loaded.Click("取消");
        Assert.Null(loaded.Config.MarkerConfigs[8].玩家CID);
        Assert.False(loaded.Plugin.TargetSelectWindow.IsOpen);
    }

    [Fact]
    public void QuickMarksWaitForThePlayerAndPersistentMarksComeBack()
    {
        var (loaded, foe) = Loaded.InPvp();
        using var _ = loaded;
        var quick = loaded.Plugin.QuickMarker;

        // The foe is present, so its Circle mark lands in slot 11 at once.
        quick.RequestMark(3, MarkerType.Circle);
        Assert.Equal(foe.GameObjectId, Game.MarkerHolder(11));

        // Content id 9 is not in the game yet, so the Cross request stays pending. It lands in
        // slot 12 on the first frame after that player appears.
        quick.RequestMark(9, MarkerType.Cross);
        Assert.True(quick.IsMarkPending(9, MarkerType.Cross));
        var late = loaded.AddPlayer(9, "迟到", team: 2);
        loaded.Frame();
        Assert.Equal(late.GameObjectId, Game.MarkerHolder(12));
        Assert.False(quick.IsMarkPending(9, MarkerType.Cross));

        // The persistent Square mark lands in slot 10 on a frame. The test then sends slot 10 on
        // the foe directly, outside the plug-in. After 550 ms and a frame, the foe is expected to
        // hold slot 10 again.
        quick.TogglePersistent(3);
        quick.SetPersistentMark(3, MarkerType.Square);
        loaded.Frame();
        Assert.Equal(foe.GameObjectId, Game.MarkerHolder(10));
        MarkerCommands.SendSetMarker(foe.GameObjectId, 10);
        Thread.Sleep(550);
        loaded.Frame();
        Assert.Equal(foe.GameObjectId, Game.MarkerHolder(10));
    }

    [Fact]
    public void QuickMarksDeferToTheActiveMarkerPanel()
    {
        var (loaded, foe) = Loaded.InPvp();
        using var _ = loaded;
        // Clear mode is set on row 0, the Attack1 row, before the panel is enabled.
        loaded.Config.MarkerConfigs[0].清除模式 = true;
        loaded.Click("启用目标标记/清除目标标记");

        // Because the enabled panel owns Attack1, the quick request for the late player stays
        // pending, and slot 0 stays empty even after that player appears.
        loaded.Plugin.QuickMarker.RequestMark(9, MarkerType.Attack1);
        loaded.AddPlayer(9, "迟到", team: 2);
        loaded.Frame();
        Assert.True(loaded.Plugin.QuickMarker.IsMarkPending(9, MarkerType.Attack1));
        Assert.Equal(0uL, Game.MarkerHolder(0));
    }

    [Fact]
    public void WaymarksFollowTrackedPlayersLocallyOrSent()
    {
        var (loaded, foe) = Loaded.InPvp();
        using var _ = loaded;
        var tracking = loaded.Plugin.WaymarkTracking;
        // A half-second interval means the 550 ms sleeps below cover one refresh.
        loaded.Config.WaymarkTrackIntervalSeconds = 0.5f;

        // Toggle places waymark A at once, at the foe's position. With the config as loaded, the
        // mark is a local one.
        tracking.Toggle(3, FieldMarkerPoint.A);
        Assert.Equal((true, true, foe.Position), (Game.Waymark(FieldMarkerPoint.A).Active, Game.Waymark(FieldMarkerPoint.A).Local, Game.Waymark(FieldMarkerPoint.A).Position));

        foe.Position = new Vector3(20, 0, 20);
        Thread.Sleep(550);
        loaded.Frame();
        Assert.Equal(foe.Position, Game.Waymark(FieldMarkerPoint.A).Position);

        // Stop removes the waymark at once, without waiting for a frame.
        tracking.Stop(3);
        Assert.False(Game.Waymark(FieldMarkerPoint.A).Active);

        // With local markers off, the new waymark is still active but is no longer local.
        loaded.Config.WaymarkTrackUseLocalMarker = false;
        tracking.Toggle(3, FieldMarkerPoint.One);
        Assert.Equal((true, false), (Game.Waymark(FieldMarkerPoint.One).Active, Game.Waymark(FieldMarkerPoint.One).Local));
    }

    [Fact]
    public void AWaymarkHasOneOwnerAndRotatesThroughItsPlayersSet()
    {
        var (loaded, foe) = Loaded.InPvp();
        using var _ = loaded;
        var tracking = loaded.Plugin.WaymarkTracking;
        var other = loaded.AddPlayer(4, "另一个", team: 3, position: new Vector3(-5, 0, -5));
        loaded.Frame();

        // Giving B to player 4 takes it away from player 3, who is then not tracked at all, and B
        // moves to player 4.
        tracking.Toggle(3, FieldMarkerPoint.B);
        tracking.Toggle(4, FieldMarkerPoint.B);
        Assert.False(tracking.IsTracked(3));
        Assert.True(tracking.IsMarkerTracked(4, FieldMarkerPoint.B));
        Assert.Equal(other.Position, Game.Waymark(FieldMarkerPoint.B).Position);

        // C is added to player 4's set before the move. After one interval only B has followed the
        // new position and C has not, which is the rotation through the set that the test name
        // refers to.
        tracking.Toggle(4, FieldMarkerPoint.C);
        other.Position = new Vector3(30, 0, 30);
        loaded.Config.WaymarkTrackIntervalSeconds = 0.5f;
        Thread.Sleep(550);
        loaded.Frame();
        Assert.Equal(other.Position, Game.Waymark(FieldMarkerPoint.B).Position);
        Assert.NotEqual(other.Position, Game.Waymark(FieldMarkerPoint.C).Position);
    }

    [Fact]
    public void MarkerCommandsSendOnlyWhenTheStateWouldChange()
    {
        var (loaded, foe) = Loaded.InPvp();
        using var _ = loaded;
        // ClearMarksOn reports false when the foe has no mark. PlaceMarkIfNeeded reports true only
        // the first time for slot 2, and false the second time.
        Assert.False(MarkerCommands.ClearMarksOn(foe.GameObjectId));
        Assert.True(MarkerCommands.PlaceMarkIfNeeded(foe.GameObjectId, 2));
        Assert.False(MarkerCommands.PlaceMarkIfNeeded(foe.GameObjectId, 2));
        Assert.Equal(2u, MarkerCommands.GetOccupiedSlot(foe.GameObjectId));
        // After clearing, the foe has no occupied slot (null), and slot 17 holds no object, so it
        // reads back as 0.
        Assert.True(MarkerCommands.ClearMarksOn(foe.GameObjectId));
        Assert.Null(MarkerCommands.GetOccupiedSlot(foe.GameObjectId));
        Assert.Equal(0uL, MarkerCommands.GetSlotObjectId(17));
    }
}
