/*
 * Holds the choices for placing one non-linear marking; P starts at 4.
 */
namespace Signs.Core.Markings;

public sealed class NonLinearOptions
{
    public MarkStatus Status;
    public NonLinearMarking Marking;
    public int Variant;
    public double P = 4;
    public bool Fast;

    public string Sign;
    public string Text;
    public bool Left;
}
