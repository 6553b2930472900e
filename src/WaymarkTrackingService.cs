/*
 * Makes ground waymarks follow tracked players. Each content id owns a sorted set of waymarks, and
 * each waymark belongs to at most one player. Toggle assigns or releases waymarks and places a new
 * one at once when the player's position is known. Update, run regularly, moves one waymark per
 * player per configured interval, cycling through that player's set so each waymark is refreshed
 * in turn. Placement and removal use either local-only markers or the field marker command, as
 * configured, with errors swallowed.
 */
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using OmenTools.Extensions;
using OmenTools.Interop.Game.ExecuteCommand.Implementations;
using System.Numerics;

namespace IxtaRel;

public sealed class WaymarkTrackingService
{
    private readonly IxtaRel _plugin;

    /// <summary>
    /// Waymarks per player content id. A player appears only while its set is non-empty, since
    /// every removal path drops an emptied set together with its tick and cursor entries.
    /// </summary>
    private readonly Dictionary<ulong, SortedSet<FieldMarkerPoint>> _trackedMarkers = new();

    /// <summary>
    /// Reverse index enforcing single ownership; Toggle and Stop keep it in step with
    /// _trackedMarkers.
    /// </summary>
    private readonly Dictionary<FieldMarkerPoint, ulong> _markerOwners = new();

    /// <summary>
    /// Tick of the last placement per player. A value of 0 marks a player whose position was
    /// unknown when the waymark was assigned, so the next Update places it at once.
    /// </summary>
    private readonly Dictionary<ulong, long> _lastPlaceTicks = new();

    /// <summary>
    /// Last waymark moved per player; Update continues the rotation from this point.
    /// </summary>
    private readonly Dictionary<ulong, FieldMarkerPoint> _rotCursors = new();

    public static readonly string[] MarkerNames = new string[8]
    {
        "场景标记A", "场景标记B", "场景标记C", "场景标记D", "场景标记1", "场景标记2", "场景标记3", "场景标记4"
    };

    public WaymarkTrackingService(IxtaRel plugin)
    {
        _plugin = plugin;
    }

    public bool IsTracked(ulong cid)
    {
        return _trackedMarkers.ContainsKey(cid);
    }

    public bool TryGetMarkers(ulong cid, out SortedSet<FieldMarkerPoint>? markers)
    {
        return _trackedMarkers.TryGetValue(cid, out markers);
    }

    public bool IsMarkerTracked(ulong cid, FieldMarkerPoint marker)
    {
        return _trackedMarkers.TryGetValue(cid, out SortedSet<FieldMarkerPoint>? markers) && markers.Contains(marker);
    }

    public void Toggle(ulong cid, FieldMarkerPoint marker)
    {
        // A waymark the player already tracks is released and removed from the ground.
        if (_trackedMarkers.TryGetValue(cid, out SortedSet<FieldMarkerPoint>? markers) && markers.Remove(marker))
        {
            _markerOwners.Remove(marker);
            SafeRemove(marker);
            if (markers.Count == 0)
            {
                _trackedMarkers.Remove(cid);
                _lastPlaceTicks.Remove(cid);
                _rotCursors.Remove(cid);
            }
            return;
        }
        // A waymark owned by another player is taken over. It leaves the old set without being
        // removed from the ground, because it is placed at the new player below when that position
        // is known. The old owner's bookkeeping is dropped if its set empties.
        if (_markerOwners.TryGetValue(marker, out var owner) && owner != cid && _trackedMarkers.TryGetValue(owner, out SortedSet<FieldMarkerPoint>? ownerMarkers))
        {
            ownerMarkers.Remove(marker);
            if (ownerMarkers.Count == 0)
            {
                _trackedMarkers.Remove(owner);
                _lastPlaceTicks.Remove(owner);
                _rotCursors.Remove(owner);
            }
        }
        if (!_trackedMarkers.TryGetValue(cid, out SortedSet<FieldMarkerPoint>? playerMarkers))
        {
            playerMarkers = new SortedSet<FieldMarkerPoint>();
            _trackedMarkers[cid] = playerMarkers;
        }
        playerMarkers.Add(marker);
        _markerOwners[marker] = cid;
        Vector3? position = TryGetPosition(cid);
        if (position.HasValue)
        {
            PlaceMarker(marker, position.Value);
            _lastPlaceTicks[cid] = Environment.TickCount64;
            _rotCursors[cid] = marker;
        }
        else
        {
            // With no position yet, tick 0 makes the elapsed time exceed any interval, so Update
            // places a waymark as soon as the player resolves. The cursor stays unset, so that
            // first move uses the smallest waymark in the set.
            _lastPlaceTicks[cid] = 0L;
        }
    }

    public void Stop(ulong cid)
    {
        if (!_trackedMarkers.TryGetValue(cid, out SortedSet<FieldMarkerPoint>? markers))
        {
            return;
        }
        foreach (FieldMarkerPoint marker in markers)
        {
            _markerOwners.Remove(marker);
            SafeRemove(marker);
        }
        _trackedMarkers.Remove(cid);
        _lastPlaceTicks.Remove(cid);
        _rotCursors.Remove(cid);
    }

    /// <summary>
    /// Forgets all tracking without touching waymarks already on the ground; Dispose removes them
    /// first.
    /// </summary>
    public void Reset()
    {
        _trackedMarkers.Clear();
        _markerOwners.Clear();
        _lastPlaceTicks.Clear();
        _rotCursors.Clear();
    }

    public void Dispose()
    {
        foreach (SortedSet<FieldMarkerPoint> markers in _trackedMarkers.Values)
        {
            foreach (FieldMarkerPoint marker in markers)
            {
                SafeRemove(marker);
            }
        }
        Reset();
    }

    public void Update()
    {
        if (_trackedMarkers.Count == 0)
        {
            return;
        }
        long tickCount = Environment.TickCount64;
        // The configured interval is clamped to 0.5 to 10 seconds, so 2.5 becomes 2500 ms and 30
        // becomes 10000 ms.
        float intervalSeconds = Math.Clamp(_plugin.Config.WaymarkTrackIntervalSeconds, 0.5f, 10f);
        long intervalMs = (long)(intervalSeconds * 1000f);
        foreach (var (cid, markers) in _trackedMarkers)
        {
            // Players without a tick entry are skipped, but Toggle gives every tracked player one,
            // so in practice this is the interval check.
            if (!_lastPlaceTicks.TryGetValue(cid, out var lastPlaceTick) || tickCount - lastPlaceTick < intervalMs)
            {
                continue;
            }
            Vector3? position = TryGetPosition(cid);
            if (position.HasValue)
            {
                // Rotation takes the next waymark after the cursor in set order and wraps to the
                // smallest. With waymarks p < q < r and cursor q, the next is r; with cursor r
                // nothing is larger, so p is used. A cursor no longer in the set also restarts at
                // the smallest.
                FieldMarkerPoint next = markers.Min;
                if (_rotCursors.TryGetValue(cid, out FieldMarkerPoint cursor) && markers.Contains(cursor))
                {
                    foreach (FieldMarkerPoint marker in markers)
                    {
                        if (marker > cursor)
                        {
                            next = marker;
                            break;
                        }
                    }
                }
                PlaceMarker(next, position.Value);
                _rotCursors[cid] = next;
                // The tick advances only when a position was found, so an unresolved player is
                // retried on every Update.
                _lastPlaceTicks[cid] = tickCount;
            }
        }
    }

    /// <summary>
    /// Returns a position for any known player object, dead or alive.
    /// </summary>
    private Vector3? TryGetPosition(ulong cid)
    {
        if (!_plugin.PlayerManager.PlayersByCID.TryGetValue(cid, out var player) || player.Object == null)
        {
            return null;
        }
        return player.Object.Position;
    }

    private void PlaceMarker(FieldMarkerPoint marker, Vector3 pos)
    {
        try
        {
            // The configuration flag is read on every call, so placement and removal use whichever
            // path is set at that moment.
            if (_plugin.Config.WaymarkTrackUseLocalMarker)
            {
                MarkingControllerExtension.PlaceLocal(marker, pos);
            }
            else
            {
                FieldMarkerCommand.Place(marker, pos);
            }
        }
        catch
        {
        }
    }

    private void SafeRemove(FieldMarkerPoint marker)
    {
        try
        {
            if (_plugin.Config.WaymarkTrackUseLocalMarker)
            {
                MarkingControllerExtension.ClearLocal(marker);
            }
            else
            {
                FieldMarkerCommand.Remove(marker);
            }
        }
        catch
        {
        }
    }
}
