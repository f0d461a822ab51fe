/*
 * Describes one non-linear marking kind: number, name, placement mode, variants, signs, text and
 * colour, plus a default and a range for size P; only the P fields can be written from outside the
 * assembly.
 */
namespace Signs.Core.Markings;

public sealed class NonLinearMarking
{
    public string Number { get; internal set; }
    public string Name { get; internal set; }
    public string Description { get; internal set; }
    public PlaceMode Mode { get; internal set; }
    public bool BySpeed { get; internal set; }
    public string[] Variants { get; internal set; } = new string[0];
    public string[] Signs { get; internal set; }
    public string Text { get; internal set; }
    public MarkingColor Color { get; internal set; }

    public double PDefault, PMin, PMax;

    public override string ToString() => Number + " " + Name;
}
