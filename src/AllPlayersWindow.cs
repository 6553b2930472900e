/*
 * The 所有玩家 window.
 */
using Dalamud.Interface.Windowing;

namespace IxtaRel;

public class AllPlayersWindow : Window
{
    private readonly IxtaRel _plugin;

    public AllPlayersWindow(IxtaRel plugin) : base("所有玩家")
    {
        _plugin = plugin;
    }

    public override void Draw()
    {
    }
}
