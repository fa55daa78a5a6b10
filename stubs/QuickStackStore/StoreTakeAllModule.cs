// Stand-in for the QuickStackStore mod's store and take-all module: moves items between the open container
// and the player.
using System.Collections.Generic;
using System.Reflection;

namespace QuickStackStore
{
    public static class StoreTakeAllModule
    {
        // The mod reads the game's private field through a publicized game assembly.
        private static readonly FieldInfo CurrentContainer =
            typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.Instance | BindingFlags.NonPublic);

        private static Container OpenContainer() =>
            InventoryGui.instance == null ? null : (Container)CurrentContainer.GetValue(InventoryGui.instance);

        private static void MoveAll(Inventory from, Inventory to)
        {
            List<ItemDrop.ItemData> items = from.GetAllItems();
            foreach (ItemDrop.ItemData item in items) to.AddItem(item);
            items.Clear();
        }

        /// <summary>Moves the open container's items into the player's inventory, in the container's order.</summary>
        public static void TakeAllItemsInOrder(Player player)
        {
            Container container = OpenContainer();
            if (container != null) MoveAll(container.GetInventory(), player.GetInventory());
        }

        /// <summary>Moves the player's items into the open container.</summary>
        public static void DoStoreAllWithKeybind(Player player)
        {
            Container container = OpenContainer();
            if (container != null) MoveAll(player.GetInventory(), container.GetInventory());
        }
    }
}
