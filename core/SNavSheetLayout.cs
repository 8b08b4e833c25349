namespace Dratarel.SNav;

public enum SNavSheetMode { Peek, Full }

/// <summary>The arrival sheet's size and fold.</summary>
public sealed class SNavSheetLayout
{
    private const int MinStep = 4;
    private double share = 0.4;

    public SNavSheetMode Mode { get; set; } = SNavSheetMode.Peek;
    public bool Foldable { get; set; } = true;
    public bool Folded { get; private set; }

    public double HeightFor(int room, int rest) =>
        Folded ? rest : Mode == SNavSheetMode.Full ? room : Math.Max(rest, share * room);

    /// <summary>Moving down by dy shrinks the peeking sheet; small or empty steps are refused, so they add up.</summary>
    public bool Drag(int dy, int room, int rest)
    {
        if (Mode != SNavSheetMode.Peek || Folded || Math.Abs(dy) < MinStep || room <= 0) return false;
        double from = HeightFor(room, rest), to = Math.Max(rest, Math.Min(room, from - dy));
        if (to == from) return false;
        share = to / room;
        return true;
    }

    public bool ToggleFold()
    {
        if (!Folded && !Foldable) return false;
        Folded = !Folded;
        return true;
    }

    public void Unfold() => Folded = false;
}
