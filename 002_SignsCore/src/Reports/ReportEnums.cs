namespace Signs.Core.Reports;

/// <summary>Группа разметки в ведомости: сплошные линии, прерывистые, сложная (штучная и площадная).</summary>
public enum MarkGroup { Solid, Dashed, Complex }
