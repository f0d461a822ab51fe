using System.Windows.Media;
using Signs.Core.Markings;

namespace Signs.Acad.UI;

/// <summary>Вид линейной разметки в списке палитры.</summary>
public sealed class MarkingItem
{
    private ImageSource? _preview;

    public MarkingItem(LinearMarking marking) => Marking = marking;

    public LinearMarking Marking { get; }
    public string Number => Marking.Number;
    public string Name => Marking.Name;
    public string Description => Marking.Description;

    /// <summary>Линии с первыми шириной, начертанием и цветом; строится при первом обращении.</summary>
    public ImageSource Preview => _preview ??= MarkingPreview.Build(new MarkingOptions
    {
        Marking = Marking, Width = Marking.Widths[0], Pattern = Marking.Patterns[0], Color = Marking.Colors[0]
    }, 120, 24);
}
