/*
 * Does the host's part and no more: creates the stand-in host with a config folder, constructs
 * the plug-in as the host would, runs a few frames, types /tyniaradar, unloads the plug-in and
 * prints what the host saw. The host tells the truth, a dev load, so the plug-in stays inert.
 */
using StandIn;

var configDirectory = Path.Combine(Path.GetTempPath(), "ixtarel-example");
var host = new Host(configDirectory);
var plugin = host.Load<IxtaRel.IxtaRel>();
Console.WriteLine($"loaded {plugin.Name} (dev load: {host.Interface.IsDev})");

for (var i = 0; i < 3; i++)
{
    host.Frame();
}

var handled = host.Type("/tyniaradar");
host.Frame();
Console.WriteLine($"frames run: {host.Frames}");
Console.WriteLine($"commands registered: {host.Commands.Commands.Count}; /tyniaradar handled: {handled}");
Console.WriteLine($"draw callback: {host.Interface.Ui.HasDraw}; main button: {host.Interface.Ui.HasMainUi}; config button: {host.Interface.Ui.HasConfigUi}");
Console.WriteLine($"windows drawn in the last frame: {Dalamud.Bindings.ImGui.ImGui.Frame.Windows.Count}");

host.Unload();
Console.WriteLine($"unloaded; config written: {File.Exists(host.Interface.ConfigFile)}; log lines: {host.Log.Lines.Count}");
