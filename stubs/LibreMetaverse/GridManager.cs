// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>The grid map: where avatars stand in the regions.</summary>
public partial class GridManager
{
    private readonly GridClient Client;
    public GridManager(GridClient client) { Client = client; GC.KeepAlive(Sweep); }

    public event EventHandler<CoarseLocationUpdateEventArgs>? CoarseLocationUpdate;

    /// <summary>A region tells the positions again every few seconds, not only when someone comes or goes.</summary>
    static readonly Timer Sweep = new(_ =>
    {
        foreach (var region in World.Current.Regions.ToList())
            if (World.Current.InRegion(region).FirstOrDefault() is { } any) any.Grid.TellPositions(region);
    }, null, 2000, 2000);

    /// <summary>Tell every avatar in a region where the logged-in avatars there stand.</summary>
    internal void TellPositions(WRegion region)
    {
        var here = World.Current.InRegion(region);
        var positions = here.ToDictionary(c => c.Self.AgentID, c => c.Self.SimPosition);
        foreach (var c in here)
        {
            if (c.Network.CurrentSim is not { } sim) continue;
            var grid = c.Grid;
            var e = new CoarseLocationUpdateEventArgs(sim, positions, new List<UUID>(), new List<UUID>());
            World.Raise(c, () => grid.CoarseLocationUpdate?.Invoke(grid, e));
        }
    }
}

public class CoarseLocationUpdateEventArgs(Simulator simulator, IReadOnlyDictionary<UUID, Vector3> positions,
    List<UUID> newEntries, List<UUID> removedEntries) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public IReadOnlyDictionary<UUID, Vector3> Positions { get; } = positions;
    public List<UUID> NewEntries { get; } = newEntries;
    public List<UUID> RemovedEntries { get; } = removedEntries;
}
