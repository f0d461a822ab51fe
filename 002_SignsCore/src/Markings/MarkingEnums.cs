namespace Signs.Core.Markings;

/// <summary>Цвет разметки; белый — если цвет не задан.</summary>
public enum MarkingColor { White, Yellow, Blue }

/// <summary>Раскладка линий линейной разметки.</summary>
public enum LineLayout { Single, Double, Pair, Checker }

/// <summary>Статус разметки; по умолчанию проектируемая.</summary>
public enum MarkStatus { Project, Existing, Temporary }

/// <summary>Способ построения нелинейной разметки.</summary>
public enum PlaceMode { Symbol, Row, Crossing, Contour }
