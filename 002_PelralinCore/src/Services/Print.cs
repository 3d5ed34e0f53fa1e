using Pelralin.Core.Domain;

namespace Pelralin.Core.Services
{
    // ================================================================ printing

    /// <summary>One requested label row.</summary>
    public sealed class LabelRequest
    {
        public int ItemId;
        public int UnitId;
        /// <summary>
        /// The default is one copy for each requested row.
        /// </summary>
        public int Copies = 1;
    }

    public sealed class LabelData
    {
        public int ItemId, UnitId;
        public string Company, Name, Code, UnitName, Barcode, PriceText, VatNote, Problem;
        public decimal Price;
        public int Copies;
        /// <summary>A label with a Problem is not printable.</summary>
        public bool Printable { get { return Problem == null; } }
    }
}
