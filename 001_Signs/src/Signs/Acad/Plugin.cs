/*
 * Loads the roads plugin into AutoCAD. PluginApp.Initialize prints the loaded version, attaches
 * the marking and post sync handlers, and outside the console host adds four ribbon buttons whose
 * icons are drawn with WPF geometry. Each step has its own try, so one failure is reported on the
 * command line and the rest still run. Commands exposes ZR, ZR_LINK, ZR_SPEC and ZR_SPECUPDATE.
 * The last three check the license first and show any UserException message instead of continuing.
 * PaletteHost keeps one palette set, view and view model in static fields; they are created on the
 * first ZR and re-themed when COLORTHEME changes.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Signs.Acad.Services;
using Exception = System.Exception;

[assembly: ExtensionApplication(typeof(Signs.Acad.PluginApp))]

namespace Signs.Acad
{
    /// <summary>Загрузка сборки: подписка на пересчёт разметки и связи со стойками, кнопки на ленте.</summary>
    public sealed class PluginApp : IExtensionApplication
    {
        public void Initialize()
        {
            // There may be no open drawing at load time, so every message below goes through doc?.
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            try
            {
                // ToString(3) prints major.minor.build, for example "1.4.2". Any failure here only
                // loses the greeting.
                var v = typeof(PluginApp).Assembly.GetName().Version!;
                doc?.Editor.WriteMessage($"\nДорожные знаки и разметка {v.ToString(3)} загружены. Команда: ZR, вкладка PrilaRel");
            }
            catch (Exception)
            {
            }
            // MarkingSync and PostSync are attached in separate try blocks, so a failure in one
            // does not stop the other or the ribbon.
            try
            {
                MarkingSync.AttachAll();
            }
            catch (Exception ex)
            {
                doc?.Editor.WriteMessage($"\nЗнаки и разметка: пересчёт разметки недоступен — {ex.Message}");
            }
            try
            {
                PostSync.AttachAll();
            }
            catch (Exception ex)
            {
                doc?.Editor.WriteMessage($"\nЗнаки и разметка: связь знаков со стойками — {ex.Message}");
            }
            // accoreconsole has no ribbon, so registration is skipped there. The sync handlers
            // above are still attached.
            if (IsConsole())
            {
                return;
            }
            try
            {
                RegisterRibbon();
            }
            catch (Exception ex)
            {
                doc?.Editor.WriteMessage($"\nPrilaRel: кнопки на ленте недоступны — {ex.Message}");
            }
        }

        public void Terminate()
        {
        }

        /// <summary>
        /// Kept as its own non-inlined method, so the shared ribbon types are resolved only when
        /// this method is first called. That call sits inside the try in Initialize, where a load
        /// failure is caught.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterRibbon()
        {
            // Registers the four buttons under the Roads section. Each Command must match a
            // CommandMethod name in Commands.
            PrilaRel.Shared.Ribbon.PrilaRelRibbon.Register(
                PrilaRel.Shared.Ribbon.PrilaRelRibbon.Sections.Roads,
                new PrilaRel.Shared.Ribbon.PrilaRelRibbon.ButtonSpec
                {
                    Id = "PRILAREL_ZR",
                    Text = "Знаки и разметка",
                    Command = "ZR",
                    ToolTipTitle = "Дорожные знаки и разметка",
                    ToolTip = "Открыть палитру: дорожные знаки по ГОСТ Р 52290-2024 и разметка по ГОСТ Р 51256-2018.",
                    ToolTipExpanded = "Линейная разметка — полилиниями по двум точкам с типом линии и " +
                        "шириной по ГОСТ, площадь сохраняется в объекте. Знаки — блоками в натуральную " +
                        "величину с атрибутами.",
                    Image16 = Icon(16), Image32 = Icon(32), Large = true,
                },
                new PrilaRel.Shared.Ribbon.PrilaRelRibbon.ButtonSpec
                {
                    Id = "PRILAREL_ZR_SPEC",
                    Text = "Спецификация и ведомости",
                    Command = "ZR_SPEC",
                    ToolTipTitle = "Спецификация ТСОДД и ведомости объёмов работ",
                    ToolTip = "Таблицы AutoCAD по чертежу: спецификация технических средств ОДД, " +
                        "ведомость объёмов работ по знакам и стойкам, спецификация разметки.",
                    ToolTipExpanded = "Выберите статус (проектируемые, временные, существующие) и точку. " +
                        "Разметка считается по фактической геометрии.",
                    Image16 = TableIcon(16), Image32 = TableIcon(32), Large = false,
                },
                new PrilaRel.Shared.Ribbon.PrilaRelRibbon.ButtonSpec
                {
                    Id = "PRILAREL_ZR_SPECUPDATE",
                    Text = "Обновить спецификации",
                    Command = "ZR_SPECUPDATE",
                    ToolTipTitle = "Обновить спецификации и ведомости",
                    ToolTip = "Перестроить на прежнем месте все таблицы, построенные кнопкой " +
                        "«Спецификация и ведомости», по текущему чертежу.",
                    Image16 = TableIcon(16, refresh: true), Image32 = TableIcon(32, refresh: true), Large = false,
                },
                new PrilaRel.Shared.Ribbon.PrilaRelRibbon.ButtonSpec
                {
                    Id = "PRILAREL_ZR_LINK",
                    Text = "Связать знак со стойкой/опорой",
                    Command = "ZR_LINK",
                    ToolTipTitle = "Связать знак со стойкой или опорой",
                    ToolTip = "Укажите знак, затем стойку (для знака «на стойке») или опору " +
                        "(для знака «на опоре») — знак будет считаться на ней и переноситься вместе с ней.",
                    ToolTipExpanded = "При выделении знака тонкая линия показывает, с какой стойкой или " +
                        "опорой он связан. «Отвязать» — снять связь.",
                    Image16 = LinkIcon(16), Image32 = LinkIcon(32), Large = false,
                });
        }

        /// <summary>
        /// Draws the link icon in an s-by-s box: a red-ringed circle for the sign at the upper
        /// left, a dark vertical post with a small foot circle at the right, and a dashed blue line
        /// between them. Pen widths scale with s; for example, s = 32 gives a red pen of about
        /// 2.67.
        /// </summary>
        private static System.Windows.Media.ImageSource LinkIcon(double s)
        {
            var g = new System.Windows.Media.DrawingGroup();
            // A transparent square covering the whole box sets the drawing bounds to s by s, so
            // the image is not cropped to the extent of the shapes.
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                System.Windows.Media.Brushes.Transparent, null,
                new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, s, s))));
            var red = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD3, 0x2F, 0x2F)), s / 12.0);
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                System.Windows.Media.Brushes.White, red,
                new System.Windows.Media.EllipseGeometry(new System.Windows.Point(s * 0.30, s * 0.30), s * 0.20, s * 0.20)));
            var ink = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3a, 0x3f, 0x47)), s / 10.0);
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                null, ink, new System.Windows.Media.LineGeometry(
                new System.Windows.Point(s * 0.75, s * 0.25), new System.Windows.Point(s * 0.75, s * 0.90))));
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                System.Windows.Media.Brushes.White, ink,
                new System.Windows.Media.EllipseGeometry(new System.Windows.Point(s * 0.75, s * 0.90), s * 0.07, s * 0.07)));
            var dash = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2b, 0xa3, 0xc7)), s / 16.0);
            // Dash and gap lengths are in multiples of the pen thickness: dashes of 2 and gaps of
            // 1.5.
            dash.DashStyle = new System.Windows.Media.DashStyle(new double[] { 2, 1.5 }, 0);
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                null, dash, new System.Windows.Media.LineGeometry(
                new System.Windows.Point(s * 0.42, s * 0.42), new System.Windows.Point(s * 0.73, s * 0.85))));
            var img = new System.Windows.Media.DrawingImage(g);
            // Freezing makes the image immutable, so WPF can share it across threads.
            img.Freeze();
            return img;
        }

        /// <summary>
        /// Draws the main button icon: a red triangle with its apex at the top and a white triangle
        /// inside it, with coordinates given as fractions of s.
        /// </summary>
        private static System.Windows.Media.ImageSource Icon(double s)
        {
            var g = new System.Windows.Media.DrawingGroup();
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                System.Windows.Media.Brushes.Transparent, null,
                new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, s, s))));
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0x3A, 0x3E)),
                null, System.Windows.Media.Geometry.Parse(FormattableString.Invariant(
                $"M {s * 0.5},{s * 0.04} L {s * 0.97},{s * 0.9} L {s * 0.03},{s * 0.9} Z"))));
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                System.Windows.Media.Brushes.White, null, System.Windows.Media.Geometry.Parse(FormattableString.Invariant(
                $"M {s * 0.5},{s * 0.3} L {s * 0.77},{s * 0.78} L {s * 0.23},{s * 0.78} Z"))));
            var img = new System.Windows.Media.DrawingImage(g);
            img.Freeze();
            return img;
        }

        /// <summary>Иконка спецификации: лист с сеткой; для обновления — со стрелкой обновления.</summary>
        private static System.Windows.Media.ImageSource TableIcon(double s, bool refresh = false)
        {
            // One pen of width s/16 draws the sheet outline, the rows and the column.
            var g = new System.Windows.Media.DrawingGroup();
            var pen = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4a, 0x90, 0xe2)),
                s / 16.0);
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                System.Windows.Media.Brushes.Transparent, null,
                new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, s, s))));
            // Лист.
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                System.Windows.Media.Brushes.White, pen,
                new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(
                    s * 0.1, s * 0.12, s * 0.8, s * 0.76))));
            // Строки и столбец таблицы.
            foreach (var f in new[] { 0.32, 0.50, 0.68 })
            {
                // Three horizontal rules at 32%, 50% and 68% of the height, spanning the sheet
                // from 10% to 90% of the width.
                g.Children.Add(new System.Windows.Media.GeometryDrawing(
                    null, pen, new System.Windows.Media.LineGeometry(
                        new System.Windows.Point(s * 0.1, s * f), new System.Windows.Point(s * 0.9, s * f))));
            }

            // A single column divider at 36% of the width, running from the top edge of the sheet
            // to its bottom edge.
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                null, pen, new System.Windows.Media.LineGeometry(
                    new System.Windows.Point(s * 0.36, s * 0.12), new System.Windows.Point(s * 0.36, s * 0.88))));
            if (refresh)
            {
                // Стрелка обновления в правом нижнем углу.
                var arrow = new System.Windows.Media.Pen(
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2e, 0xa0, 0x4e)),
                    s / 10.0);
                // A white disc of radius 0.26·s is painted over the grid in that corner, so the
                // arrow stands out from the lines beneath it.
                g.Children.Add(new System.Windows.Media.GeometryDrawing(
                    System.Windows.Media.Brushes.White, null,
                    new System.Windows.Media.EllipseGeometry(
                        new System.Windows.Point(s * 0.72, s * 0.72), s * 0.26, s * 0.26)));
                // The arc has radius 0.16·s, the large-arc flag 1 and sweep 0, so it runs almost
                // all the way round from (0.88, 0.66) to (0.82, 0.86) in units of s.
                g.Children.Add(new System.Windows.Media.GeometryDrawing(
                    null, arrow, System.Windows.Media.Geometry.Parse(FormattableString.Invariant(
                        $"M {s * 0.88},{s * 0.66} A {s * 0.16},{s * 0.16} 0 1 0 {s * 0.82},{s * 0.86}"))));
            }

            var img = new System.Windows.Media.DrawingImage(g);
            img.Freeze();
            return img;
        }

        /// <summary>
        /// Identifies the console host by the start of the process name. If the name cannot be
        /// read, the result is false and the ribbon is attempted.
        /// </summary>
        private static bool IsConsole()
        {
            try
            {
                return Process.GetCurrentProcess().ProcessName
                    .StartsWith("accoreconsole", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class Commands
    {
        /// <summary>Открыть палитру знаков и разметки.</summary>
        [CommandMethod("PRILAREL_SIGNS", "ZR", CommandFlags.Modal)]
        public void ShowPalette()
        {
            PaletteHost.Show();
        }

        /// <summary>Связать знак со стойкой/опорой (переносится вместе с ней).</summary>
        [CommandMethod("PRILAREL_SIGNS", "ZR_LINK", CommandFlags.Modal)]
        public void LinkSign()
        {
            // The license is checked before linking. If it fails, the UserException message is
            // shown and PostLinker does not run.
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            try
            {
                SignsService.EnsureLicense();
            }
            catch (UserException ex)
            {
                doc.Editor.WriteMessage("\n" + ex.Message);
                return;
            }
            PostLinker.Run(doc);
        }

        /// <summary>Построить таблицы спецификации ТСОДД и ведомостей по статусу.</summary>
        [CommandMethod("PRILAREL_SIGNS", "ZR_SPEC", CommandFlags.Modal)]
        public void Specification()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            try
            {
                SignsService.EnsureLicense();
                var kwo = new PromptKeywordOptions(
                    "\nВедомости для [Проектируемые/Временные/Существующие] <Проектируемые>: ") { AllowNone = true };
                kwo.Keywords.Add("Проектируемые");
                kwo.Keywords.Add("Временные");
                kwo.Keywords.Add("Существующие");
                var kw = ed.GetKeywords(kwo);
                // Enter (None) continues with the default status. Cancel or any other status ends
                // the command without output.
                if (kw.Status != PromptStatus.OK && kw.Status != PromptStatus.None)
                {
                    return;
                }

                // On Enter, StringResult matches neither keyword, so the status falls back to
                // Project.
                var status = kw.StringResult == "Временные" ? SignStatus.Temporary
                    : kw.StringResult == "Существующие" ? SignStatus.Existing
                    : SignStatus.Project;
                // Only a picked point continues; any other status ends the command with no tables
                // built.
                var pr = ed.GetPoint("\nЛевый верхний угол таблиц: ");
                if (pr.Status != PromptStatus.OK)
                {
                    return;
                }

                // Точка снимается в пользовательских координатах: под
                // активной ПСК перевести в МСК.
                var origin = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                // Build returns the number of tables it placed, and zero means no item had the
                // chosen status.
                var built = ReportBuilder.Build(doc, status, origin, true);
                ed.WriteMessage(built == 0
                    ? "\nНет знаков и разметки с таким статусом."
                    : $"\nПостроено таблиц: {built}.");
            }
            catch (UserException ex)
            {
                ed.WriteMessage("\n" + ex.Message);
            }
        }

        /// <summary>Перестроить все плагинные таблицы спецификации на прежнем месте.</summary>
        [CommandMethod("PRILAREL_SIGNS", "ZR_SPECUPDATE", CommandFlags.Modal)]
        public void UpdateSpecification()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            try
            {
                SignsService.EnsureLicense();
                // Update returns the number of table sets it rebuilt. Zero means the drawing has
                // no tables made by ZR_SPEC.
                var n = ReportBuilder.Update(doc);
                ed.WriteMessage(n == 0
                    ? "\nВ чертеже нет спецификаций, построенных плагином — постройте их кнопкой «Спецификация и ведомости»."
                    : $"\nСпецификации обновлены (комплектов: {n}).");
            }
            catch (UserException ex)
            {
                ed.WriteMessage("\n" + ex.Message);
            }
        }
    }

    internal static class PaletteHost
    {
        /// <summary>
        /// A fixed GUID lets AutoCAD recognise the same palette set across sessions and restore its
        /// saved position and docking.
        /// </summary>
        private static readonly System.Guid PaletteGuid = new("6D2B9F41-3C7E-4A58-9E1D-5B0C8A7F2E64");

        private static Autodesk.AutoCAD.Windows.PaletteSet? _set;
        private static UI.SignsPalette? _view;
        private static UI.SignsViewModel? _vm;

        /// <summary>
        /// The set, view and view model are created together on the first call and reused
        /// afterwards. Later calls only show the set and reload the view model.
        /// </summary>
        public static void Show()
        {
            // Captured before Create runs, because Create assigns _set, and the flag is needed
            // again after the set is shown.
            var fresh = _set == null;
            if (fresh)
            {
                Create();
            }
            _set!.Visible = true;
            if (fresh)
            {
                // Sizing runs only on first creation and after Visible is set, so it works on the
                // dock state and size the set has once shown. Later calls keep whatever size the
                // user chose.
                EnsureSize();
            }
            _vm!.Reload();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Create()
        {
            // The view model comes first because the view takes it, and _view must exist before
            // ApplyTheme runs.
            _vm = new UI.SignsViewModel();
            _view = new UI.SignsPalette(_vm);
            _set = new Autodesk.AutoCAD.Windows.PaletteSet("Знаки и разметка", "ZR", PaletteGuid)
            {
                Style = Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowPropertiesMenu
                      | Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowAutoHideButton
                      | Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowCloseButton,
                MinimumSize = new System.Drawing.Size(460, 640),
                DockEnabled = Autodesk.AutoCAD.Windows.DockSides.Left | Autodesk.AutoCAD.Windows.DockSides.Right,
            };
            _set.AddVisual("Знаки и разметка", _view);
            ApplyTheme();
            // Subscribed only here, and Create runs only while _set is null, so the handler is
            // attached once per session and never removed.
            Autodesk.AutoCAD.ApplicationServices.Application.SystemVariableChanged +=
                (_, e) =>
                {
                    if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
                    {
                        ApplyTheme();
                    }
                };
        }

        /// <summary>Плавающее окно — по доступному экрану и не уже содержимого
        /// палитры: при более узком окне крестик удаления уезжает за панель
        /// прокрутки и оказывается невидимым.</summary>
        private static void EnsureSize()
        {
            try
            {
                var work = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;
                const int minW = 560;
                // The target height is the working-area height minus 120, at least 640. For
                // example, a 1040-pixel working area gives 920.
                var h = Math.Max(640, work.Height - 120);
                if (_set!.Dock == Autodesk.AutoCAD.Windows.DockSides.None)
                {
                    // A floating set is resized when narrower than 560 or shorter than 80% of the
                    // target height (736 for h = 920). It then keeps its width if that is wider,
                    // and is placed 40 pixels from the right edge and 60 from the top of the
                    // working area.
                    if (_set.Size.Width < minW || _set.Size.Height < h * 0.8)
                    {
                        _set.Size = new System.Drawing.Size(Math.Max(_set.Size.Width, minW), h);
                        _set.Location = new System.Drawing.Point(
                            work.Right - Math.Max(_set.Size.Width, minW) - 40, work.Top + 60);
                    }
                }
                else if (_set.Size.Width < minW)
                {
                    _set.Size = new System.Drawing.Size(minW, _set.Size.Height);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void ApplyTheme()
        {
            bool light;
            try
            {
                // COLORTHEME 1 is light and 0 is dark. If the variable
                // cannot be read, the theme falls back to light.
                light = Convert.ToInt32(
                    Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("COLORTHEME")) == 1;
            }
            catch (Exception)
            {
                light = true;
            }
            // The view receives only the light/dark flag; it is re-applied on every COLORTHEME
            // change.
            _view!.ApplyTheme(light);
        }
    }
}
