using System.Collections.Generic;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// The rows and columns of the permissions screen.
    /// </summary>
    public static class PermMatrix
    {
        /// <summary>
        /// Column indexes into Row.Codes, and they must stay in step with the order of OpKeys.
        /// </summary>
        public const int Open = 0, Save = 1, Post = 2, Cancel = 3, Print = 4, Export = 5;

        /// <summary>Column captions, in index order.</summary>
        public static readonly string[] OpKeys = { "col.op.open", "col.op.save", "col.op.post", "col.op.cancel", "col.op.print", "col.op.export" };

        /// <summary>One row: what the line does, and the code it controls in each of the six columns.</summary>
        public sealed class Row
        {
            public string Title;
            /// <summary>
            /// Six slots, one per column. A null slot means the column offers no permission for
            /// that row.
            /// </summary>
            public string[] Codes = new string[6];
        }

        public static Row Make(string titleKey, string open, string save)
            => R(titleKey, open, save, null, null);

        /// <summary>
        /// R fills only open, save, print and export. Post and cancel are set only by the
        /// document-type loop.
        /// </summary>
        static Row R(string titleKey, string open, string save = null, string print = null, string export = null)
        {
            var r = new Row { Title = L.T(titleKey) };
            r.Codes[Open] = open; r.Codes[Save] = save; r.Codes[Print] = print; r.Codes[Export] = export;
            return r;
        }

        /// <summary>
        /// The matrix rows: the shared screens, one row per document type, each edition's own rows, then the
        /// edition-independent tail.
        /// </summary>
        public static List<Row> Rows()
        {
            var r = new List<Row>
            {
                R("scr.items", "items.view", "items.edit", "items.print"),
                R("scr.parties", "parties.view", "parties.edit"),
                R("scr.masters", "masters.view", "masters.edit"),
                R("scr.accounts", "accounts.view", "accounts.edit")
            };
            // One line per document type; posting types also get post and cancel.
            foreach (DocType d in DocType.All)
            {
                // The document type's name comes through d.Name rather than a localization key,
                // unlike the other rows.
                var row = new Row { Title = d.Name(L.Arabic) };
                row.Codes[Open] = Perm.DocView(d.Code);
                row.Codes[Save] = Perm.DocCreate(d.Code);
                row.Codes[Print] = Perm.DocPrint(d.Code);
                // Post and cancel stay null for document types that do not post.
                if (d.Posts)
                {
                    row.Codes[Post] = Perm.DocPost(d.Code);
                    row.Codes[Cancel] = Perm.DocCancel(d.Code);
                }
                r.Add(row);
            }
            r.Add(R("scr.shifts", "shift.open"));
            r.Add(R("scr.commissions", "comm.run"));
            r.Add(R("scr.vatReturn", "vat.return.view", "vat.return.finalize"));
            r.Add(R("scr.vatReturnPay", null, "vat.return.pay"));
            r.Add(R("scr.vatReturnOverride", null, "vat.return.override"));
            r.Add(R("scr.purchaseEvidence", null, "purchase.evidence.complete"));
            r.Add(R("scr.printReprint", null, null, "print.reprint"));
            r.Add(R("scr.printReoriginal", null, null, "print.reoriginal"));
            r.Add(R("scr.printDesign", null, "print.design"));
            r.Add(R("scr.printPublish", null, "print.publish"));
            r.Add(R("scr.printDefault", null, "print.default"));
            r.Add(R("scr.printChoose", null, null, "print.choose"));
            r.Add(R("scr.printTransfer", null, "print.transfer"));
            r.Add(R("scr.printReprintOther", null, null, "print.reprint.other"));
            // Each edition's own lines come after the shared ones and before the edition-independent tail.
            foreach (EditionModule m in EditionRegistry.Modules)
            {
                // Edition rows are whatever the module returns. Nothing here checks their codes or
                // length.
                r.AddRange(m.MatrixRows());
            }
            r.Add(R("scr.reports", "reports.view", null, "reports.print", "reports.export"));
            r.Add(R("scr.reportsFin", "reports.financial"));
            r.Add(R("scr.audit", "audit.view"));
            r.Add(R("scr.import", null, "import.run"));
            r.Add(R("scr.backup", null, "backup.run"));
            r.Add(R("scr.restore", null, "backup.restore"));
            r.Add(R("scr.periodLock", null, "period.lock"));
            r.Add(R("scr.settings", null, "settings.edit"));
            r.Add(R("scr.users", "users.manage"));
            return r;
        }

        /// <summary>The policy codes plus every code the matrix offers, as a set.</summary>
        public static HashSet<string> Covered()
        {
            // Covered rebuilds all rows on every call. A code offered by more than one row is
            // counted once.
            var s = new HashSet<string>(Perm.Policies);
            foreach (Row r in Rows())
                foreach (string c in r.Codes)
                    if (c != null) s.Add(c);
            return s;
        }
    }
}
