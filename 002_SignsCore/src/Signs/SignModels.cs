/*
 * Plain data types for road-sign style drawings. A SignDef holds a sign's sizes, its colored
 * regions made of contours, and its texts. A SignPicture holds an outer contour, dimensions, color
 * layers and texts. Only SignText.Anchor and SignDef.Group compute anything.
 */
using System;
using System.Collections.Generic;

namespace Signs.Core.Signs
{
    public sealed class SignSize
    {
        public SignSize(string name, double w, double h, double r)
        {
            Name = name; W = w; H = h; R = r;
        }

        public string Name { get; }
        public double W { get; }
        public double H { get; }
        public double R { get; }
    }

    public sealed class SignRegion
    {
        public SignColor Color;
        public List<Contour> Loops = new List<Contour>();
    }

    public sealed class SignText
    {
        public SignColor Color;
        public double X;
        public double Y;
        public double Height;
        public double Rotation;
        public int Justify;          // keypad-style; 0 none, 5 center
        public string Tag;           // Attribute tag (null for fixed)
        public string Default;       // default text
        public double WidthFactor = 1.0;

        /// <summary>
        /// Any non-null Tag counts as an attribute, including an empty string.
        /// </summary>
        public bool IsAttribute => Tag != null;

        // Anchor of the text block in file coords (y down), derived from justify (0..1 fractions in x and y).
        public (double fx, double fy) Anchor()
        {
            // For example, Justify 2 gives fx 0.5 and fy 1.0, Justify 7 gives fx 0.0 and fy 0.0,
            // and Justify 11 gives fx 0.5 and fy 0.0, since only 1 to 6 set fy.
            double fx = Justify == 1 || Justify == 4 || Justify == 7 || Justify == 10 ? 0.0
                    : (Justify == 3 || Justify == 6 || Justify == 9 || Justify == 12 ? 1.0 : 0.5);
            double fy = Justify >= 1 && Justify <= 3 ? 1.0 : (Justify >= 4 && Justify <= 6 ? 0.5 : 0.0);
            // Without this override, Justify 0 would fall through to fx 0.5.
            if (Justify == 0) { fx = 0.0; fy = 0.0; }
            return (fx, fy);
        }
    }

    public sealed class SignDef
    {
        public string Number { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>
        /// Parses the text before the first dot, so "12.3" gives 12. It throws when Number is null
        /// or that prefix is not an integer.
        /// </summary>
        public int Group => int.Parse(Number.Split('.')[0], System.Globalization.CultureInfo.InvariantCulture);
        public SignShape Shape { get; internal set; }
        public SignSize[] Sizes { get; internal set; }
        public List<SignRegion> Content { get; internal set; } = new List<SignRegion>();
        public List<SignText> Texts { get; internal set; } = new List<SignText>();
        public double RefW { get; internal set; }
        public double RefH { get; internal set; }
        public List<(double X, double Y)> TracedOutline { get; internal set; }

        public override string ToString() => Number + " " + Name;
    }

    public sealed class SignPicture
    {
        public Contour Outer;
        public double Width;
        public double Height;
        public List<(SignColor Color, List<Contour> Contours)> Layers = new List<(SignColor, List<Contour>)>();
        public List<SignText> Texts = new List<SignText>();
    }
}
