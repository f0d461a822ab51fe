using System;
using System.Windows.Media;

namespace Signs.Acad.UI;

/// <summary>Найденный знак или вид разметки.</summary>
public sealed class SearchItem
{
    public string Kind { get; set; } = "";
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>SignDef, MarkingItem или NonLinearItem.</summary>
    public object? Target { get; set; }
    public int Rank { get; set; }

    // Set by the view model: reads the found item's own preview, which is built once.
    internal Func<ImageSource>? _preview;

    public ImageSource? Preview => _preview?.Invoke();
}
