// Stand-in for the ChestButler mod's core (ChestButler.Core): pulling items into a chest from other chests,
// and organizing chests by a plan that sorts each item into the chest holding most of its kind.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestButler.Core
{
    public static class PullerStorage
    {
        /// <summary>Pulls the stacks named <paramref name="itemName"/> out of <paramref name="sources"/> into <paramref name="dest"/>.</summary>
        public static void Pull(List<Container> sources, Container dest, string itemName) =>
            Transfer.Move(sources, dest, item => item.m_shared.m_name == itemName);
    }

    public static class Puller
    {
        /// <summary>Pulls into <paramref name="dest"/> the items of every kind it already stores, out of <paramref name="sources"/>.</summary>
        public static void PullInto(Container dest, List<Container> sources)
        {
            var stored = new HashSet<string>(dest.GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
            Transfer.Move(sources, dest, item => stored.Contains(item.m_shared.m_name));
        }
    }

    internal static class Transfer
    {
        /// <summary>
        /// Takes the matching items out of the sources and puts them in <paramref name="dest"/>. As in the game, a chest's
        /// contents are kept by its ZDO's owner: when this peer does not own <paramref name="dest"/>, the owner's copy
        /// stays and the items taken are lost.
        /// </summary>
        internal static void Move(List<Container> sources, Container dest, Func<ItemDrop.ItemData, bool> match)
        {
            var moved = new List<ItemDrop.ItemData>();
            foreach (Container source in sources.Where(s => s != dest))
            {
                List<ItemDrop.ItemData> items = source.GetInventory().GetAllItems();
                moved.AddRange(items.Where(match));
                items.RemoveAll(i => match(i));
            }
            ZNetView nview = dest.GetComponent<ZNetView>();
            if (nview == null || !nview.IsOwner()) return;
            foreach (ItemDrop.ItemData item in moved) dest.GetInventory().AddItem(item);
        }
    }

    public class FilterSpec
    {
        /// <summary>The chest is filled by hand only: organizing never sorts items into it.</summary>
        public bool ManualOnly;
    }

    public static class Filters
    {
        /// <summary>The chest's sorting filter. The stand-in's chests carry no filter settings, so it is the open default.</summary>
        public static FilterSpec GetSpec(Container container) => new FilterSpec();
    }

    public class ChestView
    {
        public string UidKey;
        public List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        public bool ManualOnly;
        public bool ExcludedAsSource;
    }

    public class PlannerInput
    {
        public List<ChestView> Chests = new List<ChestView>();
    }

    public class PlannedMove
    {
        public ItemDrop.ItemData Item;
        public string From;
        public string To;
    }

    public static class OrganizePlanner
    {
        private static int Count(ChestView chest, string name) => chest.Items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

        /// <summary>
        /// Moves each item to the chest that holds most of its kind (the first of equals); an item already in such a chest stays.
        /// ManualOnly chests are never targets; items in ExcludedAsSource chests never move.
        /// </summary>
        public static List<PlannedMove> Plan(PlannerInput input)
        {
            var moves = new List<PlannedMove>();
            List<ChestView> targets = input.Chests.Where(c => !c.ManualOnly).ToList();
            if (targets.Count == 0) return moves;
            foreach (ChestView from in input.Chests.Where(c => !c.ExcludedAsSource))
            {
                foreach (ItemDrop.ItemData item in from.Items)
                {
                    string name = item.m_shared.m_name;
                    int most = targets.Max(c => Count(c, name));
                    if (targets.Contains(from) && Count(from, name) == most) continue;
                    moves.Add(new PlannedMove { Item = item, From = from.UidKey, To = targets.First(c => Count(c, name) == most).UidKey });
                }
            }
            return moves;
        }
    }

    public static class Organizer
    {
        /// <summary>The plan that organizes <paramref name="chests"/>, each seen with its ZDO's uid and filter.</summary>
        public static List<PlannedMove> BuildPlan(List<Container> chests)
        {
            var input = new PlannerInput();
            foreach (Container chest in chests)
            {
                FilterSpec spec = Filters.GetSpec(chest);
                input.Chests.Add(new ChestView
                {
                    UidKey = chest.GetComponent<ZNetView>().GetZDO().m_uid.ToString(),
                    Items = chest.GetInventory().GetAllItems(),
                    ManualOnly = spec.ManualOnly
                });
            }
            return OrganizePlanner.Plan(input);
        }
    }
}
