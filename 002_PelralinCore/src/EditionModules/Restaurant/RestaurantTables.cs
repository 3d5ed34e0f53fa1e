/*
 * Holds plain data classes for restaurant areas, tables, drivers, table occupancy, kitchen and
 * notice tickets, and menu entries; the only computed member is TableState.Busy.
 */
using System;
using System.Collections.Generic;

namespace Pelralin.Core.EditionModules.Restaurant
{
    public sealed class RestArea
    {
        public int Id, SortNo;
        public string Name;
        /// <summary>
        /// New areas, tables and drivers start active unless set otherwise.
        /// </summary>
        public bool IsActive = true;
    }

    public sealed class RestTable
    {
        public int Id, AreaId, Seats, SortNo;
        public string Name;
        public bool IsActive = true;
    }

    public sealed class RestDriver
    {
        public int Id;
        public string Name, Phone;
        public bool IsActive = true;
    }

    public sealed class TableState
    {
        public RestTable Table;
        public int? OrderId;
        public decimal Amount;
        public DateTime? OpenedAt;
        public int Guests;
        public string Waiter;
        /// <summary>
        /// A table counts as busy whenever OrderId is set, whatever Amount or Guests hold.
        /// </summary>
        public bool Busy { get { return OrderId != null; } }
    }

    public sealed class KitchenTicket
    {
        public string Printer, Table, OrderType, Waiter;
        public int OrderId, OrderNo;
        /// <summary>
        /// DailyNo starts as an empty string rather than null.
        /// </summary>
        public string DailyNo = "";
        public DateTime At;
        /// <summary>
        /// Lines and ClaimIds start empty, so callers can add items without first creating the
        /// lists.
        /// </summary>
        public List<KitchenLine> Lines = new List<KitchenLine>();
        public List<int> ClaimIds = new List<int>();
    }

    public sealed class KitchenLine
    {
        public string LineKey, Item, Note;
        public decimal Qty;
        public bool Reprint;
        public List<string> Addons = new List<string>();
        public Dictionary<string, decimal> Todo = new Dictionary<string, decimal>();
    }

    public sealed class NoticeTicket
    {
        public string Printer, OrderLabel;
        public int OrderId;
        public DateTime At;
        public List<NoticeLine> Lines = new List<NoticeLine>();
        public List<int> Ids = new List<int>();
    }

    public sealed class NoticeLine
    {
        public string Kind, Item, Text;
        public decimal Qty;
    }

    public sealed class MenuEntry
    {
        public int Id;
        public int? CategoryId;
        public string Code, Name;
        public decimal Price;
        public bool IsAddon;
    }
}
