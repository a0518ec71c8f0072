using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI
{
    /// <summary>
    /// The Places tree: the places booked in PlaceHistory, as one virtual folder
    /// that exists only in this client.
    /// </summary>
    internal sealed class Places
    {
        private readonly UUID _agent;
        public InvFolder Folder { get; }

        public Places(UUID agent)
        {
            _agent = agent;
            var id = agent.GetBytes();
            // Flipping fixed bits of the agent id gives an id that stays the same across runs, so
            // the folder keeps the same id every session.
            id[0] ^= 0x2C; id[15] ^= 0x1A;
            Folder = new InvFolder { Id = new UUID(id, 0), ParentId = UUID.Zero, Name = "Places",
                                     PreferredType = "virtual", IsVirtual = true };
            Rebuild();
        }

        /// <summary>Forgets the given bookings and rebuilds the folder.</summary>
        public void Forget(IEnumerable<VisitedPlace> places)
        {
            PlaceHistory.Forget(_agent, places);
            Rebuild();
        }

        /// <summary>The booking behind a Places row, so a pane can recover the place itself.</summary>
        public static VisitedPlace? PlaceOf(InvEntry e) => e.Tag as VisitedPlace;

        /// <summary>The place a booking points at.</summary>
        public static Slurl SlurlOf(VisitedPlace p) => new(p.Region, p.X, p.Y, p.Z);

        public void Rebuild()
        {
            // Every rebuild drops all rows and makes them again from PlaceHistory.
            Folder.Items.Clear();
            var i = 0;
            foreach (var p in PlaceHistory.Of(_agent))
            {
                var id = Folder.Id.GetBytes();
                // Item ids come from the folder id, with bytes 1 and 2 holding the row index (low
                // byte, then high byte) and byte 3 flipped. For example, row 300 puts 0x2C in byte
                // 1 and 0x01 in byte 2. Only 65,536 indexes fit, so row 65,536 gets the same id as
                // row 0. Ids also follow position, so forgetting a place shifts the ids of the
                // rows after it.
                id[1] = (byte)i; id[2] = (byte)(i >> 8); id[3] ^= 0xA5;
                i++;
                Folder.Items.Add(new InvItem
                {
                    Id = new UUID(id, 0),
                    ParentId = Folder.Id,
                    Name = p.Label,
                    Type = "Place",
                    Desc = SlurlOf(p).ToString(),
                    CreatedAt = (int)new DateTimeOffset(p.When).ToUnixTimeSeconds(),
                    IsVirtual = true,
                    Tag = p,
                });
            }
        }
    }
}
