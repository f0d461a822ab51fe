/*
 * Maps each road-sign number to a shape, a list of standard sizes and a name. It also loads
 * per-sign drawing data from an embedded text resource and turns a sign definition plus a chosen
 * size into a SignPicture in millimetres. Build fills the private shape/size/name table during
 * static initialization. Parse reads the resource line by line, keeps only the signs that table
 * knows, and copies shape, sizes and name from Describe into each SignDef; All loads and sorts
 * that list once and caches it. Picture scales the stored content and texts from the sign's
 * reference width to the requested size, adds the outline, the red band of triangles and ringed
 * circles and an optional yellow field, and then measures the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Signs.Core.Signs
{
    /// <summary>
    /// Каталог знаков: форма, набор размеров и название каждого знака,
    /// а также геометрия и тексты из встроенного ресурса signs.txt.
    /// </summary>
    public static class SignCatalog
    {
        /// <summary>
        /// Fixed 10 mm inset from the outer edge of a ringed circle to the start of its red band.
        /// YellowField uses the same value, so the yellow disc lines up with that band.
        /// </summary>
        public const double EdgeNarrow = 10;
        /// <summary>
        /// Fixed 10 mm inset of a triangle's inner contour from its corners polygon. It is also the
        /// corner radius of the field and is subtracted from the outer radius to get the inner
        /// contour's radius.
        /// </summary>
        public const double TriangleInnerRadius = 10;
        /// <summary>
        /// Red band width of a triangle as a fraction of side a (a/16). For a = 900 the band is
        /// 56.25 mm, so the field sits 66.25 mm inside the corners polygon.
        /// </summary>
        public const double TriangleBand = 0.0625;
        /// <summary>
        /// Red ring width of a circle as a fraction of its diameter (W/12). For W = 700 the ring is
        /// about 58.33 mm wide.
        /// </summary>
        public const double CircleBand = 0.08333333333333333;

        /// <summary>
        /// Cache for All. It stays null until the first read; after that the same sorted list is
        /// returned.
        /// </summary>
        private static List<SignDef> _all;

        /// <summary>Знаки из встроенного ресурса, упорядоченные по номеру.</summary>
        public static IReadOnlyList<SignDef> All
        {
            get
            {
                // Reads the field once into a local, so the null check and the return see the same
                // reference.
                var d = _all;
                if (d == null)
                {
                    // Load parses the embedded resource. Ordinal comparison of padded keys puts
                    // "1.10" (001.010) after "1.9" (001.009), which plain string order would
                    // reverse.
                    d = Load().OrderBy(s => SortKey(s.Number), StringComparer.Ordinal).ToList();
                    _all = d;
                }
                return d;
            }
        }

        /// <summary>
        /// Ключ сортировки номера знака: числовые части приводятся к трём
        /// знакам («6.9.3» → «006.009.003»), текстовые остаются как есть.
        /// </summary>
        public static string SortKey(string number)
        {
            return string.Join(".", number.Split('.').Select(p =>
                int.TryParse(p, out int n) ? n.ToString("D3", CultureInfo.InvariantCulture) : p));
        }

        /// <summary>Знак по номеру, например "3.24".</summary>
        public static SignDef Find(string number)
        {
            // Exact match against the numbers loaded from the resource. A number that is in the
            // size table but absent from the resource returns null.
            return All.FirstOrDefault(s => s.Number == number);
        }

        /// <summary>Стороны треугольных знаков по типоразмерам (мм).</summary>
        private static readonly double[] TriA = { 700, 900, 1200 };
        /// <summary>
        /// Adds a fourth side, size IV, used only for the signs listed in Four.
        /// </summary>
        private static readonly double[] TriA4 = { 700, 900, 1200, 1500 };
        /// <summary>
        /// Size names by position. Tri and Sizes index into this array, so no sign can have more
        /// than four sizes.
        /// </summary>
        private static readonly string[] Roman = { "I", "II", "III", "IV" };

        /// <summary>Размеры треугольника: сторона a, высота a·√3/2.</summary>
        private static SignSize[] Tri(bool four)
        {
            // The four-size table is used only when the caller passes true.
            double[] a = four ? TriA4 : TriA;
            // Each side becomes one size named by its index, with height a·√3/2 (a = 900 gives
            // about 779.4 mm) and 45 as the last value.
            return a.Select((v, i) => new SignSize(Roman[i], v, v * Math.Sqrt(3) / 2, 45)).ToArray();
        }

        /// <summary>Размеры по списку: ширина×высота для римских цифр по порядку.</summary>
        private static SignSize[] Sizes(string first, params (double W, double H)[] s)
        {
            // Offset of the first size's name: Sizes("II", (700, 700), (900, 900)) yields II =
            // 700×700 and III = 900×900. The name must be one of I–IV, and the offset plus the
            // pair count must not exceed four; otherwise Roman indexing throws.
            int i0 = Array.IndexOf(Roman, first);
            return s.Select((x, i) => new SignSize(Roman[i0 + i], x.W, x.H, 45)).ToArray();
        }

        /// <summary>Форма, набор размеров и название каждого знака.</summary>
        private static Dictionary<string, (SignShape, Func<SignSize[]>, string)> Build()
        {
            // Each entry stores a size factory rather than an array, so Describe builds a fresh
            // array on every call. Entries are assigned through the indexer, so a later entry for
            // the same number replaces an earlier one.
            var d = new Dictionary<string, (SignShape, Func<SignSize[]>, string)>();

            // Предупреждающие: треугольник.
            void tri(string n, string name) => d[n] = (SignShape.TriangleUp, () => Tri(Four.Contains(n)), name);
            tri("1.1", "Железнодорожный переезд со шлагбаумом");
            tri("1.2", "Железнодорожный переезд без шлагбаума");
            // Traced signs take their outline from the O line of the resource. This single size
            // has width 1182.5, height 0 and last value 0.
            d["1.3.1"] = (SignShape.Traced, () => new[] { new SignSize("—", 1182.5, 0, 0) }, "Однопутная железная дорога");
            d["1.3.2"] = (SignShape.Traced, () => new[] { new SignSize("—", 1182.5, 0, 0) }, "Многопутная железная дорога");
            // Six vertical rectangles sharing one name and the three sizes I–III.
            foreach (string n in new[] { "1.4.1", "1.4.2", "1.4.3", "1.4.4", "1.4.5", "1.4.6" })
                d[n] = (SignShape.RectV, () => Sizes("I", (300, 600), (350, 700), (450, 900)), "Приближение к железнодорожному переезду");
            tri("1.5", "Пересечение с трамвайной линией");
            tri("1.6", "Пересечение равнозначных дорог");
            tri("1.7", "Пересечение с круговым движением");
            tri("1.8", "Светофорное регулирование");
            tri("1.9", "Разводной мост");
            tri("1.10", "Выезд на набережную");
            tri("1.11.1", "Опасный поворот");
            tri("1.11.2", "Опасный поворот");
            tri("1.12.1", "Опасные повороты");
            tri("1.12.2", "Опасные повороты");
            tri("1.13", "Крутой спуск");
            tri("1.14", "Крутой подъем");
            tri("1.15", "Скользкая дорога");
            tri("1.16", "Неровная дорога");
            tri("1.17", "Искусственная неровность");
            tri("1.18", "Выброс гравия");
            tri("1.19", "Опасная обочина");
            tri("1.20.1", "Сужение дороги");
            tri("1.20.2", "Сужение дороги");
            tri("1.20.3", "Сужение дороги");
            tri("1.21", "Двустороннее движение");
            tri("1.22", "Пешеходный переход");
            tri("1.23", "Дети");
            tri("1.24", "Пересечение с велосипедной дорожкой или велопешеходной дорожкой");
            tri("1.25", "Дорожные работы");
            tri("1.26", "Перегон скота");
            tri("1.27", "Дикие животные");
            tri("1.28", "Падение камней");
            tri("1.29", "Боковой ветер");
            tri("1.30", "Низколетящие самолеты");
            tri("1.31", "Тоннель");
            tri("1.32", "Затор");
            tri("1.33", "Прочие опасности");
            tri("1.35", "Участок перекрестка");

            // Приоритетные: ромб и знаки 2.4–2.7.
            d["2.1"] = (SignShape.Rhomb, () => Sizes("I", (600, 600), (700, 700), (900, 900)), "Главная дорога");
            d["2.2"] = (SignShape.Rhomb, () => Sizes("I", (600, 600), (700, 700), (900, 900)), "Конец главной дороги");
            tri("2.3.1", "Пересечение со второстепенной дорогой");
            foreach (string n in new[] { "2.3.2", "2.3.3", "2.3.4", "2.3.5", "2.3.6", "2.3.7" }) tri(n, "Примыкание второстепенной дороги");
            // Inverted triangle, always with the three-size set, because Four is not consulted
            // here.
            d["2.4"] = (SignShape.TriangleDown, () => Tri(false), "Уступите дорогу");
            // Octagon sizes start at II, so Reference picks the 700 size.
            d["2.5"] = (SignShape.Octagon, () => Sizes("II", (700, 700), (900, 900), (1200, 1200)), "Движение без остановки запрещено");
            d["2.6"] = (SignShape.Circle, () => Sizes("I", (600, 600), (700, 700), (900, 900)), "Преимущество встречного движения");
            d["2.7"] = (SignShape.Square, () => Sizes("I", (600, 600), (700, 700), (900, 900)), "Преимущество перед встречным движением");

            // Запрещающие и прочие ограничения: круг с красной каймой.
            SignSize[] C3() => Sizes("I", (600, 600), (700, 700), (900, 900));
            // Four circle sizes, I–IV, for signs that also need the largest circle.
            SignSize[] C4() => Sizes("I", (600, 600), (700, 700), (900, 900), (1200, 1200));
            // Ringed circles: Picture adds a red band inside the outline. Circles registered
            // through white get no band.
            void red(string n, string name, Func<SignSize[]> sz = null) => d[n] = (SignShape.CircleRing, sz ?? C3, name);
            void white(string n, string name, Func<SignSize[]> sz = null) => d[n] = (SignShape.Circle, sz ?? C3, name);
            white("3.1", "Въезд запрещен");
            red("3.2", "Движение запрещено");
            red("3.3", "Движение механических транспортных средств запрещено");
            red("3.4", "Движение грузовых автомобилей запрещено");
            red("3.5", "Движение мотоциклов запрещено");
            red("3.6", "Движение тракторов запрещено");
            red("3.7", "Движение с прицепом запрещено");
            red("3.8", "Движение гужевых повозок запрещено");
            red("3.9", "Движение на велосипедах запрещено");
            // Only size II.
            red("3.10", "Движение пешеходов запрещено", () => Sizes("II", (700, 700)));
            red("3.11", "Ограничение массы");
            red("3.12", "Ограничение массы, приходящейся на ось транспортного средства");
            red("3.13", "Ограничение высоты");
            red("3.14", "Ограничение ширины");
            red("3.15", "Ограничение длины");
            red("3.16", "Ограничение минимальной дистанции");
            red("3.17.1", "Таможня", () => Sizes("II", (700, 700), (900, 900)));
            red("3.17.2", "Опасность", () => Sizes("II", (700, 700), (900, 900)));
            red("3.17.3", "Контроль", () => Sizes("II", (700, 700), (900, 900)));
            // A single size II, used by several path signs below.
            SignSize[] C2() => Sizes("II", (700, 700));
            red("3.18.1", "Поворот направо запрещен");
            red("3.18.2", "Поворот налево запрещен");
            red("3.19", "Разворот запрещен");
            red("3.20", "Обгон запрещен", C4);
            white("3.21", "Конец запрещения обгона");
            red("3.22", "Обгон грузовым автомобилям запрещен");
            white("3.23", "Конец запрещения обгона грузовым автомобилям");
            red("3.24", "Ограничение максимальной скорости", C4);
            white("3.25", "Конец ограничения максимальной скорости");
            red("3.26", "Подача звукового сигнала запрещена");
            red("3.27", "Остановка запрещена");
            red("3.28", "Стоянка запрещена");
            red("3.29", "Стоянка запрещена по нечетным числам месяца");
            red("3.30", "Стоянка запрещена по четным числам месяца");
            white("3.31", "Конец зоны всех ограничений");
            red("3.32", "Движение транспортных средств с опасными грузами запрещено");
            red("3.33", "Движение транспортных средств со взрывчатыми и легковоспламеняющимися грузами запрещено");
            red("3.34", "Движение автобусов запрещено");
            red("3.35", "Движение на средствах индивидуальной мобильности запрещено");

            // Предписывающие: круг.
            foreach (var (n, name) in new[]{("4.1.1","Движение прямо"),("4.1.2","Движение направо"),("4.1.3","Движение налево"),
                ("4.1.4","Движение прямо или направо"),("4.1.5","Движение прямо или налево"),("4.1.6","Движение направо или налево"),
                ("4.2.1","Объезд препятствия справа"),("4.2.2","Объезд препятствия слева"),("4.2.3","Объезд препятствия справа или слева"),("4.3","Круговое движение")})
                white(n, name);
            // Cycle and pedestrian path signs use only size II.
            white("4.4.1", "Велосипедная дорожка", C2);
            white("4.4.2", "Конец велосипедной дорожки", C2);
            white("4.5.1", "Пешеходная дорожка", C2);
            white("4.5.2", "Пешеходная и велосипедная дорожка с совмещенным движением", C2);
            white("4.5.3", "Конец пешеходной и велосипедной дорожки с совмещенным движением", C2);
            white("4.5.4", "Пешеходная и велосипедная дорожка с разделением движения", C2);
            white("4.5.5", "Пешеходная и велосипедная дорожка с разделением движения", C2);
            white("4.5.6", "Конец пешеходной и велосипедной дорожки с разделением движения", C2);
            white("4.5.7", "Конец пешеходной и велосипедной дорожки с разделением движения", C2);
            // Two sizes, II and III.
            white("4.6", "Ограничение минимальной скорости", () => Sizes("II", (700, 700), (900, 900)));
            white("4.7", "Конец ограничения минимальной скорости", () => Sizes("II", (700, 700), (900, 900)));
            // Shared size sets. Sq3, Sq23 and Sq12 are squares; H23 and Hb23 are wide rectangles
            // at II–III; P3 and P4 are plates twice as wide as high at I–III and I–IV; Pv3 is the
            // same turned upright; Pk3 plates are about 3:2; V1 is one vertical 600×900 size.
            SignSize[] Sq3() => Sizes("I", (600, 600), (700, 700), (900, 900));
            SignSize[] Sq23() => Sizes("II", (700, 700), (900, 900));
            SignSize[] Sq12() => Sizes("I", (600, 600), (700, 700));
            SignSize[] V1() => Sizes("I", (600, 900));
            SignSize[] H23() => Sizes("II", (1050, 350), (1350, 450));
            SignSize[] Hb23() => Sizes("II", (1400, 700), (1800, 900));
            SignSize[] P3() => Sizes("I", (600, 300), (700, 350), (900, 450));
            SignSize[] P4() => Sizes("I", (600, 300), (700, 350), (900, 450), (1200, 600));
            SignSize[] Pv3() => Sizes("I", (300, 600), (350, 700), (450, 900));
            SignSize[] Pk3() => Sizes("I", (600, 400), (700, 467), (900, 600));
            // All three numbers share one vertical 600×900 size.
            foreach (string n in new[] { "4.8.1", "4.8.2", "4.8.3" })
                d[n] = (SignShape.RectV, () => Sizes("I", (600, 900)), "Направление движения транспортных средств с опасными грузами");

            // Информационные и дополнительные: прямоугольник, квадрат.
            SignShape sq = SignShape.Square, rv = SignShape.RectV, rh = SignShape.RectH;
            // Unlike red and white, info takes the shape and the size factory explicitly and has
            // no default sizes.
            void info(string n, SignShape sh, Func<SignSize[]> sz, string name) => d[n] = (sh, sz, name);
            // Only size III, 900×1350.
            info("5.1", rv, () => Sizes("III", (900, 1350)), "Автомагистраль");
            info("5.2", rv, () => Sizes("III", (900, 1350)), "Конец автомагистрали");
            info("5.3", rv, () => Sizes("III", (900, 1350)), "Дорога для автомобилей");
            info("5.4", rv, () => Sizes("III", (900, 1350)), "Конец дороги для автомобилей");
            info("5.5", sq, Sq3, "Дорога с односторонним движением");
            info("5.6", sq, Sq3, "Конец дороги с односторонним движением");
            info("5.7.1", rh, H23, "Выезд на дорогу с односторонним движением");
            info("5.7.2", rh, H23, "Выезд на дорогу с односторонним движением");
            info("5.8", sq, Sq23, "Реверсивное движение");
            info("5.9", sq, Sq23, "Конец реверсивного движения");
            info("5.10", sq, Sq23, "Выезд на дорогу с реверсивным движением");
            info("5.11.1", sq, Sq23, "Дорога с полосой для маршрутных транспортных средств");
            info("5.11.2", sq, Sq23, "Дорога с полосой для велосипедистов");
            info("5.12.1", sq, Sq23, "Конец дороги с полосой для маршрутных транспортных средств");
            info("5.12.2", sq, Sq23, "Конец дороги с полосой для велосипедистов");
            info("5.13.1", sq, Sq23, "Выезд на дорогу с полосой для маршрутных транспортных средств");
            info("5.13.2", sq, Sq23, "Выезд на дорогу с полосой для маршрутных транспортных средств");
            info("5.13.3", sq, Sq23, "Выезд на дорогу с полосой для велосипедистов");
            info("5.13.4", sq, Sq23, "Выезд на дорогу с полосой для велосипедистов");
            info("5.14.1", sq, Sq23, "Полоса для маршрутных транспортных средств");
            info("5.14.2", sq, Sq23, "Полоса для велосипедистов");
            info("5.14.3", sq, Sq23, "Конец полосы для маршрутных транспортных средств");
            info("5.14.4", sq, Sq23, "Конец полосы для велосипедистов");
            info("5.15.1", rh, Hb23, "Направления движения по полосам");
            info("5.15.2", sq, Sq23, "Направления движения по полосе");
            info("5.15.3", sq, Sq23, "Начало полосы");
            info("5.15.4", sq, Sq23, "Начало полосы");
            info("5.15.5", sq, Sq23, "Конец полосы");
            info("5.15.6", sq, Sq23, "Конец полосы");
            info("5.15.7", rh, Hb23, "Направление движения по полосам");
            info("5.15.8", rh, Hb23, "Число полос");
            info("5.15.9", sq, Sq23, "Ограничения скорости по полосам");
            info("5.16", rv, V1, "Место остановки автобуса и (или) троллейбуса");
            info("5.17", rv, V1, "Место остановки трамвая");
            info("5.18", rv, V1, "Место стоянки легковых такси");
            info("5.19.1", sq, Sq3, "Пешеходный переход");
            info("5.19.2", sq, Sq3, "Пешеходный переход");
            info("5.20", sq, Sq3, "Искусственная неровность");
            info("5.21", rv, V1, "Жилая зона");
            info("5.22", rv, V1, "Конец жилой зоны");
            info("5.23.2", rh, H23, "Начало населенного пункта");
            info("5.24.2", rh, H23, "Конец населенного пункта");
            info("5.27", rv, V1, "Зона с ограничением стоянки");
            info("5.28", rv, V1, "Конец зоны с ограничением стоянки");
            info("5.29", rv, V1, "Зона регулируемой стоянки");
            info("5.30", rv, V1, "Конец зоны регулируемой стоянки");
            info("5.31", rv, V1, "Зона с ограничением максимальной скорости");
            info("5.32", rv, V1, "Конец зоны с ограничением максимальной скорости");
            info("5.33", rv, V1, "Пешеходная зона");
            info("5.34", rv, V1, "Конец пешеходной зоны");
            info("5.35", rv, V1, "Зона с ограничением экологического класса механических транспортных средств");
            info("5.36", rv, V1, "Конец зоны с ограничением экологического класса механических транспортных средств");
            info("5.37", rv, V1, "Зона с ограничением экологического класса по видам транспортных средств");
            info("5.38", rv, V1, "Конец зоны с ограничением экологического класса по видам транспортных средств");
            info("5.39", rv, V1, "Велосипедная зона");
            info("5.40", rv, V1, "Конец велосипедной зоны");
            info("5.41", rv, V1, "Зона с ограничением остановки");
            info("5.42", rv, V1, "Конец зоны с ограничением остановки");
            // Only size IV.
            info("6.1", rv, () => Sizes("IV", (1500, 2250)), "Общие ограничения максимальной скорости");
            info("6.2", sq, Sq3, "Рекомендуемая скорость");
            info("6.2.1", rv, V1, "Рекомендуемая скорость при проезде искусственной неровности");
            info("6.3.1", sq, Sq23, "Место для разворота");
            info("6.3.2", sq, Sq23, "Зона для разворота");
            info("6.4", sq, Sq3, "Парковка (парковочное место)");
            info("6.5", sq, Sq12, "Полоса для аварийной остановки");
            info("6.6", sq, Sq12, "Подземный пешеходный переход");
            info("6.7", sq, Sq12, "Надземный пешеходный переход");
            info("6.8.1", sq, Sq3, "Тупик");
            info("6.8.2", sq, Sq3, "Тупик");
            info("6.8.3", sq, Sq3, "Тупик");
            // A single size named "—". Because no size is named II, Reference falls back to this
            // first element.
            info("6.9.3", sq, () => new[] { new SignSize("—", 1200, 1200, 45) }, "Схема движения");
            // Sizes II and III, smaller than the other plates.
            info("6.13", rh, () => Sizes("II", (300, 200), (450, 350)), "Километровый знак");
            info("6.14.1", rh, () => Sizes("II", (700, 350)), "Номер маршрута");
            info("6.14.2", rh, H23, "Номер маршрута");
            info("6.15.1", rh, H23, "Направление движения для грузовых автомобилей");
            info("6.15.2", rh, H23, "Направление движения для грузовых автомобилей");
            info("6.15.3", rh, H23, "Направление движения для грузовых автомобилей");
            info("6.16", rh, H23, "Стоп-линия");
            info("6.16.1", rv, () => Sizes("I", (250, 600), (300, 700)), "Стоп-линия");
            info("6.18.1", rh, H23, "Направление объезда");
            info("6.18.2", rh, H23, "Направление объезда");
            info("6.18.3", rh, H23, "Направление объезда");
            info("6.19.1", rv, () => Sizes("IV", (1500, 2000)), "Предварительный указатель перестроения на другую проезжую часть");
            info("6.19.2", rv, () => Sizes("IV", (1500, 2000)), "Предварительный указатель перестроения на другую проезжую часть");
            info("6.20.1", sq, Sq12, "Аварийный выход");
            info("6.20.2", sq, Sq12, "Аварийный выход");
            info("6.21.1", rh, () => Sizes("II", (1050, 350)), "Направление движения к аварийному выходу");
            info("6.21.2", rh, () => Sizes("II", (1050, 350)), "Направление движения к аварийному выходу");
            info("6.22", rh, P3, "Фотовидеофиксация");
            // Every service sign in this list is a vertical rectangle in sizes II and III.
            foreach (var (n, name) in new[]{("7.1","Пункт медицинской помощи"),("7.2","Больница"),("7.3","Автозаправочная станция"),
                ("7.4","Техническое обслуживание автомобилей"),("7.5","Мойка автомобилей"),("7.6","Телефон"),("7.7","Пункт питания"),
                ("7.8","Питьевая вода"),("7.9","Гостиница или мотель"),("7.10","Кемпинг"),("7.11","Место отдыха"),("7.12","Пост дорожно-патрульной службы"),
                ("7.13","Полиция"),("7.14.1","Пункт таможенного контроля"),("7.14.2","Пункт транспортного контроля"),
                ("7.15","Зона приема радиостанции, передающей информацию о дорожном движении"),("7.16","Зона радиосвязи с аварийными службами"),
                ("7.17","Бассейн или пляж"),("7.18","Туалет"),("7.19","Телефон экстренной связи"),("7.20","Огнетушитель"),
                ("7.21","Автозаправочная станция с возможностью зарядки электромобилей")})
                info(n, rv, () => Sizes("II", (700, 1050), (900, 1350)), name);
            // 8.1.1 uses the four-size plate set, while most other 8.x plates use three.
            info("8.1.1", rh, P4, "Расстояние до объекта");
            info("8.1.2", sq, Sq23, "Расстояние до объекта");
            info("8.1.3", rh, P3, "Расстояние до объекта");
            info("8.1.4", rh, P3, "Расстояние до объекта");
            info("8.2.1", rh, P4, "Зона действия");
            info("8.2.2", rv, Pv3, "Зона действия");
            info("8.2.3", rv, Pv3, "Зона действия");
            info("8.2.4", rv, Pv3, "Зона действия");
            info("8.2.5", rh, P3, "Зона действия");
            info("8.2.6", rh, P3, "Зона действия");
            foreach (string n in new[] { "8.3.1", "8.3.2", "8.3.3", "8.3.4", "8.3.5" })
                info(n, rh, P3, "Направления действия");
            foreach (string n in new[] { "8.4.1", "8.4.2", "8.4.3.1", "8.4.3.2", "8.4.3.3", "8.4.4", "8.4.5", "8.4.6", "8.4.7.1", "8.4.7.2", "8.4.8" })
                info(n, rh, P3, "Вид транспортного средства");
            // These plates use Pk3, which is taller relative to width than P3.
            foreach (string n in new[] { "8.4.9", "8.4.10", "8.4.11", "8.4.12", "8.4.13", "8.4.14", "8.4.15", "8.4.16" })
                info(n, rh, Pk3, "Кроме вида транспортного средства");
            info("8.5.1", rh, P3, "Субботние, воскресные и праздничные дни");
            info("8.5.2", rh, P3, "Рабочие дни");
            info("8.5.3", rh, P3, "Дни недели");
            info("8.5.4", rh, P3, "Время действия");
            info("8.5.5", rh, P3, "Время действия");
            info("8.5.6", rh, P3, "Время действия");
            info("8.5.7", rh, P3, "Время действия");
            info("8.5.8", rh, P3, "Месяцы действия");
            foreach (string n in new[] { "8.6.1", "8.6.2", "8.6.3", "8.6.4", "8.6.5", "8.6.6", "8.6.7", "8.6.8", "8.6.9" })
                info(n, rh, P3, "Способ постановки транспортного средства на стоянку");
            info("8.7", rh, P3, "Стоянка с неработающим двигателем");
            info("8.8", rh, P3, "Платные услуги");
            info("8.9.1", rh, P3, "Ограничение продолжительности стоянки");
            info("8.9.2", rh, P3, "Стоянка только для владельцев парковочных разрешений");
            info("8.9.3", rh, P3, "Стоянка только транспортных средств дипломатического корпуса");
            info("8.10", rh, P3, "Место для осмотра автомобилей");
            info("8.11", rh, P3, "Ограничение разрешенной максимальной массы");
            info("8.12", rh, P4, "Опасная обочина");
            info("8.13", sq, Sq3, "Направление главной дороги");
            info("8.14", rh, P3, "Полоса движения");
            info("8.15", rh, P3, "Слепые пешеходы");
            info("8.15.1", rh, P3, "Глухие пешеходы");
            info("8.16.1", rh, P3, "Влажное покрытие");
            info("8.16.2", rh, P3, "Влажное, заснеженное (обледенелое) покрытие");
            info("8.17", rh, P3, "Инвалиды");
            info("8.18", rh, P3, "Кроме инвалидов");
            info("8.19", rh, P3, "Класс опасного груза");
            info("8.20.1", rh, P3, "Тип тележки транспортного средства");
            info("8.20.2", rh, P3, "Тип тележки транспортного средства");
            info("8.21.1", rh, P3, "Вид маршрутного транспортного средства");
            info("8.21.2", rh, P3, "Вид маршрутного транспортного средства");
            info("8.21.3", rh, P3, "Вид маршрутного транспортного средства");
            // A single tall size II, 500×1700.
            foreach (string n in new[] { "8.22.1", "8.22.2", "8.22.3" })
                info(n, rv, () => Sizes("II", (500, 1700)), "Препятствие");
            info("8.23", rh, P3, "Фотовидеофиксация");
            info("8.24", rh, P3, "Работает эвакуатор");
            info("8.25", rh, P3, "Экологический класс транспортного средства");
            info("8.26", rh, P3, "Зарядка электромобилей");
            info("8.27", rh, P3, "Без пропуска");

            // The returned table becomes Defs and is built once, during static initialization.
            return d;
        }

        /// <summary>
        /// Every number in the size table, in dictionary order, including numbers the resource has
        /// no drawing for.
        /// </summary>
        public static IEnumerable<string> Numbers => Defs.Keys;

        /// <summary>
        /// Returns null for an unknown number. Otherwise it invokes the size factory, so each call
        /// gets a new array. Parse relies on the null result to drop resource entries it has no
        /// shape for.
        /// </summary>
        public static (SignShape Shape, SignSize[] Sizes, string Name)? Describe(string number)
        {
            return Defs.TryGetValue(number, out var d) ? (d.Shape, d.Sizes(), d.Name) : null;
        }

        /// <summary>Контрольный размер: тот, что II, либо первый.</summary>
        public static SignSize Reference(SignSize[] sizes)
        {
            // Prefers the size named II and otherwise takes the first. An empty array throws at
            // sizes[0].
            return sizes.FirstOrDefault(s => s.Name == "II") ?? sizes[0];
        }

        /// <summary>
        /// Вершины равностороннего треугольника со стороной a, в миллиметрах:
        /// нижняя точка на оси Y у начала координат.
        /// Треугольник обращённый — вершиной вниз, иначе вершиной вверх.
        /// </summary>
        public static List<(double X, double Y)> TriangleCorners(double a, bool down)
        {
            // Equilateral height: a = 700 gives about 606.2 mm.
            double h = a * Math.Sqrt(3) / 2;
            // Inverted: apex at the origin and top edge at y = h. Upright: base on y = 0 from −a/2
            // to a/2 and apex at (0, h). Both are centred on x = 0 with the lowest point at y = 0,
            // like the other shapes in Outline.
            return down
                ? new List<(double, double)> { (0, 0), (a / 2, h), (-a / 2, h) }
                : new List<(double, double)> { (-a / 2, 0), (a / 2, 0), (0, h) };
        }

        /// <summary>
        /// Треугольник: внешний контур, внутренний контур (отступ 10 мм)
        /// и поле (отступ 10 мм + a/16).
        /// </summary>
        public static (Contour Outer, Contour Inner, Contour Field) Triangle(double a, double r, bool down)
        {
            // One corners polygon feeds all three contours, so they stay concentric.
            var c = TriangleCorners(a, down);
            // a = 900 gives a 56.25 mm band.
            double band = a * TriangleBand;
            // Outer uses radius r. Inner is inset 10 mm with radius r − 10, clamped at zero. Field
            // is inset 10 mm plus the band, with a fixed 10 mm radius. Picture paints the red band
            // from the Inner and Field pair.
            return (SignGeometry.Rounded(c, r),
                    SignGeometry.Rounded(SignGeometry.Inset(c, TriangleInnerRadius), Math.Max(0, r - TriangleInnerRadius)),
                    SignGeometry.Rounded(SignGeometry.Inset(c, TriangleInnerRadius + band), TriangleInnerRadius));
        }

        /// <summary>
        /// Outer contour for a shape at size s, in millimetres, with its lowest point at y = 0. The
        /// named shapes are centred on x = 0. traced is read only by the default branch.
        /// </summary>
        public static Contour Outline(SignShape shape, SignSize s, List<(double X, double Y)> traced = null)
        {
            switch (shape)
            {
                // The triangle side is s.W; s.H plays no part in the outline.
                case SignShape.TriangleUp:
                    return SignCatalog.Triangle(s.W, s.R, false).Outer;
                case SignShape.TriangleDown:
                    return SignCatalog.Triangle(s.W, s.R, true).Outer;
                // Circle centred at (0, W/2) with radius W/2, spanning y from 0 to W; H is not
                // used.
                case SignShape.Circle:
                case SignShape.CircleRing:
                    return SignGeometry.Circle(0, s.W / 2, s.W / 2);
                // Axis-aligned W×H rectangle with corner radius R, resting on y = 0.
                case SignShape.Square:
                case SignShape.RectV:
                case SignShape.RectH:
                    return SignGeometry.Rounded(new List<(double, double)>
                        { (-s.W / 2, 0), (s.W / 2, 0), (s.W / 2, s.H), (-s.W / 2, s.H) }, s.R);
                case SignShape.Rhomb:
                {
                    // Half-diagonal a = W/√2 makes each side W long. W = 700 gives a ≈ 495, so the
                    // rhomb is about 990 mm tall and wide.
                    double a = s.W / Math.Sqrt(2);
                    return SignGeometry.Rounded(new List<(double, double)>
                        { (0, 0), (a, a), (0, 2 * a), (-a, a) }, s.R);
                }
                case SignShape.Octagon:
                {
                    // The circumradius is chosen so that the distance across flats equals W: W =
                    // 900 gives R ≈ 487.1.
                    double R = s.W / 2 / Math.Cos(22.5 * Math.PI / 180);
                    var ring = Enumerable.Range(0, 8).Select(i =>
                    {
                        // Starting at −67.5° and stepping 45° puts flat edges at the top, bottom
                        // and sides. The bottom flat lies at y = W/2 − R·cos 22.5° = 0.
                        double t = -67.5 * Math.PI / 180 + i * Math.PI / 4;
                        return (R * Math.Cos(t), s.W / 2 + R * Math.Sin(t));
                    }).ToList();
                    // Radius 0 keeps the octagon's corners sharp whatever s.R is.
                    return SignGeometry.Rounded(ring, 0);
                }
                default:
                    // Traced and any other shape: a polygon taken straight from the given points
                    // with a zero third value, or an empty contour when no points are given.
                    return new Contour(traced == null ? new List<Vertex>() : traced.Select(p => new Vertex(p.X, p.Y, 0)));
            }
        }

        /// <summary>Поле жёлтого фона для временного знака.</summary>
        private static Contour YellowField(SignDef d, SignSize s)
        {
            // Area painted yellow for temporary signs, matched to the inner edge of each shape's
            // border or band.
            switch (d.Shape)
            {
                case SignShape.TriangleUp:
                case SignShape.TriangleDown:
                    // Triangles reuse the field contour exactly.
                    return SignCatalog.Triangle(s.W, s.R, d.Shape == SignShape.TriangleDown).Field;
                case SignShape.Circle:
                case SignShape.CircleRing:
                {
                    double r = s.W / 2;
                    // The radius is 1 mm larger than the inner edge of the red ring drawn in
                    // Picture, so the yellow reaches under the band. W = 700 gives 350 − 10 −
                    // 58.33 + 1 ≈ 282.67 mm.
                    return SignGeometry.Circle(0, r, r - EdgeNarrow - s.W * CircleBand + 1);
                }
                case SignShape.Square:
                case SignShape.RectV:
                case SignShape.RectH:
                {
                    // Fixed 11 mm margin from each edge. The corner radius shrinks by the same
                    // amount and is clamped at zero.
                    double inset = 11;
                    return SignGeometry.Rounded(new List<(double, double)>
                        { (-s.W / 2 + inset, inset), (s.W / 2 - inset, inset), (s.W / 2 - inset, s.H - inset), (-s.W / 2 + inset, s.H - inset) }, Math.Max(0, s.R - inset));
                }
                default:
                    // Rhomb, octagon and traced shapes get no yellow field, and Picture then adds
                    // no yellow layer.
                    return null;
            }
        }

        /// <summary>Полное изображение знака в заданном размере, в миллиметрах.</summary>
        public static SignPicture Picture(SignDef d, SignSize s, bool temporary = false)
        {
            // k scales stored content from the reference width to the requested size. (cx, cy) is
            // the reference point that the mapping moves.
            var p = new SignPicture();
            double k; double cx = 0, cy = 0;
            if (d.Shape == SignShape.TriangleUp || d.Shape == SignShape.TriangleDown)
            {
                bool down = d.Shape == SignShape.TriangleDown;
                // The same triangle is built at the requested side and at the definition's
                // reference side, both with the requested corner radius.
                var sized = SignCatalog.Triangle(s.W, s.R, down);
                var refTri = SignCatalog.Triangle(d.RefW, s.R, down);
                var rb = refTri.Field.Bounds();
                var ib = sized.Field.Bounds();
                // Scales by field widths rather than s.W / RefW: the fixed 10 mm inset does not
                // grow with a, so field width is not proportional to side length.
                k = (ib.MaxX - ib.MinX) / (rb.MaxX - rb.MinX);
                // Content is centred on the field: the reference field's vertical midpoint maps to
                // the target field's midpoint ty, and x stays centred on 0.
                cx = 0; cy = (rb.MinY + rb.MaxY) / 2;
                double ty = (ib.MinY + ib.MaxY) / 2;
                p.Outer = sized.Outer;
                // Point mapping shared by the content loops and the text anchors.
                Func<double, double, (double, double)> f = (x, y) =>
                    ((x - cx) * k, (y - cy) * k + ty);
                foreach (var r in d.Content)
                    p.Layers.Add((r.Color, r.Loops.Select(l => l.Transform(f)).ToList()));
                // Red band as the Inner and Field contour pair, added after all content layers.
                p.Layers.Add((SignColor.Red, new List<Contour> { sized.Inner, sized.Field }));
                // Texts move with the same mapping, and their heights scale by k.
                p.Texts = d.Texts.Select(t => Move(t, f, k)).ToList();
            }
            else
            {
                // Uniform scaling about the origin, which Outline puts at the bottom centre of the
                // named shapes. W = 900 with RefW = 700 gives k ≈ 1.286.
                k = s.W / d.RefW;
                // Traced outlines are scaled from resource units by the same k. Every other shape
                // is drawn fresh at the target size.
                p.Outer = SignCatalog.Outline(d.Shape, s, d.TracedOutline == null ? null :
                    d.TracedOutline.Select(p0 => (p0.X * k, p0.Y * k)).ToList());
                Func<double, double, (double, double)> f = (x, y) => (x * k, y * k);
                foreach (var r in d.Content)
                    p.Layers.Add((r.Color, r.Loops.Select(l => l.Transform(f)).ToList()));
                p.Texts = d.Texts.Select(t => Move(t, f, k)).ToList();
                // Ringed circles get the red band as two concentric circles added after the
                // content. For W = 700 the radii are 340 and about 281.67 mm.
                if (d.Shape == SignShape.CircleRing)
                {
                    double rmm = s.W / 2;
                    p.Layers.Add((SignColor.Red, new List<Contour>
                    {
                        SignGeometry.Circle(0, rmm, rmm - EdgeNarrow),
                        SignGeometry.Circle(0, rmm, rmm - EdgeNarrow - s.W * CircleBand)
                    }));
                }
            }

            // The yellow field appears only when it is requested and the number is listed in
            // YellowAllowed; otherwise the flag has no effect.
            if (temporary && YellowAllowed.Contains(d.Number))
            {
                var f = YellowField(d, s);
                if (f != null)
                    p.Layers.Insert(0, (SignColor.Yellow, new List<Contour> { f }));
            }

            // габарит — по всем контурам, включая выходящие за основной
            var b = p.Outer.Bounds();
            foreach (var l in p.Layers.SelectMany(l => l.Contours))
            {
                var c = l.Bounds();
                // Per-axis union of the two boxes.
                b = (Math.Min(b.MinX, c.MinX), Math.Min(b.MinY, c.MinY), Math.Max(b.MaxX, c.MaxX), Math.Max(b.MaxY, c.MaxY));
            }
            // Width and height are the extents of that union, so content outside the outline
            // counts.
            p.Width = b.MaxX - b.MinX;
            p.Height = b.MaxY - b.MinY;
            return p;
        }

        /// <summary>
        /// Copy of a text with its anchor moved by f and its height scaled by k. Rotation, width
        /// factor, justification, tag and default text are copied unchanged.
        /// </summary>
        private static SignText Move(SignText s, Func<double, double, (double, double)> f, double k)
        {
            var (x, y) = f(s.X, s.Y);
            return new SignText
            {
                Color = s.Color, X = x, Y = y, Height = s.Height * k,
                Rotation = s.Rotation, WidthFactor = s.WidthFactor, Justify = s.Justify,
                Tag = s.Tag, Default = s.Default
            };
        }

        /// <summary>
        /// Returns the signs in file order; All does the sorting.
        /// </summary>
        private static List<SignDef> Load()
        {
            var list = new List<SignDef>();
            // The resource name is fixed. GetManifestResourceStream returns null when the assembly
            // has no resource by that name.
            using (var st = typeof(SignCatalog).GetTypeInfo().Assembly.GetManifestResourceStream("Signs.Core.Data.signs.txt"))
            {
                if (st == null) return list;   // нет ресурса — каталог пуст
                using (var r = new StreamReader(st))
                    list = Parse(r);
            }
            return list;
        }

        /// <summary>
        /// Line-based reader. Each line is split on spaces with empty tokens dropped, and the first
        /// token picks the record type; unknown types are ignored. An S line opens a sign, and the
        /// O, C, L, V and T lines that follow attach to it until the next S.
        /// </summary>
        public static List<SignDef> Parse(TextReader rd)
        {
            var inv = CultureInfo.InvariantCulture;
            var list = new List<SignDef>();
            SignDef cur = null;
            SignRegion reg = null;
            string line;
            while ((line = rd.ReadLine()) != null)
            {
                // Skips empty and one-character lines.
                if (line.Length < 2) continue;
                string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0])
                {
                    case "S":
                        // Shape, sizes and name come from the built-in table, not from the file.
                        // p[2] and p[3] are the reference width and height.
                        var sh = Describe(p[1]);   // p[1] — номер знака
                        // Unknown number: clearing cur drops the lines that follow until the next
                        // S.
                        if (!sh.HasValue) { cur = null; continue; }
                        cur = new SignDef
                        {
                            Number = p[1], Name = sh.Value.Name, Shape = sh.Value.Shape,
                            Sizes = sh.Value.Sizes,
                            RefW = double.Parse(p[2], inv), RefH = double.Parse(p[3], inv)
                        };
                        list.Add(cur);
                        break;
                    case "O":
                        // Outline points as x y pairs. A second O line for the same sign replaces
                        // the first.
                        if (cur != null) cur.TracedOutline = Pts(p, inv);
                        break;
                    case "C":
                        if (cur == null) continue;
                        // Colour by enum member name; Enum.Parse throws on a name SignColor lacks.
                        // Later L and V lines go into this region.
                        reg = new SignRegion { Color = (SignColor)Enum.Parse(typeof(SignColor), p[1]) };
                        cur.Content.Add(reg);
                        break;
                    case "L":
                        if (cur == null || reg == null) continue;
                        // Plain polygon: x y pairs, each vertex with a zero third value.
                        reg.Loops.Add(new Contour(Pts(p, inv).Select(q => new Vertex(q.X, q.Y, 0))));
                        break;
                    case "V":
                        if (cur == null || reg == null) continue;
                        var vs = new List<Vertex>();
                        // Each vertex is a triple: x, y and a third value. A trailing incomplete
                        // triple is ignored.
                        for (int i = 1; i + 2 < p.Length; i += 3)
                            vs.Add(new Vertex(double.Parse(p[i], inv), double.Parse(p[i + 1], inv), double.Parse(p[i + 2], inv)));
                        // A last vertex that repeats the first within 1e-6 is dropped, but only
                        // when more than two vertices were read. "V 0 0 0 10 0 0 0 0 0" leaves two
                        // vertices.
                        if (vs.Count > 2 && Math.Abs(vs[0].X - vs[vs.Count - 1].X) < 1e-6 && Math.Abs(vs[0].Y - vs[vs.Count - 1].Y) < 1e-6)
                            vs.RemoveAt(vs.Count - 1);
                        reg.Loops.Add(new Contour(vs));
                        break;
                    case "T":
                        if (cur == null) continue;
                        // Layout is colour, x, y, height, rotation, justify, width factor, tag and
                        // then optional text. A tag of "-" means none. Remaining tokens are
                        // rejoined with single spaces as the default text, and the text is empty
                        // when there are none.
                        cur.Texts.Add(new SignText
                        {
                            Color = (SignColor)Enum.Parse(typeof(SignColor), p[1]),
                            X = double.Parse(p[2], inv), Y = double.Parse(p[3], inv),
                            Height = double.Parse(p[4], inv), Rotation = double.Parse(p[5], inv),
                            Justify = int.Parse(p[6], inv), WidthFactor = double.Parse(p[7], inv),
                            Tag = p[8] == "-" ? null : p[8],
                            Default = p.Length > 9 ? string.Join(" ", p.Skip(9)) : ""
                        });
                        break;
                }
            }
            // An empty reader gives an empty list.
            return list;
        }

        /// <summary>
        /// Reads x y pairs starting at index 1; a trailing odd value is ignored. Shared by the O
        /// and L lines.
        /// </summary>
        private static List<(double X, double Y)> Pts(string[] p, IFormatProvider inv)
        {
            var r = new List<(double, double)>();
            for (int i = 1; i + 1 < p.Length; i += 2)
                r.Add((double.Parse(p[i], inv), double.Parse(p[i + 1], inv)));
            return r;
        }

        /// <summary>Описания всех знаков: форма, набор размеров, название.</summary>
        private static readonly Dictionary<string, (SignShape Shape, Func<SignSize[]> Sizes, string Name)> Defs = Build();

        /// <summary>Знаки, которым допускается жёлтый фон (временные дорожные работы).</summary>
        public static readonly HashSet<string> YellowAllowed = new HashSet<string>
        {
            "1.8","1.15","1.16","1.18","1.19","1.20.1","1.20.2","1.20.3","1.21","1.33",
            "2.6","3.11","3.12","3.13","3.14","3.15","3.16","3.18.1","3.18.2","3.19","3.20",
            "3.21","3.22","3.23","3.24","3.25","6.22"
        };

        /// <summary>
        /// Warning triangles that get the four-size set I–IV. The tri lambdas in Build read this
        /// set only when sizes are requested.
        /// </summary>
        private static readonly HashSet<string> Four = new HashSet<string>
        {
            "1.8","1.15","1.18","1.19","1.20.1","1.20.2","1.20.3","1.21","1.25"
        };
    }
}
