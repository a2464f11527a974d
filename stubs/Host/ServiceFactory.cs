// A plain stand-in for the host program's service factory, which cannot be had: its inventory
// service keeps the item master in memory.
using System.Collections.Generic;
using System.Linq;
using Business.Data;

namespace InventoryPlus.Service
{
    public static class ServiceFactory
    {
        public static InventoryService Inventory { get; } = new InventoryService();
    }

    public class InventoryService
    {
        private readonly List<Item> _items = new List<Item>();

        /// <summary>
        /// The live item list: the host adds its items to it. Nothing is cached, so the flag to
        /// reload changes nothing here.
        /// </summary>
        public List<Item> GetAllItems(bool reload)
        {
            return _items;
        }

        public Item GetItemById(long id)
        {
            return _items.FirstOrDefault(i => i.Id == id);
        }
    }
}
