/*
 * Declares two plain data holders for document listings: DocFilter carries the criteria fields,
 * and DocListRow carries the values of one listed document.
 */
using System;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
namespace Pelralin.Core.Services {
    public sealed class DocFilter {
        public string DocType; public DateTime? From, To; public int? PartyId; public string Status; public string Text;
    }
    public sealed class DocListRow {
        public int Id, DocNo; public string DocType, Status, PayMode, PartyName, Reference; public DateTime DocDate; public decimal Total, Open;
	        public bool AmountsHidden;
	        /// <summary>
	        /// Label starts as an empty string rather than null.
	        /// </summary>
	        public string Label = "";
	    }
}
