/*
 * Builds a virtual inventory folder for grid directory searches. The constructor fills it with
 * three fixed search entries, one each for people, places and groups, and tags each with a
 * GridAskTag for its kind. When a search returns, Add wraps its hits in a new subfolder at the
 * front and trims the oldest past Keep. AskOf and HitOf tell a search entry from a result entry by
 * the tag it carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibreMetaverse;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI
{
    // Grid search (Ctrl+F from anywhere): one folder per ask you make, newest first.
    // Older folders beyond a dozen roll off.
    internal sealed class GridSearchSpace
    {
        /// <summary>
        /// With Keep at 12, the thirteenth Add drops the last folder in the list, which is the
        /// oldest ask.
        /// </summary>
        private const int Keep = 12;
        private readonly UUID _agent;
        /// <summary>
        /// Counts calls to Add; each ask's folder and item ids include it, so the same hit found by
        /// two asks still gets two distinct ids.
        /// </summary>
        private int _count;

        public InvFolder Folder { get; }

        public GridSearchSpace (UUID agent)
        {
            _agent = agent;
            // The root id depends on the agent alone, so every instance made for one agent gets
            // the same root id.
            Folder = new InvFolder
            {
                Id = GroupsSpace.Mix(agent, 145, 0), ParentId = UUID.Zero,
                Name = "Grid search", PreferredType = "virtual", IsVirtual = true
            };

            foreach ((var kind, string noun) in new[]
            {
                (DirKind.People, "people"), (DirKind.Places, "places"), (DirKind.Groups, "groups")
            })
                Folder.Items.Add(new InvItem
                {
                    Id = GroupsSpace.Mix(agent, 146, (int)kind), ParentId = Folder.Id,
                    Name = "Find " + noun + "…", Type = "Search",
                    Desc = kind switch
                    {
                        DirKind.People => "by name; Enter asks (Ctrl+F from anywhere)",
                        DirKind.Places => "places shown in search, most visited first; Enter asks",
                        _ => "groups shown in search; Enter asks"
                    },
                    IsVirtual = true, Tag = new GridAskTag(kind)
                });
        }

        /// <summary>
        /// Each returns null when the entry carries some other tag or none.
        /// </summary>
        public static GridAskTag? AskOf (InvEntry e) => e.Tag as GridAskTag;
        public static DirHit? HitOf (InvEntry e) => (e.Tag as GridHitTag)?.Hit;

        // A new ask: its folder goes first ("People: "smith" (12)"); at most a hundred hits.
        public InvFolder Add (DirKind kind, string text, IReadOnlyList<DirHit> hits)
        {
            _count++;
            string noun = kind == DirKind.People ? "People" : kind == DirKind.Places ? "Places" : "Groups";
            // For 150 hits the name ends "(100+)" and only the first 100 become items; for 12 hits
            // it ends "(12)".
            var f = new InvFolder
            {
                Id = GroupsSpace.Mix(_agent, 147, _count), ParentId = Folder.Id,
                PreferredType = "virtual", IsVirtual = true,
                Name = $"{noun}: \"{text}\" ({(hits.Count > 100 ? "100+" : hits.Count.ToString())})"
            };

            // A hit with an empty name is listed under its id, and an empty detail is replaced by
            // the keys that act on that kind.
            foreach (DirHit h in hits.Take(100))
                f.Items.Add(new InvItem
                {
                    Id = GroupsSpace.Mix(h.Id, 148, _count), ParentId = f.Id,
                    Name = h.Name.Length > 0 ? h.Name : h.Id.ToString(),
                    Type = kind == DirKind.People ? "Person" : kind == DirKind.Places ? "Place" : "Group",
                    Desc = h.Detail.Length > 0
                        ? h.Detail
                        : kind == DirKind.People ? "Enter: IM · F3: profile"
                        : kind == DirKind.Places ? "Enter: teleport · F3: where"
                        : "Enter or F3: the group",
                    IsVirtual = true, Tag = new GridHitTag(h)
                });

            People.Rename(f);
            Folder.Folders.Insert(0, f);

            // The new folder goes in at index 0 and removal runs from the end, so only the oldest
            // folders go.
            while (Folder.Folders.Count > Keep)
                Folder.Folders.RemoveAt(Folder.Folders.Count - 1);

            return f;
        }
    }
}
