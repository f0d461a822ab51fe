/*
 * Holds the result of building a marking: coloured regions as Clipper2 double-precision polygons,
 * plus text labels.
 */
namespace Signs.Core.Markings;

using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

/// <summary>Один контур разметки: цвет и многоугольники области определения.</summary>
public sealed class MarkRegion
{
    public MarkingColor Color;
    public PathsD Paths = new PathsD();
}

public sealed class MarkText
{
    public double X, Y, Height;
    public string Tag, Value;
    public double WidthFactor = 1;
}

/// <summary>Результат построения разметки.</summary>
public sealed class MarkGeometry
{
    /// <summary>
    /// Each region's signed Clipper area is made positive before summing, so opposite orientations
    /// of different regions do not cancel.
    /// </summary>
    public double Area => Regions.Sum(r => Math.Abs(Clipper.Area(r.Paths)));
    public List<MarkRegion> Regions = new List<MarkRegion>();
    public List<MarkText> Texts = new List<MarkText>();
}
