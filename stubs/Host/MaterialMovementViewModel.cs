// A plain stand-in for the host program's Material Out view model, which cannot be had: saved
// Material Outs are kept in memory with their lines.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Business.Data;

namespace InventoryPlus.ViewModel
{
    public class MaterialMovementViewModel
    {
        private static readonly Dictionary<Stock_register_header, List<Stock_Register_Ledger>> _materialOuts = new Dictionary<Stock_register_header, List<Stock_Register_Ledger>>();
        private static readonly object _lock = new object();

        public bool IsNew { get; set; }
        public bool SuppressPrint { get; set; }
        public int MaterialMovementType { get; set; }
        public ObservableCollection<Customer> CustomerColl { get; set; } = new ObservableCollection<Customer>();
        public Stock_register_header SelectedStockheader { get; set; }
        public ObservableCollection<Stock_Register_Ledger> StockLedger { get; set; }

        /// <summary>
        /// Gives the header the next reference number and keeps it with its lines.
        /// </summary>
        public Task SaveMaterialOut(int mode)
        {
            lock (_lock)
            {
                SelectedStockheader.ref_no = (_materialOuts.Count + 1).ToString();
                _materialOuts[SelectedStockheader] = StockLedger?.ToList() ?? new List<Stock_Register_Ledger>();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Finds a saved Material Out by the order number and order date kept in fld1 and fld2.
        /// </summary>
        public static Stock_register_header GetMaterialOutByOrderNumber(string orderNumber, string orderDate)
        {
            lock (_lock)
            {
                return _materialOuts.Keys.FirstOrDefault(h => h.fld1 == orderNumber && h.fld2 == orderDate);
            }
        }
    }
}
