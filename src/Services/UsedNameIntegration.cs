/*
 * Asks the UsedName plug-in for a player's earlier names.
 */
using Dalamud.Plugin;

namespace IxtaRel.Services;

public class UsedNameIntegration
{
    private readonly IDalamudPluginInterface _pluginInterface;

    public UsedNameIntegration(IDalamudPluginInterface pluginInterface)
    {
        _pluginInterface = pluginInterface;
    }
}
