/*
 * Plain data holders for signs, posts and marks; each class has public fields only and no
 * behaviour, so any checks on the values happen elsewhere.
 */
namespace Signs.Core.Reports;

public sealed class SignRecord
{
    public string Number;
    public string Size;
    public string Mount;
    public int Stage;
    public string Post;
    public bool Temporary;
}

public sealed class PostRecord
{
    public string Handle;
    public int Stage;
}

public sealed class MarkRecord
{
    public string Number;
    public string Characteristic;
    public string Unit;
    public double Quantity;
    public double Area;
    public MarkGroup Group;
    public string ColorGroup;
}
