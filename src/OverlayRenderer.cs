/*
 * The world overlay.
 */
namespace IxtaRel;

public class OverlayRenderer : IDisposable
{
    private readonly IxtaRel _plugin;

    public OverlayRenderer(IxtaRel plugin)
    {
        _plugin = plugin;
    }

    public void Draw()
    {
    }

    public void Dispose()
    {
    }
}
