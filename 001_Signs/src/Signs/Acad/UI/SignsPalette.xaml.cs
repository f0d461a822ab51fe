using System.Windows.Controls;
using System.Windows.Media;

namespace Signs.Acad.UI;

/// <summary>Палитра «Знаки и разметка»: вид модели SignsViewModel.</summary>
public partial class SignsPalette : UserControl
{
    public SignsPalette(SignsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>Светлая или тёмная тема — по теме AutoCAD.</summary>
    public void ApplyTheme(bool light)
    {
        // Both brushes are dynamic resources, so everything bound to them follows; lists and
        // input boxes keep their own light look.
        Resources["Back"] = new SolidColorBrush(light ? Colors.White : Color.FromRgb(0x3B, 0x44, 0x53));
        Resources["Fore"] = new SolidColorBrush(light ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Color.FromRgb(0xE6, 0xE6, 0xE6));
    }
}
