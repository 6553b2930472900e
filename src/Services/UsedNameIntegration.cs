/*
 * Asks the UsedName plug-in, over the host's IPC, for a player's earlier names and the worlds the
 * player came from, by content id. When that plug-in is not loaded the answers are null, so the
 * player menu can say so.
 */
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using Dalamud.Plugin.Ipc.Exceptions;

namespace IxtaRel.Services;

/// <summary>
/// UsedName 插件集成
/// </summary>
public class UsedNameIntegration
{
    private const string NameHistoryIpc = "UsedName.GetNameHistory";
    private const string WorldHistoryIpc = "UsedName.GetWorldHistory";

    private readonly ICallGateSubscriber<ulong, string[]> _nameHistory;
    private readonly ICallGateSubscriber<ulong, string[]> _worldHistory;

    public UsedNameIntegration(IDalamudPluginInterface pluginInterface)
    {
        _nameHistory = pluginInterface.GetIpcSubscriber<ulong, string[]>(NameHistoryIpc);
        _worldHistory = pluginInterface.GetIpcSubscriber<ulong, string[]>(WorldHistoryIpc);
    }

    /// <summary>曾用名；UsedName 未加载时为 null。</summary>
    public string[]? GetNameHistory(ulong contentId) => Ask(_nameHistory, contentId);

    /// <summary>转服记录；UsedName 未加载时为 null。</summary>
    public string[]? GetWorldHistory(ulong contentId) => Ask(_worldHistory, contentId);

    private static string[]? Ask(ICallGateSubscriber<ulong, string[]> subscriber, ulong contentId)
    {
        try
        {
            return subscriber.InvokeFunc(contentId);
        }
        catch (IpcNotReadyError)
        {
            return null;
        }
    }
}
