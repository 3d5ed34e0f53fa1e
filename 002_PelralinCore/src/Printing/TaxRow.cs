namespace Pelralin.Core.Printing
{
    /// <summary>
    /// One row of the VAT summary — a rate bucket with its total taxable amount and the
    /// VAT charged at that rate.
    /// </summary>
    public sealed class TaxRow
    {
        /// <summary>
        /// The fields are public and can be written at any time, so Gross is computed again on each
        /// read and is never stored.
        /// </summary>
        public string Category;
        public decimal Rate;
        public decimal Taxable;
        public decimal Vat;

        /// <summary>
        /// Example: a taxable amount of 100.00 and VAT of 15.00 give a gross of 115.00.
        /// </summary>
        public decimal Gross => Taxable + Vat;
    }
}
