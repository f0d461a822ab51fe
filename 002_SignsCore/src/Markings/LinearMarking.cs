/*
 * Describes a linear marking sample (number, name, layout, per-position colours, widths and dash
 * patterns, optional spacing range) and a dash pattern that reports whether it is solid, what
 * share of its length is painted, and a display label. The label and number formatting use Russian
 * culture, so decimals are written with a comma.
 */
using System.Globalization;

namespace Signs.Core.Markings
{
    /// <summary>Образец линейной разметки: начертание</summary>
    public sealed class LinearMarking
    {
        public string Number;
        public string Name;
        public string Description;
        public LineLayout Layout;
        /// <summary>Краски по положениям линии.</summary>
        public MarkingColor[] Colors;
        /// <summary>Ширины положений, м.</summary>
        public double[] Widths;
        /// <summary>Начертания по положениям, по порядку.</summary>
        public DashPattern[] Patterns;
        /// <summary>Сочетание сплошной и прерывистой линий.</summary>
        public bool SolidAndDashed;
        public double? SpacingMin, SpacingMax, SpacingDefault;
        public string SpacingName;

        public override string ToString()
        {
            return Number + " " + Name;
        }
    }

    /// <summary>Начертание линии</summary>
    public sealed class DashPattern
    {
        public double Dash, Gap;
        public string Note;

        public bool Solid
        {
            // A gap of zero or less counts as solid, so a pattern left at its defaults (Dash and
            // Gap both 0) is solid.
            get { return Gap <= 0; }
        }

        public double Fill
        {
            // Painted share of the length, e.g. dash 3 and gap 9 give 3 / (3 + 9) = 0.25; solid
            // returns 1 directly, which also avoids 0 / 0 when both fields are zero.
            get { return Solid ? 1.0 : Dash / (Dash + Gap); }
        }

        public string Name
        {
            get
            {
                // Dashed label, e.g. dash 3, gap 1,5 gives "3 + 1,5 м"; the note is appended in
                // parentheses only when it is non-empty.
                return Solid ? "сплошная"
                    : F(Dash) + " + " + F(Gap) + " м" + (string.IsNullOrEmpty(Note) ? "" : " (" + Note + ")");
            }
        }

        public static string F(double v)
        {
            // Up to two decimals with trailing zeros dropped: 3.0 gives "3", 1.25 gives "1,25".
            return v.ToString("0.##", CultureInfo.GetCultureInfo("ru-RU"));
        }

        /// <summary>
        /// Both fields stay at 0, so this instance reports Solid and Fill 1.
        /// </summary>
        public static readonly DashPattern SolidLine = new DashPattern();
    }
}
