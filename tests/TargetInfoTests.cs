/*
 * The player's name added to the target, focus-target and merged target windows' name text, and
 * the rules it rests on: only served maps, only players, only when the bracket holds the job.
 */
using StandIn;
using Xunit;

namespace IxtaRel.Tests;

public class TargetInfoTests
{
    [Fact]
    public void TargetWindowsShowThePlayersName()
    {
        using var loaded = new Loaded(Loaded.PvpZone);
        var foe = loaded.AddPlayer(3, "敌人", team: 2);
        var friend = loaded.AddPlayer(4, "朋友", team: 1, job: 24);
        // Two frames run before the check, and each window gets the name of its own object: the
        // foe for the target windows, the friend for the focus window.
        Game.OpenAddon("_TargetInfoMainTarget", 13);
        Game.OpenAddon("_FocusTargetInfo", 13);
        Game.OpenAddon("_TargetInfo", 40);
        Game.SetAddonText("_TargetInfoMainTarget", 8, "Lv100 [舞者]");
        Game.SetAddonText("_TargetInfo", 39, "Lv100 [舞者]");
        Game.SetAddonText("_FocusTargetInfo", 10, "Lv100 [白魔法师]");
        Game.Target = foe;
        Game.FocusTarget = friend;

        loaded.Frame(2);

        Assert.Equal("Lv100 [舞者] 敌人", Game.GetAddonText("_TargetInfoMainTarget", 8));
        Assert.Equal("Lv100 [舞者] 敌人", Game.GetAddonText("_TargetInfo", 39));
        Assert.Equal("Lv100 [白魔法师] 朋友", Game.GetAddonText("_FocusTargetInfo", 10));
    }

    [Fact]
    public void NameIsAddedOnlyOnServedMapsForTheTargetsJob()
    {
        // In town the text stays unchanged.
        using var loaded = new Loaded(Loaded.Town);
        Game.Target = loaded.AddPlayer(3, "敌人", team: 2);
        Game.OpenAddon("_TargetInfoMainTarget", 13);
        Game.SetAddonText("_TargetInfoMainTarget", 8, "Lv100 [舞者]");
        loaded.Frame();
        Assert.Equal("Lv100 [舞者]", Game.GetAddonText("_TargetInfoMainTarget", 8));

        // In PvP, a bracket naming a job other than the target's job is left unchanged.
        loaded.Host.ChangeTerritory(Loaded.PvpZone);
        Game.SetAddonText("_TargetInfoMainTarget", 8, "Lv100 [白魔法师]");
        loaded.Frame();
        Assert.Equal("Lv100 [白魔法师]", Game.GetAddonText("_TargetInfoMainTarget", 8));

        // With the option off, even a matching bracket is left unchanged.
        loaded.Config.ShowPlayerNameInTargetInfo = false;
        Game.SetAddonText("_TargetInfoMainTarget", 8, "Lv100 [舞者]");
        loaded.Frame();
        Assert.Equal("Lv100 [舞者]", Game.GetAddonText("_TargetInfoMainTarget", 8));
    }
}
