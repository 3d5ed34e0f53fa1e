/*
 * Builds a modal dialog where the user picks where a template applies: a scope code, a document
 * kind and a document type, each in a combo box read back through the public properties. The kind
 * and document-type choices depend on the template's family and its lists of kinds and document
 * types. Save mode adds an empty scope choice and leaves the kind and document-type rows off the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
namespace Pelralin.App
{
    public sealed class AssignDialog : Form
    {
        private readonly ComboBox _scope = Ui.Combo(280);
        private readonly ComboBox _kind  = Ui.Combo(280);
        private readonly ComboBox _docs  = Ui.Combo(280);

        /// <summary>
        /// An empty selected value, which the save-mode extra scope carries, is reported as null
        /// rather than an empty string.
        /// </summary>
        public string ScopeValue { get { var v = Ui.StrVal(_scope); return v == "" ? null : v; } }
        /// <summary>
        /// A missing selection reads as the wildcard "*"; in save mode this combo is not on the
        /// form, so the value is whichever choice the constructor selected.
        /// </summary>
        public string KindValue  { get { return Ui.StrVal(_kind) ?? "*"; } }
        public string DocTypeValue { get { return Ui.StrVal(_docs) ?? "*"; } }
        public string DocsText { get { return _docs.Text; } }
        public string ScopeText { get { return _scope.Text; } }
        public ComboBox ScopeBox { get { return _scope; } }
        public ComboBox KindBox { get { return _kind; } }
        public ComboBox DocsBox { get { return _docs; } }

        public AssignDialog(Tpl t, bool assign)
            : this(t, assign, null, false) { }

        public AssignDialog(Tpl t, bool assign, string current, bool saveMode)
        {
            Ui.Prepare(this, saveMode ? "des.useTitle" : "gal.use");
            var me = AppState.Session != null && AppState.Session.User != null ? AppState.Session.User.UserName : "";
            var scopes = new List<Ui.Opt> {
                new Ui.Opt("C", L.T("des.useCompany")), new Ui.Opt("W", L.T("des.useDevice")),
                new Ui.Opt("U", L.T("des.useUser", me))
            };
            // The extra choice's label depends on whether a current scope was passed in.
            if (saveMode) scopes.Add(new Ui.Opt("", L.T(current != null ? "des.useKeep" : "des.useNone")));
            Ui.Fill(_scope, scopes, false);

            var kinds = new List<Ui.Opt>();
            // The wildcard kind is offered for non-fiscal families, or for fiscal templates
            // holding both Standard and Simplified; a fiscal template with kinds Standard and
            // Other gets no wildcard, only one choice per kind.
            if (!TplFamily.Fiscal(t.Family) || (t.Kinds.Contains("Standard") && t.Kinds.Contains("Simplified")))
                kinds.Add(new Ui.Opt("*", L.T("gal.kindBoth")));
            if (TplFamily.Fiscal(t.Family) && t.Kinds.Count > 1)
                foreach (var k in t.Kinds) kinds.Add(new Ui.Opt(k, TemplateStore.KindText(k)));
            // Reached only for a fiscal template with at most one kind: the sole choice is still
            // the wildcard, labelled with the first kind's text, or with the text for "*" when the
            // list is empty.
            if (kinds.Count == 0) kinds.Add(new Ui.Opt("*", TemplateStore.KindText(t.Kinds.FirstOrDefault() ?? "*")));
            Ui.Fill(_kind, kinds, false);

            var docs = new List<Ui.Opt> { new Ui.Opt("*", L.T("gal.docsAll")) };
            var def  = TplFamily.Def(t.Family);
            if (def != null && def.Kind == "Document" && t.DocTypes.Count > 1)
                foreach (var d in t.DocTypes) docs.Add(new Ui.Opt(d, DocType.Get(d).Name(L.Arabic)));
            Ui.Fill(_docs, docs, false);

            // Every combo starts on its first choice; a current scope matching one of the scope
            // choices then replaces that selection.
            foreach (var c in new[] { _scope, _kind, _docs }) if (c.Items.Count > 0) c.SelectedIndex = 0;
            if (current != null) Ui.Select(_scope, current);
            _scope.Name = "scope"; _kind.Name = "kind"; _docs.Name = "docs";

            var grid = Ui.Form2();
            Ui.Add(grid, "des.useTitle", _scope);
            // Both rows appear only outside save mode and only when either combo offers more than
            // one choice; the same flag makes the dialog taller.
            bool manyDocs = !saveMode && (_docs.Items.Count > 1 || _kind.Items.Count > 1);
            if (manyDocs)
            {
                Ui.Add(grid, "gal.docs", _docs);
                Ui.Add(grid, "gal.kind", _kind);
            }
            // The template's document-type names joined with an Arabic comma, used only in the
            // general hint; empty for non-document families.
            var telling = def != null && def.Kind == "Document"
                ? string.Join("، ", t.DocTypes.Select(d => DocType.Get(d).Name(L.Arabic)).ToArray())
                : "";
            grid.Controls.Add(new Label());
            var info = new Label
            {
                AutoSize = true, MaximumSize = new Size(Ui.Px(300), 0),
                ForeColor = Color.DimGray,
                Text = TplFamily.IsSlip(t.Family) ? L.T("gal.useHintSlip." + t.Family)
                     : TplFamily.IsFrame(t.Family) ? L.T("gal.useHintFrame." + t.Family)
                     : L.T("des.useHint", telling) + " " + L.T(t.Roll ? "gal.channelReceipt" : "gal.channelDoc")
            };
            grid.Controls.Add(info);

            var buttons = Ui.Bar(DockStyle.Bottom);
            var ok = Ui.Btn("btn.ok");
            ok.DialogResult = DialogResult.OK; ok.Font = Ui.BoldFont;
            var cancel = Ui.Btn("btn.cancel");
            cancel.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T(saveMode ? "des.useTitle" : "gal.use")), grid, buttons,
                new Size(560, manyDocs ? 280 : 220));
        }
    }
}
