/*
 * Stand-in for the UsedName plug-in, another plug-in in the same host that remembers players'
 * earlier names and home worlds. Loaded into a stand-in host, it provides its two IPC functions,
 * which answer by content id from the records a caller adds.
 */
namespace StandIn;

public sealed class UsedNamePlugin
{
    public const string NameHistoryIpc = "UsedName.GetNameHistory";
    public const string WorldHistoryIpc = "UsedName.GetWorldHistory";

    private readonly Dictionary<ulong, (string[] Names, string[] Worlds)> _records = new();

    public UsedNamePlugin(Host host)
    {
        host.Ipc[NameHistoryIpc] = new Func<ulong, string[]>(cid => _records.TryGetValue(cid, out var r) ? r.Names : []);
        host.Ipc[WorldHistoryIpc] = new Func<ulong, string[]>(cid => _records.TryGetValue(cid, out var r) ? r.Worlds : []);
    }

    public void AddRecord(ulong contentId, string[] earlierNames, string[] earlierWorlds) => _records[contentId] = (earlierNames, earlierWorlds);
}
