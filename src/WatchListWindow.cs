/*
 * The 关注列表 window.
 */
using Dalamud.Interface.Windowing;

namespace IxtaRel;

public class WatchListWindow : Window
{
    private readonly IxtaRel _plugin;

    public WatchListWindow(IxtaRel plugin) : base("关注列表")
    {
        _plugin = plugin;
    }

    public override void Draw()
    {
    }
}
