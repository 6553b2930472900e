/*
 * The line list and the watch list windows as a user drives them.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using StandIn;
using Xunit;

namespace IxtaRel.Tests;

public class ListWindowTests
{
    [Fact]
    public void LinesAreListedDeletedAndCleared()
    {
        using var loaded = new Loaded(Loaded.PvpZone);
        loaded.AddPlayer(3, "敌人", team: 2);
        loaded.Config.Lines.Add(new 连线数据 { TargetCID = 3, TargetName = "敌人", ServerName = "拉诺西亚" });
        loaded.Config.Lines.Add(new 连线数据 { TargetCID = 4, TargetName = "远方", ServerName = "拉诺西亚", IsTemporary = true });
        loaded.Config.Lines.Add(new 连线数据 { TargetCID = 5, TargetName = "第三" });
        loaded.Plugin.LineListWindow.IsOpen = true;
        loaded.Frame();
        // A permanent line is marked ◆ and a temporary one ◇, and each is shown as name@world.
        Assert.True(loaded.Drew("◆ 敌人@拉诺西亚") && loaded.Drew("◇ 远方@拉诺西亚"));
        // Presence is read from the game. Only CID 3 was added as a player, so the other two lines
        // show as absent.
        Assert.Equal(["在场", "不在场", "不在场"], ImGui.Frame.Texts.Where(t => t.Contains("在场")));

        // Deleting row 1 removes the CID 4 line and keeps the others in order.
        loaded.Click("连线列表/1/删除");
        Assert.Equal([3uL, 5uL], loaded.Config.Lines.Select(l => l.TargetCID));

        loaded.Click("清空全部连线");
        Assert.Empty(loaded.Config.Lines);
        // Unloading writes the config, so the saved copy holds the cleared list as well.
        loaded.Unload();
        Assert.Empty(loaded.Saved()!.Lines);
    }

    [Fact]
    public void ZoneChangeResetsLinesWhenSetTo()
    {
        using var loaded = new Loaded();
        loaded.Config.Lines.Add(new 连线数据 { TargetCID = 3 });
        loaded.Host.ChangeTerritory(Loaded.PvpZone);
        // By default a zone change keeps the lines.
        Assert.Single(loaded.Config.Lines);

        loaded.Config.AutoResetLineListOnTerritoryChange = true;
        loaded.Host.ChangeTerritory(Loaded.Town);
        Assert.Empty(loaded.Config.Lines);
    }

    [Fact]
    public void WatchListsAreAddedRenamedRecolouredAndDeleted()
    {
        using var loaded = new Loaded(Loaded.PvpZone);
        loaded.AddPlayer(3, "敌人", team: 2);
        var lists = loaded.Config.WatchCollections;
        lists[0].Members.Add(new 关注成员 { CID = 3, Name = "敌人" });
        loaded.Plugin.WatchListWindow.IsOpen = true;
        loaded.Frame();

        loaded.Click("新建列表");
        // A new list is appended under the name 新列表.
        Assert.Equal(["默认列表", "新列表"], lists.Select(l => l.Name));
        loaded.Click($"{lists[1].Id}/删除列表");
        Assert.Single(lists);

        // Queued inputs are applied in the next frame. The colour is stored as hex, so pure green
        // becomes #00FF00.
        ImGui.QueueInput($"{lists[0].Id}/名称", "敌人们");
        ImGui.QueueInput($"{lists[0].Id}/边框颜色", new Vector4(0, 1, 0, 1));
        loaded.Frame();
        Assert.Equal(("敌人们", "#00FF00"), (lists[0].Name, lists[0].BorderColorHex));

        // The header label is the list name with its member count. Clicking it collapses the list,
        // so the list's fields are no longer drawn.
        loaded.Click("敌人们 (1)##header");
        Assert.False(lists[0].IsOpen);
        Assert.Null(ImGui.Frame.Item($"{lists[0].Id}/名称"));

        // In the target picker, the watched player is outlined in the list's new green.
        loaded.Click("选择目标##select_Attack1");
        var green = ImGui.GetColorU32(new Vector4(0, 1, 0, 1));
        Assert.Contains(ImGui.Frame.Draws, d => d.List == "选择目标" && d.Kind == "Rect" && d.Color == green);

        // The save is written some time after the change, so the test waits for it before reading
        // the saved config.
        loaded.WaitForSave();
        Assert.Equal("敌人们", loaded.Saved()!.WatchCollections[0].Name);
    }

    [Fact]
    public void DeletingAMemberNeedsCtrlWhenSetTo()
    {
        using var loaded = new Loaded();
        var members = loaded.Config.WatchCollections[0].Members;
        members.Add(new 关注成员 { CID = 3, Name = "敌人", ServerName = "拉诺西亚" });
        members.Add(new 关注成员 { CID = 4, Name = "另一个" });
        loaded.Plugin.WatchListWindow.IsOpen = true;
        loaded.Frame();
        Assert.True(loaded.Drew("敌人@拉诺西亚"));

        loaded.Click("3/删除");
        // Without Ctrl held, the delete click removes nothing.
        Assert.Equal(2, members.Count);

        ImGui.HeldKeys.Add(ImGuiKey.LeftCtrl);
        loaded.Click("3/删除");
        // Held keys are cleared straight away so that later clicks run without Ctrl.
        ImGui.HeldKeys.Clear();
        Assert.Equal(4uL, Assert.Single(members).CID);

        loaded.Config.RequireCtrlToDeleteWatchMember = false;
        // With the setting off, a plain click deletes the member.
        loaded.Click("4/删除");
        Assert.Empty(members);
    }
}
