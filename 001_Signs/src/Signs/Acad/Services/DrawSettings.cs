using Autodesk.AutoCAD.DatabaseServices;

namespace Signs.Acad.Services;

/// <summary>Настройки вывода в модель.</summary>
public static class DrawSettings
{
    /// <summary>Высота надписей на листе в мм; в модели умножается на масштаб.</summary>
    public const double PaperTextHeight = 2;

    /// <summary>Высота надписи в модели в метрах.</summary>
    public static double LabelHeight => PaperTextHeight * DrawingScale / 1000.0;

    /// <summary>Знаменатель общего масштаба (1:500).</summary>
    public static double DrawingScale = 500;

    /// <summary>Масштаб знака на чертеже.</summary>
    public static double SignScale = 5;
}
