/*
 * Loads IxtaRel through the stand-in host as the example does, then begins behind the check at
 * the top of its constructor: the host tells the truth, a dev load, which leaves the plug-in
 * inert, so this helper calls the private Initialize by reflection, and clears the dev flag by
 * reflection before an unload so that Dispose runs. It also puts players into the stand-in game.
 */
using System.Numerics;
using System.Reflection;
using Dalamud.Bindings.ImGui;
using IxtaRel;
using Lumina.Excel.Sheets;
using StandIn;

namespace IxtaRel.Tests;

public sealed class Loaded : IDisposable
{
    public const ushort PvpZone = 1273;
    public const ushort OtherPvpZone = 431;
    public const ushort Town = 129;

    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    public Loaded(ushort territory = Town, PluginConfig? saved = null)
    {
        Host = new Host(Path.Combine(Path.GetTempPath(), "ixtarel-tests", Guid.NewGuid().ToString("N")));
        Game.TerritoryType = territory;
        Game.AddRow(new ClassJob(38, "舞者", "舞者"));
        Game.AddRow(new ClassJob(24, "白魔法师", "白魔法师"));
        Game.AddRow(new World(1, "拉诺西亚"));
        Plugin = Host.Load<IxtaRel>();
        if (saved != null)
        {
            Host.Interface.SavePluginConfig(saved);
        }

        typeof(IxtaRel).GetMethod("Initialize", Private)!.Invoke(Plugin, [Host.Interface]);
    }

    /// <summary>Loaded in a PvP zone with the local player (content id 1) and one enemy (3), after one frame.</summary>
    public static (Loaded Loaded, Player Foe) InPvp()
    {
        var loaded = new Loaded(PvpZone);
        loaded.AddPlayer(1, "自己", team: 1, local: true);
        var foe = loaded.AddPlayer(3, "敌人", team: 2, position: new Vector3(5, 0, 5));
        loaded.Frame();
        return (loaded, foe);
    }

    public Host Host { get; }
    public IxtaRel Plugin { get; }
    public PluginConfig Config => Plugin.Config;

    public void Frame(int count = 1)
    {
        for (var i = 0; i < count; i++) Host.Frame();
    }

    /// <summary>Queues a click on a widget and runs the frame that takes it.</summary>
    public void Click(string target, ImGuiMouseButton button = ImGuiMouseButton.Left)
    {
        ImGui.QueueClick(target, button);
        Frame();
    }

    public bool Drew(string text) => ImGui.Frame.Texts.Contains(text);

    /// <summary>Waits out the two-second quiet period, runs a frame, and waits for the background write.</summary>
    public void WaitForSave()
    {
        Thread.Sleep(2100);
        Frame();
        var saving = typeof(IxtaRel).GetField("_isSavingConfig", Private)!;
        for (var i = 0; i < 200 && (int)saving.GetValue(Plugin)! != 0; i++) Thread.Sleep(10);
    }

    public PluginConfig? Saved() => Host.Interface.GetPluginConfig() as PluginConfig;

    public Player AddPlayer(ulong cid, string name, byte team = 1, uint job = 38, Vector3 position = default, bool local = false) =>
        Game.AddPlayer(new Player(cid, name, team, job, 1) { Position = position }, local);

    public void Unload()
    {
        typeof(IxtaRel).GetField("isDev", Private)!.SetValue(Plugin, false);
        Host.Unload();
    }

    public void Dispose()
    {
        if (Host.Plugin != null) Unload();
        Directory.Delete(Host.ConfigDirectory, true);
    }
}
