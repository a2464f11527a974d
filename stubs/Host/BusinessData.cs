// A plain stand-in for the host program's data classes, which cannot be had. It holds only the
// members that the plug-in sets and reads.
using System;

namespace Business.Data
{
    public class Item
    {
        public long Id { get; set; }
        public string name { get; set; }
        public string code { get; set; }
        public string barcode { get; set; }
        public long unit { get; set; }
    }

    public class Customer
    {
        public string cust_code { get; set; }
        public string name { get; set; }
        public long Head_Id { get; set; }
    }

    public class Stock_register_header
    {
        public string ref_no { get; set; }
        public DateTime ref_dt { get; set; }
        public int ledger_type { get; set; }
        public string material_movement_type { get; set; }
        public long head_id { get; set; }
        public string fld1 { get; set; }
        public string fld2 { get; set; }
        public string fld3 { get; set; }
        public string fld4 { get; set; }
        public string fld5 { get; set; }
    }

    public class Stock_Register_Ledger
    {
        public long Item_Id { get; set; }
        public Item item { get; set; }
        public string item_name { get; set; }
        public string type { get; set; }
        public int ledger_type { get; set; }
        public decimal qty { get; set; }
        public decimal qty_verified { get; set; }
        public decimal stock_qty { get; set; }
        public decimal rate { get; set; }
        public decimal mrp { get; set; }
        public decimal amount { get; set; }
        public long Loc_Id { get; set; }
        public long uom { get; set; }
        public int gby { get; set; }
        public DateTime ref_dt { get; set; }
    }
}
