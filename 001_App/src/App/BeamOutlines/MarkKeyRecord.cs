namespace App.BeamOutlines;

/// <summary>The values a mark's fingerprint is serialised from, in order.</summary>
internal sealed record MarkKeyRecord<T1, T2, T3, T4, T5, T6, T7, T8, T9>(
    T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5, T6 Item6, T7 Item7, T8 Item8, T9 Item9);
