namespace Signs.Core.Signs;

/// <summary>Форма знака.</summary>
public enum SignShape { TriangleUp, TriangleDown, Circle, CircleRing, Octagon, Square, Rhomb, RectV, RectH, Traced }

/// <summary>Цвета полей и надписей знака.</summary>
public enum SignColor { White, Black, Red, Blue, Yellow, Green, Brown, Orange, Gray, Transparent }
