/*
 * The 主窗口 window.
 */
using Dalamud.Interface.Windowing;

namespace IxtaRel;

public class MainWindow : Window
{
    private readonly IxtaRel _plugin;

    public MainWindow(IxtaRel plugin) : base("主窗口")
    {
        _plugin = plugin;
    }

    public override void Draw()
    {
    }
}
