/*
 * Holds one open advance document: its identifiers, its party and amounts, and the advance parts
 * attached to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    public sealed class OpenAdvance
    {
        public int DocId; public int DocNo; public int PartyId; public DateTime DocDate;
        public string PartyName;
        public decimal Gross, Used, Refunded;
        /// <summary>
        /// Recomputed on every read as the sum of Gross over Parts.
        /// </summary>
        public decimal Remaining { get { return Parts.Sum(p => p.Gross); } }
        public List<DocAdvance> Parts = new List<DocAdvance>();
    }
}
