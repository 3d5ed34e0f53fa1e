namespace Pelralin.Core.EditionModules.Restaurant
{
    // Small row records read back by the restaurant queries (one query each).

    /// <summary>Consumption row: item id, code, name, quantity, cost.</summary>
    internal sealed class ConsumptionRow<T1, T2, T3, T4, T5>
    {
        public readonly T1 Id; public readonly T2 Code; public readonly T3 N; public readonly T4 Q; public readonly T5 C;
        public ConsumptionRow(T1 id, T2 code, T3 n, T4 q, T5 c) { Id = id; Code = code; N = n; Q = q; C = c; }
    }

    /// <summary>Key/name pair.</summary>
    internal sealed class KeyNameRow<T1, T2>
    {
        public readonly T1 K; public readonly T2 N;
        public KeyNameRow(T1 k, T2 n) { K = k; N = n; }
    }

    /// <summary>Component: id, code, name.</summary>
    internal sealed class ComponentRow<T1, T2, T3>
    {
        public readonly T1 Id; public readonly T2 Code; public readonly T3 N;
        public ComponentRow(T1 id, T2 code, T3 n) { Id = id; Code = code; N = n; }
    }

    /// <summary>Stock moves of an item per document type: item, type, recipe draw, in, out.</summary>
    internal sealed class StockMoveRow<T1, T2, T3, T4, T5>
    {
        public readonly T1 Item; public readonly T2 T; public readonly T3 Rec; public readonly T4 In; public readonly T5 Out;
        public StockMoveRow(T1 item, T2 t, T3 rec, T4 @in, T5 @out) { Item = item; T = t; Rec = rec; In = @in; Out = @out; }
    }
}
