/*
 * Nested inside DocumentForm, BaseAllocation pairs a list of per-line bases with an array of
 * remaining amounts, and both are read by the same line index.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Pelralin.App
{
    public sealed partial class DocumentForm : Form
    {
        /// <summary>أساسات الأسطر والمتبقّي منها عند توزيع مبلغٍ عليها.</summary>
        private sealed class BaseAllocation
        {
            public List<decimal> bases = new List<decimal>();
            public decimal[] rem = new decimal[0];

            public bool HasBase(int i)
            {
                // Only a strictly positive base counts, so a zero or negative base returns false.
                return bases[i] > 0;
            }

            public decimal RemainingAt(int i)
            {
                return rem[i];
            }

            public decimal BaseAt(int i)
            {
                return bases[i];
            }
        }
    }
}
