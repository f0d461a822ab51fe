// A stand-in for AutoCAD's .NET API (Runtime, Colors, GraphicsInterface, Windows, Internal), used
// because AutoCAD cannot run here.

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Класс сборки, который AutoCAD создаёт при загрузке.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) => Type = type;
        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Команда: группа, глобальное имя, флаги.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
        {
            GroupName = groupName; GlobalName = globalName; Flags = flags;
        }
        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    [Flags]
    public enum CommandFlags { Modal = 0 }

    public enum ErrorStatus
    {
        InvalidInput, NullObjectId, WasErased, NotOpenForWrite, KeyNotFound, DuplicateRecordName,
        RegappIdNotFound, NullExtents, NotApplicable,
    }

    /// <summary>Ошибка AutoCAD; текст — имя статуса, например eNullExtents.</summary>
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base("e" + errorStatus) => ErrorStatus = errorStatus;
        public ErrorStatus ErrorStatus { get; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195 }

    /// <summary>Цвет: индекс ACI или RGB.</summary>
    public sealed class Color
    {
        private Color(ColorMethod m, short index, byte r, byte g, byte b)
        {
            ColorMethod = m; ColorIndex = index; Red = r; Green = g; Blue = b;
        }
        public ColorMethod ColorMethod { get; }
        /// <summary>256 — по слою, 0 — по блоку.</summary>
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) =>
            new(colorIndex == 256 ? ColorMethod.ByLayer : colorIndex == 0 ? ColorMethod.ByBlock : colorMethod, colorIndex, 0, 0, 0);
        public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, 0, red, green, blue);
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>Шрифт текстового стиля.</summary>
    public readonly record struct FontDescriptor(string TypeFace, bool Bold, bool Italic, int CharacterSet, int PitchAndFamily);

    /// <summary>Всё, что можно нарисовать: объекты чертежа и временная графика.</summary>
    public abstract class Drawable : IDisposable
    {
        public void Dispose() { }
    }

    public enum TransientDrawingMode { DirectTopmost = 2 }

    /// <summary>Временная графика. Её не видно, поэтому добавленное хранится в Transients.</summary>
    public sealed class TransientManager
    {
        public static TransientManager CurrentTransientManager { get; } = new();

        /// <summary>The stand-in's own, not AutoCAD's API: what is shown now, so that it can be seen.</summary>
        public List<Drawable> Transients { get; } = new();

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, Geometry.IntegerCollection viewportNumbers)
        {
            Transients.Add(drawable);
            return true;
        }

        public bool EraseTransient(Drawable drawable, Geometry.IntegerCollection viewportNumbers) => Transients.Remove(drawable);
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8 }

    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000 }

    /// <summary>Палитра. Окна здесь нет: набор только хранит то, что ему задали.</summary>
    public class PaletteSet
    {
        public PaletteSet(string name, string cmd, Guid toolID) { }
        public PaletteSetStyles Style { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Size Size { get; set; }
        public System.Drawing.Point Location { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public bool Visible { get; set; }

        public void AddVisual(string name, System.Windows.Media.Visual control) { }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>Фокус на окно чертежа; окна здесь нет.</summary>
        public static void SetFocusToDwgView() { }
    }
}
