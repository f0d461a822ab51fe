using System.Windows.Media;
using Signs.Core.Markings;

namespace Signs.Acad.UI;

/// <summary>Вид нелинейной разметки в списке палитры.</summary>
public sealed class NonLinearItem
{
    private ImageSource? _preview;

    public NonLinearItem(NonLinearMarking marking) => Marking = marking;

    public NonLinearMarking Marking { get; }
    public string Number => Marking.Number;
    public string Name => Marking.Name;

    /// <summary>Образец с параметрами по умолчанию; строится при первом обращении.</summary>
    public ImageSource Preview => _preview ??= MarkingPreview.BuildGeo(SignsViewModel.SampleGeometry(
        new NonLinearOptions { Marking = Marking, Text = Marking.Text, P = Marking.PDefault }), 48);
}
