// Stand-in for the AzuCraftyBoxes mod: how it finds the chests near a player, and how it takes the items
// EpicLoot's enchanting table uses out of them.
using System;
using System.Collections.Generic;
using System.Linq;
using AzuCraftyBoxes.Util.Functions;
using UnityEngine;

namespace AzuCraftyBoxes.Util.Functions
{
    public static class Boxes
    {
        /// <summary>Another peer owns the chest: the game hands a chest to the player who opens it.</summary>
        public static bool OpenedBySomeoneElse(Container container)
        {
            ZNetView nview = container.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() && !nview.IsOwner();
        }

        /// <summary>The chests within <paramref name="rangeToUse"/> of the object that are neither in use nor opened by someone else.</summary>
        public static List<Container> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component =>
            QueryFrame.Get(gameObject, rangeToUse);

        /// <summary>
        /// AzuCraftyBoxes' own call of GetNearbyContainers, bound to the closed method: this runtime shares one body among
        /// reference-type instantiations, and only a call bound to the closed method reaches a Harmony patch on it.
        /// </summary>
        internal static List<Container> Nearby(Player player, float range) =>
            ((Func<Player, float, List<Container>>)Delegate.CreateDelegate(typeof(Func<Player, float, List<Container>>),
                typeof(Boxes).GetMethod(nameof(GetNearbyContainers)).MakeGenericMethod(typeof(Player))))(player, range);

        internal static class QueryFrame
        {
            public static List<Container> Get<T>(T origin, float range) where T : Component =>
                UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                    .Where(c => Vector3.Distance(c.transform.position, origin.transform.position) <= range && !c.IsInUse() && !OpenedBySomeoneElse(c)).ToList();
        }
    }
}

namespace AzuCraftyBoxes.Compatibility
{
    public static class EpicLootCompat
    {
        private static List<Container> Nearby() => Player.m_localPlayer == null ? new List<Container>()
            : Boxes.Nearby(Player.m_localPlayer, AzuCraftyBoxesPlugin.mRange.Value);

        /// <summary>Takes <paramref name="amount"/> of the item out of the nearby chests: that very item, else one of the same name, quality and variant.</summary>
        public static void RemoveExactItem(ItemDrop.ItemData item, int amount)
        {
            List<ItemDrop.ItemData> Held(Inventory inventory) => inventory.GetAllItems();
            foreach (Container container in Nearby().OrderBy(c => Held(c.GetInventory()).Contains(item) ? 0 : 1))
            {
                foreach (ItemDrop.ItemData held in Held(container.GetInventory()).Where(i => i == item ||
                    (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_variant == item.m_variant)).ToList())
                {
                    amount -= Take(container.GetInventory(), held, amount);
                    if (amount <= 0) return;
                }
            }
        }

        /// <summary>Takes <paramref name="amount"/> of the items named <paramref name="name"/> out of the nearby chests.</summary>
        public static void RemoveItem(string name, int amount)
        {
            foreach (Container container in Nearby())
            {
                foreach (ItemDrop.ItemData held in container.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name).ToList())
                {
                    amount -= Take(container.GetInventory(), held, amount);
                    if (amount <= 0) return;
                }
            }
        }

        private static int Take(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            int taken = System.Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            if (item.m_stack <= 0) inventory.GetAllItems().Remove(item);
            return taken;
        }
    }
}
