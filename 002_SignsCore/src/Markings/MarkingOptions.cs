namespace Signs.Core.Markings
{
    /// <summary>Линия для построения: положение, ширина и начертание</summary>
    public sealed class MarkingLine
    {
        public double Offset;
        public double Width;
        /// <summary>Начертание по положению.</summary>
        public DashPattern Pattern;
        /// <summary>Прерывистая линия начинается с промежутка.</summary>
        public bool StartWithGap;
        /// <summary>Сдвиг начала штриха, м.</summary>
        public double Shift;
    }

    /// <summary>Параметры нанесения линии по выбранному образцу</summary>
    public sealed class MarkingOptions
    {
        public MarkStatus Status;
        public LinearMarking Marking;
        /// <summary>Ширина линии, м.</summary>
        public double Width;
        /// <summary>
        /// The solid line is on the left unless set otherwise.
        /// </summary>
        public bool SolidOnLeft = true;
        /// <summary>Начертание.</summary>
        public DashPattern Pattern;
        /// <summary>Краска разметки.</summary>
        public MarkingColor Color;
        /// <summary>Расстояние между штрихами, м.</summary>
        public double? Spacing;
    }
}
