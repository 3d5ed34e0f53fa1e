using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Printing
{
    /// <summary>The designer's state machine: the working layout, bounded undo/redo, the
    /// already-snapped drag/resize gesture, magnetised guides, and geometry commands that refuse a Pinned
    /// element. Pure, so the gesture arithmetic and the pinned guard are testable without a form; the
    /// designer page only paints what this reports and forwards what it does.</summary>
    public sealed class TplEditor
    {
        public const int Grid = 10, SnapRange = 15, MinSize = 30, MaxUndo = 200, MinColumn = 50;

        public event Action Changed;
        public Tpl T { get; private set; }
        public bool Simple { get; set; }      // Simple mode: bands, block kinds, text, and style only
        public bool Dirty { get; private set; }
        private readonly bool _phase2;
        private readonly Stack<string> _undo = new Stack<string>(), _redo = new Stack<string>();
        private string _gesture;              // layout before the in-progress drag/resize
        private Tpl _gestureTpl;              // working copy of the gesture, so guides measure live edges

        public TplEditor(Tpl t, bool simple, bool phase2) { T = TemplateJson.Clone(t); Simple = simple; _phase2 = phase2; }

        public int UndoCount { get { return _undo.Count; } }
        public bool CanUndo { get { return _undo.Count > 0 && _gesture == null; } }
        public bool CanRedo { get { return _redo.Count > 0 && _gesture == null; } }
        public bool InGesture { get { return _gesture != null; } }
        public int ContentWidth
        {
            get { return (T.Landscape && !T.Roll ? TplPaper.Height(T.Paper) : TplPaper.Width(T.Paper)) - T.MarginL - T.MarginR; }
        }
        private void Raise() { var c = Changed; if (c != null) c(); }

        /// <summary>Apply a change to a clone, normalise, enforce the caption rule, then push one undo step.</summary>
        public void Do(string name, Action<Tpl> change)
        {
            // A command during a drag or resize would mix with the gesture's single undo step, so
            // it is refused until the gesture ends or is cancelled.
            if (_gesture != null) throw new BusinessException(L.T("des.busy"));
            string before = TemplateJson.Write(T);
            // Round-tripping through JSON gives an independent snapshot, so the change below
            // cannot reach the values used to restore family, paper, kinds and types.
            var beforeT = TemplateJson.Read(before);
            try
            {
                change(T);
                // The change may have rewritten these, so they are copied back from the snapshot
                // before normalising and before the lock check sees the result.
                T.Family = beforeT.Family;             // family, paper, kinds and types never change here
                T.Paper = beforeT.Paper;
                T.Kinds = beforeT.Kinds.ToList();
                T.DocTypes = beforeT.DocTypes.ToList();
                Normalise();
                CheckLocks(beforeT);
            }
            catch (Exception) { T = TemplateJson.Read(before); throw; }
            string after = TemplateJson.Write(T);
            // The comparison is on serialised JSON, so a change that normalises back to the same
            // layout leaves undo, redo, Dirty and Changed untouched.
            if (after == before) return;               // a no-op (snap to the same place) is not an undo step
            // The working template is replaced by a fresh read of the result, so no reference the
            // change lambda kept stays tied to the live layout.
            T = TemplateJson.Read(after);
            Push(before);
            // Only a step that really changed something clears redo; a no-op keeps the redo
            // history.
            _redo.Clear();
            Dirty = true;
            Raise();
        }

        private void Push(string before)
        {
            _undo.Push(before);
            // The undo stack is capped at MaxUndo entries; past the cap the oldest entry is
            // dropped.
            if (_undo.Count <= MaxUndo) return;
            // Take walks a Stack from its newest entry, so the MaxUndo newest snapshots come out
            // newest first; Reverse turns them oldest first, so pushing them again keeps the
            // newest on top. With 201 entries, only the oldest is lost.
            var keep = _undo.Take(MaxUndo).Reverse().ToList();
            _undo.Clear();
            foreach (string s in keep) _undo.Push(s);
        }

        /// <summary>Refuse a change the static configuration cannot hold:
        /// a QR shrunk below its minimum, a required captioned field moved out, its caption blanked, or a
        /// Pinned element reconfigured.</summary>
        private void CheckLocks(Tpl before)
        {
            // The pinned check comes first, so moving or deleting a pinned element always reports
            // des.pinned even when the same change also breaks a print rule.
            CheckPinned(before);
            var broken = PrintRules.Broken(before, T, _phase2);
            if (broken == null)
            {
                // The QR minimum is checked only when no print rule is broken, so a broken rule is
                // the error reported.
                CheckQrSize(before);
                return;
            }
            string b = PrintRules.LostBinding(broken, T);
            // A lost QR payload gets its own message, since the QR has no caption to name.
            if (b == "Tax.QrPayload") throw new TplLockException(L.T("des.lockedQr", broken.Rule, broken.Register), broken.Rule, broken.Register);
            var f = PrintCatalogue.Get(b);
            // If the catalogue does not know the binding, the raw binding name is shown in place
            // of a caption.
            string cap = f == null ? b : (L.Arabic ? f.CaptionAr : f.CaptionEn);
            throw new TplLockException(
                L.T(TplFamily.Fiscal(T.Family) ? "des.locked" : "des.lockedNf", cap, broken.Rule, broken.Register),
                broken.Rule, broken.Register);
        }

        private void CheckQrSize(Tpl before)
        {
            foreach (var e in T.Elements.Where(x => x.Type == "QR" || x.BlockKind == "QR"))
            {
                int size = Math.Min(e.W, e.H);
                // A QR of 250 or more on its shorter side always passes.
                if (size >= 250) continue;
                var old = before.Elements.FirstOrDefault(x => x.Id == e.Id);
                // Under 250 only a new QR or one that got smaller is refused; a QR already below
                // the minimum may stay as it is or grow. With an old side of 200, 180 is refused
                // and 220 passes.
                if (old == null || Math.Min(old.W, old.H) > size)
                    throw new TplLockException(L.T("des.qrMin", 25), "L-QR", "PrintRules.MinQr");
            }
        }

        private void CheckPinned(Tpl before)
        {
            // The walk starts from the elements that were pinned before the change, so an element
            // pinned within the same change is not held to its old position.
            foreach (var o in before.Elements.Where(x => x.Pinned))
            {
                var e = T.Elements.FirstOrDefault(x => x.Id == o.Id);
                if (e == null) throw new BusinessException(L.T("des.pinned"));         // nothing removes it
                // When the same change clears Pinned, the geometry may also change.
                if (!e.Pinned) continue;                                               // unpin is allowed
                // Changing band counts as moving a pinned element, as does any change to position
                // or size.
                if (e.X != o.X || e.Y != o.Y || e.W != o.W || e.H != o.H || e.BandId != o.BandId)
                    throw new BusinessException(L.T("des.pinned"));
            }
        }

        public void Undo()
        {
            if (!CanUndo) return;
            // The current layout goes onto redo before undo is popped, so Redo can bring it back.
            _redo.Push(TemplateJson.Write(T));
            T = TemplateJson.Read(_undo.Pop());
            Dirty = true;
            Raise();
        }

        public void Redo()
        {
            if (!CanRedo) return;
            // Redo pushes through Push, so the undo cap also holds when many steps are redone.
            Push(TemplateJson.Write(T));
            T = TemplateJson.Read(_redo.Pop());
            Dirty = true;
            Raise();
        }

        public void MarkSaved() { Dirty = false; }

        // ---------- gesture: drag / resize as one undo, with magnetised guides ----------

        public void BeginGesture()
        {
            // A second Begin does nothing, so the snapshot stays the layout from before the first
            // movement.
            if (_gesture != null) return;
            _gesture = TemplateJson.Write(T);
            // The gesture copy is read once and is never changed; each drag frame rebuilds the
            // live layout from it, so deltas are totals since the gesture began and do not add up
            // frame by frame.
            _gestureTpl = TemplateJson.Read(_gesture);
        }

        /// <summary>Move the selected elements to the already-snapped drag delta; guides snap from the layout
        /// as it stood when the drag began, so a guide line never jumps back to its origin mid-drag.</summary>
        public void DragTo(IList<string> ids, int dx, int dy, bool snap)
        {
            if (_gesture == null) BeginGesture();
            var b = _gestureTpl;
            // The first unpinned selected element in layout order is the one whose edges snap; if
            // every selected element is pinned, nothing moves.
            var lead = b.Elements.FirstOrDefault(e => ids.Contains(e.Id) && !e.Pinned);
            if (lead == null) return;
            if (snap)
            {
                // Only elements in the lead's own band are snap targets, since Y is measured
                // inside a band.
                var others = b.Elements.Where(e => !ids.Contains(e.Id) && e.BandId == lead.BandId).ToList();
                // Besides other elements' edges, the left and right content edges are targets.
                var xs = others.SelectMany(e => new[] { e.X, e.X + e.W }).Concat(new[] { 0, ContentWidth }).ToList();
                // The band top is the only fixed Y target; no band bottom is offered.
                var ys = others.SelectMany(e => new[] { e.Y, e.Y + e.H }).Concat(new[] { 0 }).ToList();
                var cs = others.Select(e => e.X + e.W / 2).Concat(new[] { ContentWidth / 2 }).ToList();
                var cy = others.Select(e => e.Y + e.H / 2).ToList();
                int nx = SnapEdge(lead.X + dx, lead.W, xs, cs);
                int ny = SnapEdge(lead.Y + dy, lead.H, ys, cy);
                // Snapping sets the lead's final position, and the adjusted delta then moves the
                // whole selection by the same amount so it keeps its shape.
                dx = nx - lead.X;
                dy = ny - lead.Y;
            }
            // Every element is reset from the gesture copy each frame, including band and
            // unselected position, so an earlier frame's clamping or band change never stays
            // behind.
            foreach (var e in T.Elements)
            {
                var src = b.Elements.FirstOrDefault(x => x.Id == e.Id);
                if (src == null) continue;
                e.BandId = src.BandId;
                if (ids.Contains(e.Id) && !src.Pinned)
                {
                    // On roll paper, X is held at its gesture value and only vertical movement
                    // applies.
                    e.X = T.Roll ? src.X : src.X + dx;
                    e.Y = src.Y + dy;
                }
                else { e.X = src.X; e.Y = src.Y; }
            }
            // Band heights are reset as well, so a band that grew for an earlier frame shrinks
            // back before Normalise grows it again for the current position.
            foreach (var bd in T.Bands)
            {
                var src = b.Bands.FirstOrDefault(x => x.Id == bd.Id);
                if (src != null) bd.Height = src.Height;
            }
            Normalise();
            Raise();
        }

        /// <summary>Drag an element into the band under a point: it joins that band at the given local Y,
        /// clamped at zero. Nothing joins a Line band; the lines table never changes band.</summary>
        public void DragToBand(string id, string bandId, int y)
        {
            // Unlike DragTo, this needs a gesture already running, because the move must fall
            // inside that gesture's single undo step.
            if (_gesture == null) return;
            var to = T.Bands.FirstOrDefault(b => b.Id == bandId);
            var e = T.Elements.FirstOrDefault(q => q.Id == id);
            // Pinned elements, Line bands, the lines table and drops onto the element's own band
            // are ignored without error.
            if (to == null || e == null || e.Pinned || to.Type == "Line" || e.BlockKind == "LinesTable" || e.BandId == bandId) return;
            foreach (var bd in T.Bands)
            {
                var src = _gestureTpl.Bands.FirstOrDefault(x => x.Id == bd.Id);
                if (src != null) bd.Height = src.Height;
            }
            e.BandId = bandId;
            // y is local to the target band; a point above its top puts the element at zero.
            e.Y = Math.Max(0, y);
            Normalise();                // grows the target band to fit the element
            Raise();
        }

        /// <summary>Resize from a handle by the already-snapped delta, down to the minimum size;
        /// a line may shrink to nothing.</summary>
        public void DragResize(string id, int dw, int dh, bool fromLeft, bool fromTop, bool snap)
        {
            if (_gesture == null) BeginGesture();
            var b = _gestureTpl;
            var src = b.Elements.FirstOrDefault(q => q.Id == id);
            var live = T.Elements.FirstOrDefault(q => q.Id == id);
            if (src == null || live == null || src.Pinned) return;
            bool line = src.Type == "Line";
            int cw = ContentWidth;
            // A line has no minimum size, but the handle clamps below still leave at least 1
            // point.
            int min = line ? 0 : MinSize;
            int x = src.X, y = src.Y, w = src.W, h = src.H;
            if (dw != 0)
            {
                if (fromLeft)
                {
                    x = src.X + dw;
                    // Resize snaps only to the grid, since no edges are passed.
                    if (snap) x = Snap(x, null, true);
                    // The left edge stays within the content and at least max(min, 1) left of the
                    // fixed right edge; for a box at 100 wide 200, dw = 250 stops x at 270, so w =
                    // 30.
                    x = Math.Max(0, Math.Min(x, src.X + src.W - Math.Max(min, 1)));
                    w = src.X + src.W - x;
                }
                else
                {
                    int right = src.X + src.W + dw;
                    if (snap) right = Snap(right, null, true);
                    // The right edge is kept to the content width as well as to the minimum.
                    right = Math.Min(cw, Math.Max(right, src.X + Math.Max(min, 1)));
                    w = right - src.X;
                }
            }
            // A horizontal line with zero height never gains height from a vertical drag.
            if (dh != 0 && !(line && src.H == 0))
            {
                if (fromTop)
                {
                    y = src.Y + dh;
                    if (snap) y = Snap(y, null, true);
                    y = Math.Max(0, Math.Min(y, src.Y + src.H - Math.Max(min, 1)));
                    h = src.Y + src.H - y;
                }
                else
                {
                    int bottom = src.Y + src.H + dh;
                    if (snap) bottom = Snap(bottom, null, true);
                    // The bottom edge has no upper clamp; Normalise grows the band to fit.
                    bottom = Math.Max(bottom, src.Y + Math.Max(min, 1));
                    h = bottom - src.Y;
                }
            }
            // On roll paper, X and width stay at their gesture values, which leaves only a height
            // change.
            live.X = T.Roll ? src.X : x;
            live.Y = y;
            live.W = T.Roll ? src.W : w;
            live.H = h;
            Normalise();
            Raise();
        }

        public void EndGesture()
        {
            if (_gesture == null) return;
            string before = _gesture;
            _gesture = null;
            _gestureTpl = null;
            // Locks are checked only at the end of the gesture, against the layout from before it,
            // so the frames in between can briefly break a rule that is caught here.
            string after = TemplateJson.Write(T);
            if (after == before) return;
            try { CheckLocks(TemplateJson.Read(before)); }
            catch (Exception)
            {
                // A refused gesture snaps the layout back and raises Changed, so the page paints
                // the restored layout before the error reaches the caller.
                T = TemplateJson.Read(before);
                Raise();
                throw;
            }
            T = TemplateJson.Read(after);
            Push(before);
            _redo.Clear();
            Dirty = true;
            Raise();
        }

        public void CancelGesture()
        {
            if (_gesture == null) return;
            // Cancel restores the layout from before the gesture and pushes no undo step.
            T = TemplateJson.Read(_gesture);
            _gesture = null;
            _gestureTpl = null;
            Raise();
        }

        // ---------- pure geometry (the snapping contract) ----------

        /// <summary>Snap a coordinate to the nearest line within <see cref="SnapRange"/>, else to the 10-pt
        /// grid. Snapping off yields the raw value.</summary>
        public static int Snap(int v, IEnumerable<int> edges, bool on)
        {
            if (!on) return v;
            // int.MinValue means no edge was found; ties keep the first edge in the list, since
            // only a strictly smaller distance replaces it.
            int found = int.MinValue, best = int.MaxValue;
            foreach (int e in edges ?? new int[0])
            {
                int d = Math.Abs(e - v);
                if (d <= SnapRange && d < best) { best = d; found = e; }
            }
            // Grid fallback rounds half away from zero: 15 gives 20, -15 gives -20, 14 gives 10.
            return found != int.MinValue ? found : (int)(Math.Round(v / (double)Grid, MidpointRounding.AwayFromZero) * Grid);
        }

        /// <summary>Snap an element's own edge (start or end) to any target edge likewise.</summary>
        private static int SnapEdge(int start, int size, List<int> edges, List<int> centres)
        {
            int found = int.MinValue, best = int.MaxValue;
            foreach (int e in edges)
            {
                int d = Math.Abs(e - start);
                if (d <= SnapRange && d < best) { best = d; found = e; }
                int d2 = Math.Abs(e - (start + size));
                // Matching the far edge returns the start that would put that edge on the target.
                // With size 100, a start of 193 and an edge at 300, the result is 200.
                if (d2 <= SnapRange && d2 < best) { best = d2; found = e - size; }
            }
            // Centres are tested after edges and must be strictly closer to win, so an edge wins a
            // tie.
            foreach (int c in centres ?? new List<int>())
            {
                int d = Math.Abs(c - (start + size / 2));
                if (d <= SnapRange && d < best) { best = d; found = c - size / 2; }
            }
            // With no target in range, the start snaps to the 10-point grid.
            return found != int.MinValue ? found : Snap(start, null, true);
        }

        /// <summary>Light guide lines while dragging: the lead's left/centre/right against every other
        /// element's three edges, and top/centre/bottom against each Y, so aligned edges read as mathematical.</summary>
        public static TplGuides Guides(TplBox lead, IEnumerable<TplBox> others, int tol)
        {
            var g = new TplGuides();
            // Centres use integer division, so an odd width puts the centre half a point to the
            // left.
            var lx = new[] { lead.X, lead.X + lead.W / 2, lead.X + lead.W };
            var ly = new[] { lead.Y, lead.Y + lead.H / 2, lead.Y + lead.H };
            foreach (var o in others)
            {
                foreach (int v in new[] { o.X, o.X + o.W / 2, o.X + o.W })
                    if (lx.Any(x => Math.Abs(x - v) <= tol) && !g.Xs.Contains(v)) g.Xs.Add(v);
                foreach (int v in new[] { o.Y, o.Y + o.H / 2, o.Y + o.H })
                    if (ly.Any(y => Math.Abs(y - v) <= tol) && !g.Ys.Contains(v)) g.Ys.Add(v);
            }
            return g;
        }

        /// <summary>Clamp into the content width, keep the minimum size, and grow each band so every element
        /// fits inside it.</summary>
        private void Normalise()
        {
            int cw = ContentWidth;
            foreach (var e in T.Elements)
            {
                // Lines are left free of the minimum size, so a zero-height rule survives.
                if (e.W < MinSize && e.Type != "Line") e.W = MinSize;
                if (e.H < MinSize && e.Type != "Line") e.H = MinSize;
                // Width is clamped before X, so after the X clamp an element always fits inside
                // the content width.
                if (e.W > cw) e.W = cw;
                if (e.X < 0) e.X = 0;
                // A too-far-right element is pulled back left rather than narrowed.
                if (e.X + e.W > cw) e.X = Math.Max(0, cw - e.W);
                if (e.Y < 0) e.Y = 0;
                var band = T.Bands.FirstOrDefault(x => x.Id == e.BandId);
                // Bands only ever grow here; nothing shrinks a band to fit its contents.
                if (band != null && e.Y + e.H > band.Height) band.Height = e.Y + e.H;   // a caption never overflows
            }
        }

        // ---------- ordinary commands ----------

        private TplElement El(string id)
        {
            var e = T.Elements.FirstOrDefault(x => x.Id == id);
            if (e == null) throw new BusinessException(L.T("des.noElement"));
            return e;
        }

        private void Advanced(string what) { if (Simple) throw new BusinessException(L.T("des.advancedOnly", what)); }

        /// <summary>Move a set by a delta as one undo step; in roll only vertically. A Pinned element in the
        /// set refuses the whole move.</summary>
        public void Move(IList<string> ids, int dx, int dy)
        {
            Do("move", t =>
            {
                foreach (var e in t.Elements.Where(x => ids.Contains(x.Id)))
                {
                    // Roll templates ignore the horizontal delta. Pinned elements are not skipped
                    // here, so the whole move is refused in Do.
                    if (!t.Roll) e.X += dx;
                    e.Y += dy;
                }
            });
        }

        /// <summary>Arrow nudge: one point, Shift for a grid unit.</summary>
        public void Nudge(IList<string> ids, int dx, int dy, bool shift)
        {
            int step = shift ? Grid : 1;
            Move(ids, dx * step, dy * step);
        }

        public void Resize(string id, int w, int h)
        {
            // El is called before Do so an unknown id fails before any snapshot is taken; the
            // lambdas below can then use First without fear.
            El(id);
            Do("resize", t =>
            {
                var e = t.Elements.First(x => x.Id == id);
                if (!t.Roll) e.W = w;        // the strip is the content width, fixed
                e.H = h;
            });
        }

        public void SetBounds(string id, int x, int y, int w, int h)
        {
            El(id);
            Do("bounds", t =>
            {
                var e = t.Elements.First(x => x.Id == id);
                if (!t.Roll) { e.X = x; e.W = w; }
                e.Y = y;
                e.H = h;
            });
        }

        /// <summary>Show or hide an optional line/column with its caption reserving no space; a
        /// required one stays greyed un-hideable, which the contextual check enforces through Do.</summary>
        public void SetRowVisible(string id, string binding, bool on)
        {
            El(id);
            Do("row", t =>
            {
                var e = t.Elements.First(x => x.Id == id);
                foreach (var r in e.Rows.Where(r => r.Binding == binding)) r.Visible = on;
            });
        }

        public void SetColumnVisible(string id, string binding, bool on)
        {
            El(id);
            Do("column", t =>
            {
                var e = t.Elements.First(x => x.Id == id);
                foreach (var c in e.Columns.Where(c => c.Binding == binding)) c.Visible = on;
            });
        }
        public void MoveRow(string id, string binding, int delta)
        {
            El(id);
            Do("rowOrder", t =>
            {
                var e = t.Elements.First(x => x.Id == id);
                if (e.Rows.Any(r => r.Binding == binding)) Reorder(e.Rows, r => r.Binding == binding, r => r.Order, (r, o) => r.Order = o, delta);
                else Reorder(e.Columns, c => c.Binding == binding, c => c.Order, (c, o) => c.Order = o, delta);
            });
        }

        private static void Reorder<TI>(List<TI> l, Func<TI, bool> pick, Func<TI, int> get, Action<TI, int> set, int delta)
        {
            // Orders are first renumbered 1..n in their present sort order, so gaps or duplicate
            // Order values cannot spoil the swap.
            var order = l.OrderBy(get).ToList();
            for (int i = 0; i < order.Count; i++) set(order[i], i + 1);
            int i0 = order.FindIndex(x => pick(x));
            int j = i0 + delta;
            // A move past either end, or a binding not found, leaves the renumbering as the only
            // change.
            if (i0 < 0 || j < 0 || j >= order.Count) return;
            var a = order[i0];
            var b = order[j];
            int t = get(a);
            set(a, get(b));
            set(b, t);
        }

        /// <summary>Edit a captioned element's own caption (empty = subject default); the rule is enforced in
        /// Do.</summary>
        public void SetCaption(string id, string ar, string en)
        {
            El(id);
            Do("caption", t =>
            {
                var e = t.Elements.First(x => x.Id == id);
                e.CaptionAr = (ar ?? "").Trim();
                e.CaptionEn = (en ?? "").Trim();
            });
        }

        /// <summary>Rename the element's table rows or columns bound to a register. Empty = subject default.</summary>
        public void SetRowCaption(string id, string binding, string ar, string en)
        {
            El(id);
            Do("rowCaption", t =>
            {
                var e = t.Elements.First(x => x.Id == id);
                foreach (var r in e.Rows.Where(r => r.Binding == binding)) { r.CaptionAr = (ar ?? "").Trim(); r.CaptionEn = (en ?? "").Trim(); }
                foreach (var c in e.Columns.Where(c => c.Binding == binding)) { c.CaptionAr = (ar ?? "").Trim(); c.CaptionEn = (en ?? "").Trim(); }
            });
        }

        /// <summary>Static text from the designer (a footer sentence, a branch line); null becomes empty.</summary>
        public void SetText(string id, string text)
        {
            El(id);
            Do("text", t => t.Elements.First(x => x.Id == id).Text = text ?? "");
        }

        public void SetStyle(string id, Action<TplStyle> change)
        {
            El(id);
            Do("style", t =>
            {
                var e = t.Elements.First(x => x.Id == id);
                if (e.Style == null) e.Style = new TplStyle();
                change(e.Style);
            });
        }

        public void SetCondition(string id, string cond)
        {
            var e = El(id);
            // The condition is checked, and a locked binding refused, before Do, so an invalid
            // request never takes a snapshot.
            if (!TplCond.All.Contains(cond)) throw new BusinessException(L.T("lint.condition", cond));
            if (e.Type != "Block" && e.Type != "Text")
            {
                var locks = PrintRules.LocksOf(T, e.Type == "QR" ? "Tax.QrPayload" : e.Binding, _phase2);
                if (locks.Count > 0) throw new TplLockException(L.T("des.lockedCondition", locks[0].Rule, locks[0].Register), locks[0].Rule, locks[0].Register);
            }
            Do("condition", t => t.Elements.First(x => x.Id == id).VisibleWhen = cond);
        }

        public void SetBandHeight(string bandId, int h)
        {
            if (!T.Bands.Any(b => b.Id == bandId)) throw new BusinessException(L.T("des.noElement"));
            // A negative height is stored as zero, and Normalise grows it back to fit the band's
            // elements.
            Do("band", t => t.Bands.First(b => b.Id == bandId).Height = Math.Max(0, h));
        }

        public void Delete(IList<string> ids)
        {
            var list = ids.ToList();
            Do("delete", t => t.Elements.RemoveAll(e => list.Contains(e.Id)));
        }

        private string NewId(string band)
        {
            string id;
            int i = 1;
            // Ids take the form band.nK with the lowest free K; freed numbers are reused.
            do id = band + ".n" + i++; while (T.Elements.Any(e => e.Id == id));
            return id;
        }

        private int TopZ { get { return T.Elements.Count == 0 ? 0 : T.Elements.Max(e => e.Z) + 1; } }

        public string AddBlock(string kind, string bandId, int x, int y)
        {
            // A template may hold only one lines table.
            if (!TplBlock.All.Contains(kind) || (kind == "LinesTable" && T.Elements.Any(e => e.BlockKind == "LinesTable")))
                throw new BusinessException(L.T("lint.blockKind", kind));
            if (!T.Bands.Any(b => b.Id == bandId)) throw new BusinessException(L.T("des.noElement"));
            string id = NewId(bandId);
            Do("addBlock", t =>
            {
                var e = TplParts.Block(t, kind, bandId, x, y);
                e.Id = id;
                // TopZ is read from the live template, which is the one the change lambda edits,
                // so the new block goes on top.
                e.Z = TopZ;
                t.Elements.Add(e);
            });
            return id;
        }

        public string AddElement(string type, string bandId, int x, int y, string binding)
        {
            if (!SimpleFree(type)) Advanced(L.T("des.el." + type));
            if (!TplElementType.All.Contains(type) || type == "Block") throw new BusinessException(L.T("lint.elementType", type));
            if (!T.Bands.Any(b => b.Id == bandId)) throw new BusinessException(L.T("des.noElement"));
            string id = NewId(bandId);
            Do("add", t =>
            {
                var e = TplParts.Single(t, type, bandId, x, y, binding);
                e.Id = id;
                e.Z = TopZ;
                t.Elements.Add(e);
            });
            return id;
        }

        /// <summary>Duplicate the selection offset one cell; a table block stays at one per page.</summary>
        public void Duplicate(IList<string> ids)
        {
            var src = T.Elements.Where(e => ids.Contains(e.Id)).ToList();
            if (src.Count == 0) return;
            // Duplicating the lines table would make a second one, so the whole duplicate is
            // refused.
            if (src.Any(e => e.BlockKind == "LinesTable")) throw new BusinessException(L.T("lint.oneTable"));
            Do("duplicate", t =>
            {
                foreach (var e in src)
                {
                    // The element is wrapped in a throwaway template and round-tripped through
                    // JSON to get an independent copy; adding the original would share it with the
                    // source.
                    var c = TemplateJson.Read(TemplateJson.Write(Wrap(t, e))).Elements[0];
                    // The id is picked against the template being edited, which already holds
                    // copies made earlier in this loop, so ids never clash.
                    c.Id = NewIdIn(t, e.BandId);
                    // The offset is MinColumn, 50, in each direction.
                    c.X += MinColumn;
                    c.Y += MinColumn;
                    c.Z = t.Elements.Max(x => x.Z) + 1;
                    t.Elements.Add(c);
                }
            });
        }

        private static string NewIdIn(Tpl t, string band)
        {
            string id;
            int i = 1;
            do id = band + ".n" + i++; while (t.Elements.Any(e => e.Id == id));
            return id;
        }

        private static Tpl Wrap(Tpl t, TplElement e)
        {
            var w = new Tpl { Family = t.Family, Paper = t.Paper };
            w.Bands.Add(new TplBand { Id = e.BandId, Type = "ReportHeader", Height = 0 });
            w.Elements.Add(e);
            return w;
        }

        // ---------- copy / paste: within one template, or across templates of the same family ----------

        /// <summary>Serialise a selection with every band it references (copy).</summary>
        public string CopyJson(IList<string> ids)
        {
            var s = new Tpl { Family = T.Family, Paper = T.Paper };
            foreach (var e in T.Elements.Where(x => ids.Contains(x.Id) && x.BlockKind != "LinesTable"))
            {
                if (!s.Bands.Any(x => x.Id == e.BandId)) s.Bands.Add(new TplBand { Id = e.BandId, Type = "ReportHeader", Height = 0 });
                s.Elements.Add(e);
            }
            return TemplateJson.Write(s);
        }

        /// <summary>Paste a copied selection offset by the given delta; a table block is skipped, and in Simple
        /// mode a paste holding advanced types is refused.</summary>
        public void Paste(string json, int dx, int dy)
        {
            Tpl src;
            // Text that does not parse is ignored without error, like a paste of something
            // foreign.
            try { src = TemplateJson.Read(json); } catch (Exception) { return; }
            // Pasting works only within the same template family.
            if (src.Family != T.Family || src.Elements.Count == 0) return;
            if (Simple && src.Elements.Any(e => !SimpleFree(e.Type))) Advanced(L.T("des.el.Field"));
            Do("paste", t =>
            {
                foreach (var e in src.Elements)
                {
                    if (e.BlockKind == "LinesTable") continue;
                    // An element whose band is missing or is a Line band goes to the first
                    // non-Line band; this throws if the template has none.
                    string band = t.Bands.Any(b => b.Id == e.BandId && b.Type != "Line") ? e.BandId
                        : t.Bands.First(b => b.Type != "Line").Id;
                    e.BandId = band;
                    e.Id = NewIdIn(t, band);
                    e.X += dx;
                    e.Y += dy;
                    // Each pasted element goes above everything, including the elements pasted
                    // before it.
                    e.Z = (t.Elements.Count == 0 ? 0 : t.Elements.Max(x => x.Z)) + 1;
                    t.Elements.Add(e);
                }
            });
        }


        // ---------- alignment, distribution, ordering ----------

        public void Align(IList<string> ids, string edge)
        {
            var sel = T.Elements.Where(e => ids.Contains(e.Id)).ToList();
            if (sel.Count < 2) return;
            // The first selected element in template order is the anchor; the others align to it,
            // and it does not move.
            var lead = sel[0];
            Do("align", t =>
            {
                var a = t.Elements.First(e => e.Id == lead.Id);
                foreach (var e in t.Elements.Where(x => ids.Contains(x.Id) && x.Id != lead.Id))
                {
                    // On roll, horizontal alignment is skipped, since X stays fixed there.
                    if (t.Roll && (edge == "Left" || edge == "Right" || edge == "CenterH")) continue;
                    if (edge == "Left") e.X = a.X;
                    else if (edge == "Right") e.X = a.X + a.W - e.W;
                    else if (edge == "CenterH") e.X = a.X + (a.W - e.W) / 2;
                    else if (edge == "Top") e.Y = a.Y;
                    else if (edge == "Bottom") e.Y = a.Y + a.H - e.H;
                    else if (edge == "CenterV") e.Y = a.Y + (a.H - e.H) / 2;
                }
            });
        }

        public void SameSize(IList<string> ids)
        {
            var sel = T.Elements.Where(e => ids.Contains(e.Id)).ToList();
            if (sel.Count < 2) return;
            Do("sameSize", t =>
            {
                var a = t.Elements.First(e => e.Id == sel[0].Id);
                foreach (var e in t.Elements.Where(x => ids.Contains(x.Id)))
                {
                    if (!t.Roll) e.W = a.W;
                    e.H = a.H;
                }
            });
        }

        /// <summary>Space a selection evenly between its outer edges; roll keeps the strip (vertical only).</summary>
        public void Distribute(IList<string> ids, bool horizontal)
        {
            var sel = T.Elements.Where(e => ids.Contains(e.Id)).ToList();
            if (sel.Count < 3) return;
            if (horizontal && T.Roll) return;
            Do("distribute", t =>
            {
                var row = t.Elements.Where(e => ids.Contains(e.Id)).OrderBy(e => horizontal ? e.X : e.Y).ToList();
                int lo = horizontal ? row[0].X : row[0].Y;
                int hi = horizontal ? row[row.Count - 1].X + row[row.Count - 1].W : row[row.Count - 1].Y + row[row.Count - 1].H;
                int sl = row.Sum(e => horizontal ? e.W : e.H);
                // Integer division rounds the gap down, so the last element can end up to n-2
                // points short of its old far edge. Overlapping elements give a negative gap.
                int gap = (hi - lo - sl) / (row.Count - 1);
                int cur = lo;
                foreach (var e in row)
                {
                    if (horizontal) { e.X = cur; cur += e.W + gap; }
                    else { e.Y = cur; cur += e.H + gap; }
                }
            });
        }

        public void BringToFront(IList<string> ids)
        {
            Do("front", t =>
            {
                // The Z values count on from the current maximum in template order, so the
                // selection keeps its stacking order.
                int top = t.Elements.Max(e => e.Z);
                foreach (var e in t.Elements.Where(x => ids.Contains(x.Id))) e.Z = ++top;
            });
        }

        public void SendToBack(IList<string> ids)
        {
            Do("back", t =>
            {
                // The selection's Z values count down from the minimum, so sending to back
                // reverses its stacking order.
                int bottom = t.Elements.Min(e => e.Z);
                foreach (var e in t.Elements.Where(x => ids.Contains(x.Id))) e.Z = --bottom;
            });
        }

        /// <summary>Simple mode may add blocks, text and plain marks; captioned fields, QR, tables mean Advanced.</summary>
        public static bool SimpleFree(string type)
        {
            return type == "Block" || type == "Text" || type == "Line"
                || type == "Box" || type == "PageNumber";
        }

        /// <summary>Show/Hide: set the element's condition to Never — a shipped rule, its own
        /// caption never reserves space. A locked element stays in the tree but refuses the change.</summary>
        public void Hide(IList<string> ids)
        {
            // Locks are checked on the live template before Do; any locked element in the
            // selection refuses the whole hide.
            foreach (var e in T.Elements.Where(x => ids.Contains(x.Id) && x.Type != "Block" && x.Type != "Text"))
            {
                var locks = PrintRules.LocksOf(T, e.Type == "QR" ? "Tax.QrPayload" : e.Binding, _phase2);
                if (locks.Count > 0)
                    throw new TplLockException(L.T(e.Type == "QR" ? "des.lockedQr" : "des.lockedCondition", locks[0].Rule, locks[0].Register), locks[0].Rule, locks[0].Register);
            }
            Do("hide", t => { foreach (var e in t.Elements.Where(x => ids.Contains(x.Id))) e.VisibleWhen = "Never"; });
        }

        /// <summary>Show restores the usual rule for each element; a Block falls back on its own contents the way
        /// the generator does (Buyer->HasBuyer, all-note tables->IsNote).</summary>
        public void Unhide(IList<string> ids)
        {
            var list = ids.ToList();
            Do("show", t =>
            {
                // Only hidden elements are restored; other conditions stay as they are.
                foreach (var e in t.Elements.Where(x => list.Contains(x.Id) && x.VisibleWhen == "Never"))
                {
                    e.VisibleWhen = UsualCondition(t, e);
                }
            });
        }
        private static string UsualCondition(Tpl t, TplElement e)
        {
            if (e.BlockKind == "Buyer" && t.Family != "Voucher") return "HasBuyer";
            // An element whose rows are all note bindings is shown only on notes.
            if (e.Rows.Count > 0 && e.Rows.All(r => NoteBindings.Contains(r.Binding))) return "IsNote";
            return "Always";
        }
        private static readonly string[] NoteBindings = { "Doc.SourceNo", "Doc.SourceDate", "Doc.NoteReason" };

        // ---------- Pinned ----------

        /// <summary>Pin or unpin the selected elements in one undo step.</summary>
        public void SetPinned(IList<string> ids, bool on)
        {
            var list = ids.ToList();
            Do(on ? "lock" : "unlock", t =>
            {
                foreach (var e in t.Elements.Where(x => list.Contains(x.Id))) e.Pinned = on;
            });
        }

        // ---------- table columns (the minimum is this editor's constant) ----------

        public void SetColumnWidth(string id, string binding, int width)
        {
            var e = El(id);
            if (!e.Columns.Any(c => c.Binding == binding)) throw new BusinessException(L.T("des.noElement"));
            // The width is checked against MinColumn, 50, which the message gives as 5, and
            // clamped to the content width.
            if (width < MinColumn) throw new BusinessException(L.T("des.colMin", 5));
            int cw = ContentWidth;
            Do("colWidth", t => { foreach (var c in t.Elements.First(x => x.Id == id).Columns.Where(c => c.Binding == binding)) c.Width = Math.Min(width, cw); });
        }
        /// <summary>One undo step for a whole column-divider drag; position is applied live (no snap).</summary>
        public void DragColumnWidth(string id, string binding, int startWidth, int dw)
        {
            if (_gesture == null) BeginGesture();
            var e = T.Elements.FirstOrDefault(x => x.Id == id);
            if (e == null) return;
            foreach (var c in e.Columns.Where(c => c.Binding == binding))
                c.Width = Math.Max(MinColumn, Math.Min(ContentWidth, startWidth + dw));
            Raise();
        }
        public void MoveColumnTo(string id, string binding, int index)
        {
            var e = El(id);
            if (!e.Columns.Any(c => c.Binding == binding)) throw new BusinessException(L.T("des.noElement"));
            Do("colOrder", t =>
            {
                var cols = t.Elements.First(x => x.Id == id).Columns.OrderBy(c => c.Order).ToList();
                var col = cols.First(c => c.Binding == binding);
                cols.Remove(col);
                // The index is clamped into range, so any integer is accepted.
                cols.Insert(Math.Max(0, Math.Min(cols.Count, index)), col);
                for (int i = 0; i < cols.Count; i++) cols[i].Order = i + 1;
            });
        }
        /// <summary>Move a column to just before another column, by binding -- stable while the canvas is scrolled or zoomed.</summary>
        public void MoveColumnBefore(string id, string binding, string before)
        {
            var e = El(id);
            if (!e.Columns.Any(c => c.Binding == binding) || binding == before) throw new BusinessException(L.T("des.noElement"));
            Do("colOrder", t =>
            {
                var cols = t.Elements.First(x => x.Id == id).Columns.OrderBy(c => c.Order).ToList();
                var col = cols.First(c => c.Binding == binding);
                cols.Remove(col);
                int i = before == null ? cols.Count : cols.FindIndex(c => c.Binding == before);
                // A before binding that is null or missing puts the column last.
                cols.Insert(i < 0 ? cols.Count : i, col);
                for (int k = 0; k < cols.Count; k++) cols[k].Order = k + 1;
            });
        }

        /// <summary>Row height and stripe colour for a table block. Both live in Format, which the
        /// renderer reads and the linter rates for contrast; everything else is preserved as given.</summary>
        public void SetTableLook(string id, int rowHeight, string stripe)
        {
            var e = El(id);
            if (e.BlockKind != "LinesTable") throw new BusinessException(L.T("des.noElement"));
            stripe = (stripe ?? "").Trim().ToUpperInvariant();
            if (stripe.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(stripe, "^#[0-9A-F]{6}$"))
                throw new BusinessException(L.T("des.accentInvalid"));
            // A stripe whose contrast against black text falls under 7.0 is refused.
            if (stripe.Length > 0 && TemplateLinter.Contrast("#000000", stripe) < 7.0)
                throw new BusinessException(L.T("des.stripeDark"));
            if (rowHeight < 0 || rowHeight > 300) throw new BusinessException(L.T("des.rowHeightRange"));
            Do("tableLook", t =>
            {
                var el = t.Elements.First(q => q.Id == id);
                // Old rowh and zfill entries are removed before the new ones go in, so repeated
                // calls never pile up; a zero row height or an empty stripe just clears that
                // setting.
                var parts = (el.Format ?? "").Split(';').Select(p => p.Trim()).Where(p => p.Length > 0 && !p.StartsWith("rowh:") && !p.StartsWith("zfill:")).ToList();
                if (rowHeight > 0) parts.Add("rowh:" + rowHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Clearing the stripe leaves zebra in place, so only the fill entry goes.
                if (stripe.Length > 0) { if (!parts.Contains("zebra")) parts.Add("zebra"); parts.Add("zfill:" + stripe); }
                el.Format = string.Join(";", parts.ToArray());
            });
        }

        /// <summary>The shared fiscal stamp: a bordered Box with the receipt text centred inside,
        /// added in one undo step.</summary>
        public string AddStamp(string bandId, int x, int y)
        {
            if (!T.Bands.Any(b => b.Id == bandId && b.Type != "Line")) throw new BusinessException(L.T("des.noElement"));
            string id = NewId(bandId);
            int cw = ContentWidth, z = TopZ;
            Do("stamp", t =>
            {
                // On roll the stamp takes the full content width; otherwise it is 550 wide. Either
                // way it is 300 high.
                int w = t.Roll ? cw : 550, h = 300;
                var box = TplParts.Single(t, "Box", bandId, x, y, "");
                box.Id = id;
                box.W = w;
                box.H = h;
                box.Z = z;
                t.Elements.Add(box);
                // The text is placed SnapRange, 15, below the box's top, at the box's X after
                // TplParts.Single has set it.
                var txt = TplParts.Single(t, "Text", bandId, box.X, y + TplEditor.SnapRange, "");
                txt.Id = NewIdIn(t, bandId);
                txt.W = w;
                txt.H = 60;
                txt.Text = L.In(true, "des.stampText");
                txt.Style.Align = "Center";
                txt.CanGrow = false;
                txt.Z = z + 1;
                t.Elements.Add(txt);
            });
            return id;
        }

        // ---------- Images ----------

        /// <summary>Place a library image at a free X and Y in a non-line band, with its role as its
        /// Format; an unknown role falls back to the second logo.</summary>
        public string AddImage(string bandId, int x, int y, int w, int h, string hash, string role)
        {
            if (!T.Bands.Any(b => b.Id == bandId && b.Type != "Line")) throw new BusinessException(L.T("des.noElement"));
            if (string.IsNullOrEmpty(hash) || hash.Length != 64) throw new BusinessException(L.T("err.tplImageType"));
            if (!TemplateImages.Roles.Contains(role)) role = "logo2";
            string id = NewId(bandId);
            // The backdrop gets the lowest Z, so every other element, caption and table draws over it.
            int z = role == "background" ? (T.Elements.Count == 0 ? 0 : T.Elements.Min(e => e.Z)) - 1 : TopZ;
            Do("image", t =>
            {
                var e = TplParts.Single(t, "Image", bandId, x, y, "");
                e.Id = id;
                e.Binding = "";
                e.ImageHash = hash;
                e.Format = role;
                e.W = Math.Max(MinColumn, w);
                e.H = Math.Max(MinColumn, h);
                e.Z = z;
                e.CanGrow = false;
                // On roll the image is clamped into the strip by its minimum-enforced width.
                if (t.Roll) e.X = Math.Max(0, Math.Min(x, ContentWidthOf(t) - e.W));
                t.Elements.Add(e);
            });
            return id;
        }

        /// <summary>Place the library image inside an existing Box as a stamp; the frame itself is kept.</summary>
        public string PutStampImage(string boxId, string hash)
        {
            var box = T.Elements.FirstOrDefault(e => e.Id == boxId && e.Type == "Box");
            if (box == null) throw new BusinessException(L.T("des.noElement"));
            const int pad = 20, top = 80;
            // The image sits 20 in from the sides, 80 below the top and 20 above the bottom of the
            // box, and is at least MinColumn in each dimension.
            return AddImage(box.BandId, box.X + pad, box.Y + top, Math.Max(MinColumn, box.W - 2 * pad), Math.Max(MinColumn, box.H - top - pad), hash, "stamp");
        }

        private static int ContentWidthOf(Tpl t)
        {
            return (t.Landscape && !t.Roll ? TplPaper.Height(t.Paper) : TplPaper.Width(t.Paper)) - t.MarginL - t.MarginR;
        }

        /// <summary>Template-level properties (margins, orientation…); the family, paper, kinds and document
        /// types are kept as they were.</summary>
        public void SetTemplate(Action<Tpl> change)
        {
            Do("template", t =>
            {
                string fam = t.Family, paper = t.Paper;
                var kinds = t.Kinds.ToList();
                var dts = t.DocTypes.ToList();
                change(t);
                t.Family = fam;
                t.Paper = paper;
                t.Kinds = kinds;
                t.DocTypes = dts;
            });
        }

        /// <summary>Locks on the working template, for painting and the inspector.</summary>
        public List<PrintRules.StaticNeed> LocksOf(string binding) { return PrintRules.LocksOf(T, binding, _phase2); }

        public bool HasLock(TplElement e)
        {
            if (e.Type == "QR" || e.BlockKind == "QR") return LocksOf("Tax.QrPayload").Count > 0;
            if (e.BlockKind == "TaxSummary" && LocksOf("Totals.TaxSummary").Count > 0) return true;
            if (!string.IsNullOrEmpty(e.Binding) && LocksOf(e.Binding).Count > 0) return true;
            // Only visible rows and columns count toward a lock; hidden ones are ignored.
            return e.Rows.Any(r => r.Visible && LocksOf(r.Binding).Count > 0)
                || e.Columns.Any(c => c.Visible && LocksOf(c.Binding).Count > 0);
        }
    }
}
