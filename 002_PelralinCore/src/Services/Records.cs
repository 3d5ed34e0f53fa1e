/*
 * Generic holders for rows of two to seven values. Each is a sealed class whose public fields are
 * set by its constructor in parameter order and can still be written afterwards. The caller
 * chooses the field types, so one holder serves any column types. None of them checks or converts
 * its values, and since none overrides equality, two holders with the same contents are still
 * unequal.
 */
namespace Pelralin.Core.Services
{
    // Small row holders filled by a single Db.Query mapper each (one method per type).

    public sealed class Pair<T1, T2> { public T1 K; public T2 A; public Pair(T1 k, T2 a) { K = k; A = a; } }

    public sealed class CounterRow<T1, T2> { public T1 Day; public T2 Last; public CounterRow(T1 day, T2 last) { Day = day; Last = last; } }

    public sealed class NetVatRow<T1, T2> { public T1 N; public T2 V; public NetVatRow(T1 n, T2 v) { N = n; V = v; } }

    public sealed class ItemQtyRow<T1, T2> { public T1 I; public T2 Q; public ItemQtyRow(T1 i, T2 q) { I = i; Q = q; } }

    public sealed class ConvertSourceRow<T1, T2, T3> { public T1 T; public T2 P; public T3 St; public ConvertSourceRow(T1 t, T2 p, T3 st) { T = t; P = p; St = st; } }

    public sealed class ImportSourceRow<T1, T2, T3, T4>
    {
        public T1 T; public T2 M; public T3 R; public T4 NR;
        /// <summary>
        /// The arguments are assigned in field order. When type arguments are the same type,
        /// swapping two values still compiles, so callers must follow the field list.
        /// </summary>
        public ImportSourceRow(T1 t, T2 m, T3 r, T4 nr) { T = t; M = m; R = r; NR = nr; }
    }

    public sealed class DocHeadRow<T1, T2, T3, T4>
    {
        public T1 T; public T2 S; public T3 P; public T4 Total;
        public DocHeadRow(T1 t, T2 s, T3 p, T4 total) { T = t; S = s; P = p; Total = total; }
    }

    public sealed class AccountMoveRow<T1, T2, T3, T4>
    {
        public T1 A; public T2 N; public T3 D; public T4 C;
        public AccountMoveRow(T1 a, T2 n, T3 d, T4 c) { A = a; N = n; D = d; C = c; }
    }

    public sealed class Rec4<T1, T2, T3, T4>
    {
        public T1 Doc; public T2 P; public T3 Cb; public T4 A;
        public Rec4(T1 doc, T2 p, T3 cb, T4 a) { Doc = doc; P = p; Cb = cb; A = a; }
    }

    public sealed class VatLineRow<T1, T2, T3, T4, T5, T6>
    {
        public T1 T; public T2 K; public T3 Exp; public T4 NR; public T5 N; public T6 V;
        /// <summary>
        /// Six fields filled in declaration order; with matching type arguments, misplaced
        /// constructor arguments are not caught at compile time.
        /// </summary>
        public VatLineRow(T1 t, T2 k, T3 exp, T4 nr, T5 n, T6 v) { T = t; K = k; Exp = exp; NR = nr; N = n; V = v; }
    }

    public sealed class ItemSalesRow<T1, T2, T3, T4, T5, T6>
    {
        public T1 I; public T2 T; public T3 V; public T4 Q; public T5 N; public T6 C;
        public ItemSalesRow(T1 i, T2 t, T3 v, T4 q, T5 n, T6 c) { I = i; T = t; V = v; Q = q; N = n; C = c; }
    }

    public sealed class Rec7<T1, T2, T3, T4, T5, T6, T7>
    {
        public T1 Id; public T2 T; public T3 P; public T4 Cb; public T5 Total; public T6 St; public T7 Cx;
        /// <summary>
        /// No field is validated, so a null or default value is stored as given.
        /// </summary>
        public Rec7(T1 id, T2 t, T3 p, T4 cb, T5 total, T6 st, T7 cx) { Id = id; T = t; P = p; Cb = cb; Total = total; St = st; Cx = cx; }
    }
}
