/*
 * Player tracking through frames with players in the stand-in game, and the rules it rests on:
 * which maps are served, the local player left out, the unseen-player cleanup.
 */
using System.Numerics;
using IxtaRel;
using StandIn;
using Xunit;
using Status = Dalamud.Game.ClientState.Statuses.Status;

namespace IxtaRel.Tests;

/// <summary>
/// Entries are keyed by content id in PlayersByCID. PlayerListVersion changes only when the set of
/// players changes.
/// </summary>
public class PlayerManagerTests
{
    [Fact]
    public void TracksPlayersAroundTheLocalPlayer()
    {
        using var loaded = new Loaded(Loaded.PvpZone);
        var players = loaded.Plugin.PlayerManager;
        loaded.AddPlayer(1, "自己", team: 1, local: true);
        loaded.AddPlayer(2, "友军", team: 1, job: 24);
        var foe = loaded.AddPlayer(3, "敌人", team: 2, position: new Vector3(1, 2, 3));
        // The status row gives the buff its name and icon, and Param 3 becomes the stack count,
        // the same status being read as 战意等级 level 3.
        foe.Statuses.Add(new Status { StatusId = 2133, Param = 3, RemainingTime = 9 });
        Game.AddRow(new Lumina.Excel.Sheets.Status(2133, "战意高昂III", 15003));
        // A marker placed before the scan is picked up by the scan and reported as Attack6.
        MarkerCommands.SendSetMarker(foe.GameObjectId, 14);
        // In a PvP zone the first scan is pending until a frame runs, and one frame completes it.
        Assert.True(players.IsInitialPvpScanPending);

        loaded.Frame();

        Assert.False(players.IsInitialPvpScanPending);
        // The local player (content id 1) is left out, so only 2 and 3 are kept.
        Assert.Equal([2uL, 3uL], players.PlayersByCID.Keys.Order());
        var info = players.PlayersByCID[3];
        Assert.Equal(("敌人", 阵营类型.双蛇党, 38u, "舞者", "拉诺西亚"), (info.Name, info.阵营, info.ClassJobId, info.ClassJobName, info.ServerName));
        Assert.Equal(new Vector3(1, 2, 3), info.Position);
        Assert.Same(foe, info.Object);
        Assert.Equal(战意等级.战意3, info.战意等级);
        Assert.Equal(("战意高昂III", 15003u, 3), (info.Buffs[0].Name, info.Buffs[0].IconId, info.Buffs[0].StackCount));
        Assert.Equal(MarkerType.Attack6, info.CurrentMarker);
        Assert.True(info.IsHostile);
        Assert.False(players.PlayersByCID[2].IsHostile);

        var version = players.PlayerListVersion;
        // An object that leaves the game keeps its entry with a null Object, and the version stays
        // the same.
        Game.Objects.Remove(foe);
        loaded.Frame();
        Assert.Null(players.PlayersByCID[3].Object);
        Assert.Equal(version, players.PlayerListVersion);

        // Moving LastSeenTick back three minutes makes the next frame drop the entry and change
        // the version.
        players.PlayersByCID[3].LastSeenTick -= 3 * 60_000;
        loaded.Frame();
        Assert.False(players.PlayersByCID.ContainsKey(3));
        Assert.NotEqual(version, players.PlayerListVersion);
    }

    [Fact]
    public void OnlyServedPvpMapsOrAllMapsModeAreScanned()
    {
        // Territory 250 is not one of the PvP maps served, so nothing is scanned.
        using var loaded = new Loaded(250);
        var players = loaded.Plugin.PlayerManager;
        loaded.AddPlayer(2, "路人", team: 0);
        loaded.Frame();
        Assert.False(players.IsInPvpZone);
        Assert.Empty(players.AllPlayers);

        // EnableOnAllMaps turns scanning on. A team-0 player then gets the unknown faction and is
        // not hostile.
        loaded.Config.EnableOnAllMaps = true;
        loaded.Frame();
        var info = Assert.Single(players.AllPlayers);
        Assert.Equal(阵营类型.未知, info.阵营);
        Assert.False(info.IsHostile);

        var version = players.PlayerListVersion;
        // The zone change alone, with no frame, empties the list, sets the scan to pending and
        // changes the version.
        loaded.Host.ChangeTerritory(Loaded.PvpZone);
        Assert.True(players.IsInPvpZone && players.IsInitialPvpScanPending);
        Assert.Empty(players.AllPlayers);
        Assert.NotEqual(version, players.PlayerListVersion);
    }
}
