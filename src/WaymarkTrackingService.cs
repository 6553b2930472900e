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
        return _trackedMarkers.TryGetValue(cid, out SortedSet<FieldMarkerPoint>? value) && value.Contains(marker);
    }

    public void Toggle(ulong cid, FieldMarkerPoint marker)
    {
        // A waymark the player already tracks is released and removed from the ground.
        if (_trackedMarkers.TryGetValue(cid, out SortedSet<FieldMarkerPoint>? value) && value.Remove(marker))
        {
            _markerOwners.Remove(marker);
            SafeRemove(marker);
            if (value.Count == 0)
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
        if (_markerOwners.TryGetValue(marker, out var value2) && value2 != cid && _trackedMarkers.TryGetValue(value2, out SortedSet<FieldMarkerPoint>? value3))
        {
            value3.Remove(marker);
            if (value3.Count == 0)
            {
                _trackedMarkers.Remove(value2);
                _lastPlaceTicks.Remove(value2);
                _rotCursors.Remove(value2);
            }
        }
        if (!_trackedMarkers.TryGetValue(cid, out SortedSet<FieldMarkerPoint>? value4))
        {
            value4 = new SortedSet<FieldMarkerPoint>();
            _trackedMarkers[cid] = value4;
        }
        value4.Add(marker);
        _markerOwners[marker] = cid;
        Vector3? vector = TryGetPosition(cid);
        if (vector.HasValue)
        {
            PlaceMarker(marker, vector.Value);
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
        if (!_trackedMarkers.TryGetValue(cid, out SortedSet<FieldMarkerPoint>? value))
        {
            return;
        }
        foreach (FieldMarkerPoint item in value)
        {
            _markerOwners.Remove(item);
            SafeRemove(item);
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
        foreach (SortedSet<FieldMarkerPoint> value in _trackedMarkers.Values)
        {
            foreach (FieldMarkerPoint item in value)
            {
                SafeRemove(item);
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
        float num = System.Math.Clamp(_plugin.Config.WaymarkTrackIntervalSeconds, 0.5f, 10f);
        long num2 = (long)(num * 1000f);
        foreach (KeyValuePair<ulong, SortedSet<FieldMarkerPoint>> trackedMarker in _trackedMarkers)
        {
            // Players without a tick entry are skipped, but Toggle gives every tracked player one,
            // so in practice this is the interval check.
            if (!_lastPlaceTicks.TryGetValue(trackedMarker.Key, out var value) || tickCount - value < num2)
            {
                continue;
            }
            Vector3? vector = TryGetPosition(trackedMarker.Key);
            if (vector.HasValue)
            {
                SortedSet<FieldMarkerPoint> value2 = trackedMarker.Value;
                // Rotation takes the next waymark after the cursor in set order and wraps to the
                // smallest. With waymarks p < q < r and cursor q, the next is r; with cursor r
                // nothing is larger, so p is used. A cursor no longer in the set also restarts at
                // the smallest.
                FieldMarkerPoint min = value2.Min;
                if (_rotCursors.TryGetValue(trackedMarker.Key, out FieldMarkerPoint value3) && value2.Contains(value3))
                {
                    foreach (FieldMarkerPoint item in value2)
                    {
                        if (item > value3)
                        {
                            min = item;
                            break;
                        }
                    }
                }
                PlaceMarker(min, vector.Value);
                _rotCursors[trackedMarker.Key] = min;
                // The tick advances only when a position was found, so an unresolved player is
                // retried on every Update.
                _lastPlaceTicks[trackedMarker.Key] = tickCount;
            }
        }
    }

    /// <summary>
    /// Returns a position for any known player object, dead or alive.
    /// </summary>
    private Vector3? TryGetPosition(ulong cid)
    {
        if (!_plugin.PlayerManager.PlayersByCID.TryGetValue(cid, out var value) || value.Object == null)
        {
            return null;
        }
        return value.Object.Position;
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
