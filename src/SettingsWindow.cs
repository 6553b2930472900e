/*
 * The 设置 window.
 */
using Dalamud.Interface.Windowing;

namespace IxtaRel;

public class SettingsWindow : Window
{
    private readonly IxtaRel _plugin;

    public SettingsWindow(IxtaRel plugin) : base("设置")
    {
        _plugin = plugin;
    }

    public override void Draw()
    {
    }
}
