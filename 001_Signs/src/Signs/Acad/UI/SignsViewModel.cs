/*
 * Backs a WPF panel inside AutoCAD where the user picks road signs and linear or non-linear road
 * markings from catalogs, sets their options, sees a preview and places them in the active
 * drawing. The constructor turns the catalogs into item lists and builds RelayCommands. Each
 * command's can-execute combines the current selection, IsBusy, the license state and the last
 * option-validation error. Property setters update their backing fields, raise PropertyChanged for
 * every dependent property and rebuild previews through Changed or NLChanged. Every drawing action
 * goes through Run, which marks the model busy, queues the interactive loop into AutoCAD's command
 * context and reports the outcome with SetStatus. A search box ranks entries from all three
 * catalogs, and picking a result switches the tab and selection to that entry.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrilaRel.Shared.Licensing;
using Signs.Acad.Services;
using Signs.Core.Markings;
using Signs.Core.Signs;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Obbeto.Civil.Infrastructure;
using AutoCadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AutocadUi = Autodesk.AutoCAD.Internal.Utils;
using Media = System.Windows.Media;

namespace Signs.Acad.UI
{
    /// <summary>Вкладки модуля: знаки и разметка.</summary>
    public sealed class SignsViewModel : ObservableObject
    {
        // ---------- Лицензия ----------

        internal LicensePanel License { get; }

        /// <summary>
        /// WPF bindings only reach public properties, and License is internal, so the view binds to
        /// this public pass-through instead.
        /// </summary>
        public object LicenseView => License;

        public SignsViewModel()
        {
            // License messages go to the same status line that drawing operations use. The last
            // argument is passed as null.
            License = new LicensePanel(SignsService.License, "Знаки и разметка", m => SetStatus(m), null);
            // WPF re-queries CanExecute only on its own triggers. When license validity flips,
            // InvalidateRequerySuggested forces every command button to enable or disable
            // immediately.
            License.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(LicensePanel.LicenseOk))
                    CommandManager.InvalidateRequerySuggested();
            };

            // The list is built once. Markings[0] below throws if the linear catalog is empty.
            Markings = MarkingCatalog.Linear.Select(m => new MarkingItem(m)).ToList();
            // Both linear commands share one predicate: a marking is selected, no operation is
            // running, the license is valid, and the last Changed pass found no option error.
            DrawMarkingCommand = new RelayCommand(DrawMarking, () =>
                SelectedMarking != null && !IsBusy && License.LicenseOk && Error == null);
            MarkingFromLineCommand = new RelayCommand(MarkingFromLine, () =>
                SelectedMarking != null && !IsBusy && License.LicenseOk && Error == null);
            // Going through the setter fills the width, pattern, colour and spacing defaults and
            // builds the first preview and Error before the first CanExecute query.
            SelectedMarking = Markings[0];

            NonLinear = NonLinearCatalog.All.Select(m => new NonLinearItem(m)).ToList();
            DrawNonLinearCommand = new RelayCommand(DrawNonLinear, () =>
                SelectedNonLinear != null && !IsBusy && License.LicenseOk && NLError == null);
            // As with the linear list, the setter runs NLChanged so that NLPreview and NLError
            // exist before the button is first queried.
            SelectedNonLinear = NonLinear[0];

            // PostLinker.Run does its own prompting and returns how many links it changed. Zero is
            // reported as "no change" rather than as a cancellation.
            LinkSignCommand = new RelayCommand(() => Run("Укажите знак, затем стойку...", doc =>
            {
                SignsService.EnsureLicense();
                int n = PostLinker.Run(doc);
                SetStatus(n == 0 ? "Связи не изменены" : $"Связей изменено: {n}");
            }), () => !IsBusy && License.LicenseOk);
            // Insertion also needs a resolved size. A temporary sign additionally needs a stage
            // above zero, so Stage "" or "0" keeps the button disabled.
            InsertSignCommand = new RelayCommand(InsertSign, () =>
                SelectedSign != null && _size != null && !IsBusy && License.LicenseOk
                && (_signStatus != SignStatus.Temporary || StageNumber > 0));

            // Groups are the distinct group numbers in the catalog, in ascending order, and each
            // is labelled like "3. Запрещающие". Assigning SignGroup fills Signs and SelectedSign.
            // With an empty catalog nothing is selected and Signs stays empty.
            var groups = SignCatalog.All.Select(s => s.Group).Distinct().OrderBy(g => g).ToList();
            SignGroups = groups.Select(g => new Choice<int>(g, g + ". " + GroupName(g))).ToList();
            if (SignGroups.Count > 0) SignGroup = SignGroups[0].Value;
        }

        // ---------- Статус, занятость ----------

        public string Version => "v" + typeof(SignsViewModel).Assembly.GetName().Version.ToString(3);

        // ---------- Вкладки ----------

        private int _tab = 1;
        /// <summary>
        /// 0 is the signs tab and 1 the markings tab. _tab starts at 1, so the markings tab is
        /// shown first. A real change re-notifies every visibility flag derived from the tab.
        /// </summary>
        public int SelectedTab
        {
            get => _tab;
            set
            {
                if (Set(ref _tab, value))
                {
                    OnPropertyChanged(nameof(IsSignsTab));
                    OnPropertyChanged(nameof(IsMarkingsTab));
                    OnPropertyChanged(nameof(ShowLinear));
                    OnPropertyChanged(nameof(ShowNonLinear));
                    OnPropertyChanged(nameof(ShowMarkingTools));
                }
            }
        }
        /// <summary>
        /// These work as a radio-button pair: setting true switches the tab, and setting false is
        /// ignored because the other button's true assignment does the switch.
        /// </summary>
        public bool IsSignsTab { get => _tab == 0; set { if (value) SelectedTab = 0; } }
        public bool IsMarkingsTab { get => _tab == 1; set { if (value) SelectedTab = 1; } }

        // ---------- Знаки: группа → знак → вставка ----------

        private List<SignItem> _signs = new List<SignItem>();
        /// <summary>
        /// Holds the current group number. Signs is rebuilt only when this value actually changes.
        /// </summary>
        private int _group;
        public List<Choice<int>> SignGroups { get; }

        /// <summary>
        /// Groups 1 to 8 have fixed names. Any other number falls back to "Группа N", for example 9
        /// gives "Группа 9".
        /// </summary>
        public static string GroupName(int g) => g switch
        {
            1 => "Предупреждающие",
            2 => "Знаки приоритета",
            3 => "Запрещающие",
            4 => "Предписывающие",
            5 => "Особых предписаний",
            6 => "Информационные",
            7 => "Знаки сервиса",
            8 => "Таблички",
            _ => "Группа " + g,
        };

        /// <summary>
        /// Setting the same group again returns early, which keeps the current sign selection and
        /// size untouched.
        /// </summary>
        public int SignGroup
        {
            get => _group;
            set
            {
                if (!Set(ref _group, value)) return;
                // New SignItem wrappers are made on every group change, so an item from the
                // previous list is never found in the new one by reference.
                _signs = SignCatalog.All.Where(s => s.Group == value).Select(s => new SignItem(s)).ToList();
                OnPropertyChanged(nameof(Signs));
                SelectedSign = _signs.FirstOrDefault();
            }
        }
        public List<SignItem> Signs => _signs;

        private SignItem _sign;
        /// <summary>
        /// The chosen size is the first size whose Name equals the remembered PreferredSize;
        /// otherwise SignCatalog.Reference picks one. For example, with "II" remembered and sizes
        /// I, II and III, size II is chosen. A sign whose sizes have other names gets the reference
        /// size instead.
        /// </summary>
        public SignItem SelectedSign
        {
            get => _sign;
            set
            {
                if (!Set(ref _sign, value)) return;
                _size = value != null
                    ? value.Def.Sizes.FirstOrDefault(z => z.Name == PreferredSize.Value)
                      ?? SignCatalog.Reference(value.Def.Sizes)
                    : null;
                // Both option lists end up pointing at the same new list. SizeIndex accepts writes
                // only while the two references are equal.
                _sizeOptions = value == null ? new List<Choice<SignSize>>()
                    : value.Def.Sizes.Select(z => new Choice<SignSize>(z, SizeText(z))).ToList();
                _shownSizeOptions = _sizeOptions;
                // A combo box given a new ItemsSource may write SizeIndex back (for example -1 or
                // 0). Running the notifications inside SyncSize makes SizeIndex ignore those
                // writes, which would otherwise replace the chosen size and overwrite the
                // remembered preference.
                SyncSize(() =>
                {
                    OnPropertyChanged(nameof(SizeOptions));
                    OnPropertyChanged(nameof(Size));
                    OnPropertyChanged(nameof(SizeIndex));
                    OnPropertyChanged(nameof(SignInfo));
                });
                // InsertSignCommand depends on both _sign and _size, which just changed.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private List<Choice<SignSize>> _sizeOptions = new List<Choice<SignSize>>();
        private List<Choice<SignSize>> _shownSizeOptions = new List<Choice<SignSize>>();
        private bool _syncingSize;

        /// <summary>
        /// The previous flag value is saved and restored in finally. Nested calls therefore keep
        /// the flag set until the outermost one returns, and an exception cannot leave it stuck on.
        /// </summary>
        private void SyncSize(System.Action a)
        {
            bool s = _syncingSize;
            _syncingSize = true;
            try { a(); }
            finally { _syncingSize = s; }
        }

        /// <summary>Запомненный размер — между запусками PrilaRel и между знаками.</summary>
        private static class PreferredSize
        {
            /// <summary>
            /// Null means not loaded yet. After the first read it always holds a non-empty name.
            /// </summary>
            private static string _value;

            /// <summary>
            /// The file sits under the roaming application-data folder, in PrilaRel\Signs\size.txt.
            /// </summary>
            private static string FilePath => System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "PrilaRel", "Signs", "size.txt");

            public static string Value
            {
                get
                {
                    // The file is read once and its text trimmed; read errors are swallowed. A
                    // missing or empty file falls back to "II", and that fallback is cached so the
                    // file is not read again.
                    if (_value != null) return _value;
                    try { _value = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null; }
                    catch (System.Exception) { }
                    return _value = string.IsNullOrEmpty(_value) ? "II" : _value;
                }
                set
                {
                    // Empty names and unchanged values are ignored. The folder is created before
                    // writing. A failed write is ignored, so the new value still applies for the
                    // rest of the session.
                    if (string.IsNullOrEmpty(value) || value == _value) return;
                    _value = value;
                    try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, value); }
                    catch (System.Exception) { }
                }
            }
        }

        public IEnumerable<Choice<SignSize>> SizeOptions => _shownSizeOptions;

        private SignSize _size;
        /// <summary>
        /// Null is ignored, so a binding cannot clear the size. A real change refreshes SignInfo
        /// and the combo index.
        /// </summary>
        public SignSize Size
        {
            get => _size;
            set { if (value != null && Set(ref _size, value)) { OnPropertyChanged(nameof(SignInfo)); OnPropertyChanged(nameof(SizeIndex)); } }
        }

        public int SizeIndex
        {
            // Returns the current size's position in the shown list. If the size is not in a
            // non-empty list, it reports 0 so the combo shows the first item. With an empty list
            // it returns -1.
            get { int i = _shownSizeOptions.FindIndex(c => c.Value == _size); return i < 0 && _shownSizeOptions.Count > 0 ? 0 : i; }
            set
            {
                // Writes are ignored during SyncSize, when out of range, or when the shown list is
                // not the full option list.
                if (_syncingSize || value < 0 || value >= _shownSizeOptions.Count
                    || _shownSizeOptions != _sizeOptions) return;
                var sz = _shownSizeOptions[value].Value;
                if (sz == _size) return;
                // The size is applied first and then remembered by name, so the next sign selected
                // and the next session both prefer it.
                Size = sz;
                PreferredSize.Value = sz.Name;
            }
        }

        private SignMount _mount;
        public SignMount Mount { get => _mount; set => Set(ref _mount, value); }
        /// <summary>
        /// Facade appears here alongside the two pole mounts. Labels come from SignDrawer.MountName
        /// with the first letter capitalised.
        /// </summary>
        public List<Choice<SignMount>> MountOptions { get; } =
            new[] { SignMount.Post, SignMount.Support, SignMount.Facade }
                .Select(m => new Choice<SignMount>(m, Cap(SignDrawer.MountName(m)))).ToList();

        public List<Choice<SignStatus>> StatusOptions { get; } = new List<Choice<SignStatus>>
        {
            new Choice<SignStatus>(SignStatus.Project, "Проектируемый"),
            new Choice<SignStatus>(SignStatus.Existing, "Существующий (серый)"),
            new Choice<SignStatus>(SignStatus.Temporary, "Временный"),
        };

        private SignStatus _signStatus;
        /// <summary>
        /// The status changes the block name, layer and colour notes in SignInfo, and
        /// IsTemporarySign follows it.
        /// </summary>
        public SignStatus SignStatusValue
        {
            get => _signStatus;
            set { if (Set(ref _signStatus, value)) { OnPropertyChanged(nameof(SignInfo)); OnPropertyChanged(nameof(IsTemporarySign)); } }
        }
        public bool IsTemporarySign => _signStatus == SignStatus.Temporary;

        private string _stage = "1";
        /// <summary>Номер этапа — только цифры; временный знак ставится только при этапе больше нуля.</summary>
        public string Stage
        {
            // Non-digits are stripped, so "1a2" becomes "12" and null becomes "".
            get => _stage;
            set
            {
                string clean = new string((value ?? "").Where(char.IsDigit).ToArray());
                Set(ref _stage, clean);
                // If the user types "12a" over "12", the cleaned text equals the stored value and
                // Set raises nothing. This extra notification makes the text box re-read "12" and
                // drop the letter.
                if (clean != value) OnPropertyChanged(nameof(Stage));
                OnPropertyChanged(nameof(SignInfo));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// An empty value, or a number too large for int, yields 0, which also blocks
        /// temporary-sign insertion.
        /// </summary>
        private int StageNumber => int.TryParse(_stage, out var n) ? n : 0;

        /// <summary>
        /// The text is formatted with F, so it shows a comma and at most two decimals.
        /// </summary>
        public string DrawingScale
        {
            get => F(DrawSettings.DrawingScale);
            // A dot is replaced by a comma and the text parsed with ru-RU, whose decimal separator
            // is the comma, so "1.5" and "1,5" both give 1.5. Non-numeric or non-positive input is
            // ignored and the stored setting stays.
            set { if (double.TryParse((value ?? "").Replace('.', ','), NumberStyles.Float, Ru, out var d) && d > 0) { DrawSettings.DrawingScale = d; OnPropertyChanged(nameof(LabelInfo)); } }
        }
        /// <summary>
        /// Same parsing rules as DrawingScale. A change refreshes SignInfo, which shows this scale.
        /// </summary>
        public string SignScale
        {
            get => F(DrawSettings.SignScale);
            set { if (double.TryParse((value ?? "").Replace('.', ','), NumberStyles.Float, Ru, out var d) && d > 0) { DrawSettings.SignScale = d; OnPropertyChanged(nameof(SignInfo)); } }
        }
        /// <summary>
        /// Reads both heights from DrawSettings each time, so it is current whenever DrawingScale
        /// raises its notification.
        /// </summary>
        public string LabelInfo => $"Подписи номеров — {F(DrawSettings.LabelHeight)} м ({F(DrawSettings.PaperTextHeight)} мм на листе)";

        public string SignInfo
        {
            get
            {
                // Stays empty until both a sign and a size are resolved.
                if (_sign == null || _size == null) return "";
                // The temporary flag is passed to the catalog, so the picture dimensions are those
                // of the temporary variant.
                var pic = SignCatalog.Picture(_sign.Def, _size, _signStatus == SignStatus.Temporary);
                // The yellow-field note appears only for temporary signs whose number is in
                // YellowAllowed.
                string yellow = _signStatus == SignStatus.Temporary
                    ? (SignCatalog.YellowAllowed.Contains(_sign.Def.Number) ? " Поле жёлтое (п. 3.2 ГОСТ)." : "") : "";
                string grey = _signStatus == SignStatus.Existing ? " Изображение в оттенках серого." : "";
                // Picture width and height are shown as whole millimetres.
                return $"Блок «{SignDrawer.BlockName(_sign.Def, _size, _signStatus)}», {pic.Width.ToString("0", Ru)} × {pic.Height.ToString("0", Ru)} мм, " +
                       $"на плане ×{F(DrawSettings.SignScale)}; слой «{SignDrawer.LayerName(_sign.Def, _signStatus, StageNumber)}».{yellow}{grey}";
            }
        }

        private static string SizeText(SignSize z)
        {
            // Shows "W×H" only when a height is given and it differs by more than 1 from both W
            // and W·√3/2. Otherwise only W is shown. Examples: 900×900 gives "900", 900×779 gives
            // "900" because 900·0.866≈779.4, and 700×500 gives "700×500".
            string dims = z.H > 0 && System.Math.Abs(z.H - z.W) > 1 && System.Math.Abs(z.H - z.W * System.Math.Sqrt(3) / 2) > 1
                ? $"{z.W:0}×{z.H:0}" : $"{z.W:0}";
            // A size named "—" shows only its dimensions, such as "600 мм". Named sizes read like
            // "II — 900 мм".
            return z.Name == "—" ? dims + " мм" : z.Name + " — " + dims + " мм";
        }

        public ICommand InsertSignCommand { get; }
        public ICommand LinkSignCommand { get; }

        private void InsertSign()
        {
            // Selections are copied into locals because the action runs later in the command
            // context. The loop therefore keeps the values from the moment of the click even if
            // the panel changes meanwhile.
            var d = _sign.Def; var s = _size; var mount = _mount;
            var status = _signStatus; int stage = StageNumber;
            Run("Знак " + d.Number + ": укажите точку вставки...", doc =>
            {
                SignsService.EnsureLicense();
                var ed = doc.Editor;
                int n = 0;
                // Post and Support both attach the sign to a pole block and stack it from the last
                // sign on that block. Facade places the sign at a picked point.
                bool onPost = mount == SignMount.Post || mount == SignMount.Support;
                bool onSupport = mount == SignMount.Support;
                string supWord = onSupport ? "опору" : "стойку";
                string expected = onSupport ? PostDrawer.SupportName : PostDrawer.PostName;
                // Each pass places one sign; n counts them. Cancel, Esc or Enter at a point prompt
                // leaves the loop.
                while (true)
                {
                    var ucs = ed.CurrentUserCoordinateSystem;
                    Autodesk.AutoCAD.DatabaseServices.ObjectId post = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
                    Point3d p;
                    if (onPost)
                    {
                        // AllowNone lets Enter return PromptStatus.None. Both None and the "Новая"
                        // keyword fall into the else branch below and create a new pole, so Enter
                        // means "new" here.
                        var o = new PromptEntityOptions("\nЗнак " + d.Number + ": выберите " + supWord
                            + " или [Новая] <Новая>: ") { AllowNone = true };
                        o.Keywords.Add("Новая");
                        o.SetRejectMessage("\nНужен блок «" + expected + "».");
                        // Only BlockReference objects are selectable. Whether the block is the
                        // right pole is checked afterwards.
                        o.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.BlockReference), true);
                        var pe = ed.GetEntity(o);
                        if (pe.Status == PromptStatus.Cancel || pe.Status == PromptStatus.Error) break;
                        if (pe.Status == PromptStatus.OK)
                        {
                            using (var t = doc.Database.TransactionManager.StartTransaction())
                            {
                                // The pole check runs in a short transaction that is committed
                                // after reading. A wrong block prints a message and restarts the
                                // iteration without inserting anything.
                                bool ok = onSupport ? PostDrawer.IsSupport(t, pe.ObjectId) : PostDrawer.IsPost(t, pe.ObjectId);
                                t.Commit();
                                if (!ok) { ed.WriteMessage($"\nЭто не {(onSupport ? "опора" : "стойка")} — выберите блок «{expected}» или создайте новую."); continue; }
                            }
                            post = pe.ObjectId;
                        }
                        else
                        {
                            // Enter or cancel at this point ends the whole loop. The picked point
                            // comes in UCS and is converted to world coordinates for the new pole.
                            var pp = ed.GetPoint(new PromptPointOptions("\nТочка установки " + (onSupport ? "опоры" : "стойки") + " (Enter — завершить): ") { AllowNone = true });
                            if (pp.Status != PromptStatus.OK) break;
                            // The new pole gets the same status and stage as the sign that will be
                            // hung on it.
                            post = PostDrawer.Insert(doc, pp.Value.TransformBy(ucs), status, stage, onSupport);
                        }
                        using (var t = doc.Database.TransactionManager.StartTransaction())
                        {
                            p = PostDrawer.NextSignPoint(t, post);   // низ знака — от последнего знака
                            t.Commit();
                        }
                    }
                    else
                    {
                        var pp = ed.GetPoint(new PromptPointOptions(
                            "\nЗнак " + d.Number + ": точка вставки — низ знака (Enter — завершить): ") { AllowNone = true });
                        if (pp.Status != PromptStatus.OK) break;
                        // GetPoint returns UCS coordinates. p is kept in world coordinates from
                        // here on.
                        p = pp.Value.TransformBy(ucs);
                    }
                    // The rubber-band base point must be given in UCS, so the world point is
                    // mapped back with the inverse matrix.
                    var ang = ed.GetAngle(new PromptAngleOptions("\nУгол поворота <0>: ")
                    {
                        UseBasePoint = true, BasePoint = p.TransformBy(ucs.Inverse()),
                        AllowNone = true, DefaultValue = 0, UseDefaultValue = true
                    });
                    // Cancel or error ends the loop. Enter (None) accepts the default angle 0.
                    if (ang.Status != PromptStatus.OK && ang.Status != PromptStatus.None) break;
                    // угол в мировых осях
                    double rot = (ang.Status == PromptStatus.OK ? ang.Value : 0)
                        + Vector3d.XAxis.GetAngleTo(Vector3d.XAxis.TransformBy(ucs), Vector3d.ZAxis);
                    // The rotation is the entered UCS angle plus the angle from world X to the UCS
                    // X axis. For example, in a UCS turned 30° an entered 0 gives 30° in world
                    // axes.
                    SignDrawer.Insert(doc, d, s, mount, p, rot, status, stage, post);
                    n++;
                }
                // n counts only signs actually inserted, so cancelling before the first one
                // reports "Отменено".
                SetStatus(n == 0 ? "Отменено" : $"Знак {d.Number} ({s.Name}): вставлено {n}");
            });
        }

        // ---------- Линейная разметка ----------

        private MarkingItem _marking;
        /// <summary>
        /// Holds the chosen width, reset to the first allowed width whenever the marking changes.
        /// </summary>
        private double _width;
        private DashPattern _pattern;
        private MarkingColor _color;
        /// <summary>
        /// Kept as raw text so invalid input survives in the field and is reported by Options
        /// through Error.
        /// </summary>
        private string _spacing;
        /// <summary>
        /// true puts the solid line on the left for solid-and-dashed markings. It is reset to true
        /// on every marking change.
        /// </summary>
        private bool _solidLeft = true;

        public List<MarkingItem> Markings { get; }

        public MarkingItem SelectedMarking
        {
            get => _marking;
            set
            {
                // Null is ignored and the previous option fields remain.
                if (!Set(ref _marking, value) || value == null) return;
                var m = value.Marking;
                _width = m.Widths[0];
                // When there are several patterns and the first has a note, the pattern noted "60
                // км/ч или менее" with Dash of at least 3 is preferred. Otherwise the first
                // pattern is used.
                _pattern = m.Patterns.Length > 1 && m.Patterns[0].Note != null
                    ? m.Patterns.FirstOrDefault(p => p.Note == "60 км/ч или менее" && p.Dash >= 3) ?? m.Patterns[0]
                    : m.Patterns[0];
                _color = m.Colors[0];
                // An empty string when the marking has no default spacing. Options does not parse
                // it then.
                _spacing = m.SpacingDefault.HasValue ? F(m.SpacingDefault.Value) : "";
                _solidLeft = true;
                // The backing fields were set directly, bypassing the setters, so every dependent
                // property is announced here and the preview is rebuilt once by Changed.
                foreach (var p in new[] { nameof(WidthOptions), nameof(PatternOptions), nameof(ColorOptions),
                    nameof(Width), nameof(Pattern), nameof(Color), nameof(HasSpacing), nameof(SpacingName),
                    nameof(SpacingHint), nameof(Spacing), nameof(IsSolidAndDashed), nameof(SolidLeft),
                    nameof(HasPatternChoice), nameof(HasWidthChoice), nameof(HasColorChoice) })
                    OnPropertyChanged(p);
                Changed();
            }
        }

        /// <summary>
        /// Each read builds fresh Choice objects from the current marking's arrays, and an empty
        /// sequence when nothing is selected.
        /// </summary>
        public IEnumerable<Choice<double>> WidthOptions => _marking == null ? System.Linq.Enumerable.Empty<Choice<double>>()
            : _marking.Marking.Widths.Select(w => new Choice<double>(w, F(w) + " м"));
        public IEnumerable<Choice<DashPattern>> PatternOptions => _marking == null ? System.Linq.Enumerable.Empty<Choice<DashPattern>>()
            : _marking.Marking.Patterns.Select(p => new Choice<DashPattern>(p, Cap(p.Name)));
        public IEnumerable<Choice<MarkingColor>> ColorOptions => _marking == null ? System.Linq.Enumerable.Empty<Choice<MarkingColor>>()
            : _marking.Marking.Colors.Select(c => new Choice<MarkingColor>(c, Cap(MarkingCatalog.ColorName(c))));
        /// <summary>
        /// With no marking selected, the lifted comparison against null gives false, so the chooser
        /// stays hidden.
        /// </summary>
        public bool HasWidthChoice => _marking?.Marking.Widths.Length > 1;
        public bool HasPatternChoice => _marking?.Marking.Patterns.Length > 1;
        public bool HasColorChoice => _marking?.Marking.Colors.Length > 1;

        /// <summary>
        /// Each option setter rebuilds the preview and validation through Changed only when the
        /// value really changed. Pattern also ignores null.
        /// </summary>
        public double Width { get => _width; set { if (Set(ref _width, value)) Changed(); } }
        public DashPattern Pattern { get => _pattern; set { if (value != null && Set(ref _pattern, value)) Changed(); } }
        public MarkingColor Color { get => _color; set { if (Set(ref _color, value)) Changed(); } }

        public bool HasSpacing => _marking?.Marking.SpacingDefault.HasValue == true;
        /// <summary>
        /// With no marking selected this yields ", м", because null concatenates as empty.
        /// </summary>
        public string SpacingName => _marking?.Marking.SpacingName + ", м";
        public string SpacingHint
        {
            get
            {
                var m = _marking?.Marking;
                // With no minimum there is no hint. A minimum of 3 and maximum of 6 give
                // "Допускается 3–6 м"; a minimum of 3 alone gives "Допускается 3 и более м".
                if (m?.SpacingMin == null) return "";
                return "Допускается " + F(m.SpacingMin.Value) + (m.SpacingMax.HasValue ? "–" + F(m.SpacingMax.Value) : " и более") + " м";
            }
        }
        public string Spacing { get => _spacing; set { if (Set(ref _spacing, value)) Changed(); } }
        public bool IsSolidAndDashed => _marking?.Marking.SolidAndDashed == true;
        /// <summary>
        /// SolidLeft and SolidRight form a radio pair over one field. Setting either one notifies
        /// the other and rebuilds the preview.
        /// </summary>
        public bool SolidLeft { get => _solidLeft; set { if (Set(ref _solidLeft, value)) { OnPropertyChanged(nameof(SolidRight)); Changed(); } } }
        public bool SolidRight { get => !_solidLeft; set => SolidLeft = !value; }
        /// <summary>
        /// Preview, Summary and Error are assigned only in Changed. A non-null Error disables both
        /// linear drawing commands.
        /// </summary>
        public Media.ImageSource Preview { get; private set; }
        public string Summary { get; private set; }
        public string Error { get; private set; }

        private MarkingOptions Options()
        {
            double? sp = null;
            if (HasSpacing)
            {
                // Spacing is parsed only when the marking has a default spacing. Empty or
                // non-numeric text throws ArgumentException, which Changed shows as Error and the
                // draw methods show in the status line.
                if (!double.TryParse((_spacing ?? "").Replace('.', ','), NumberStyles.Float, Ru, out var d))
                    throw new System.ArgumentException(_marking.Marking.SpacingName + ": введите число.");
                sp = d;
            }
            // A width of 0 or less falls back to the first allowed width, and a null pattern to
            // the first pattern. The shared _markStatus sets the status.
            return new MarkingOptions
            {
                Status = _markStatus,
                Marking = _marking.Marking,
                Width = _width > 0 ? _width : _marking.Marking.Widths[0],
                Pattern = _pattern ?? _marking.Marking.Patterns[0],
                Color = _color,
                Spacing = sp,
                SolidOnLeft = _solidLeft
            };
        }

        /// <summary>
        /// Validates the options and builds the line set. Area is computed over a fixed sample
        /// length of 4800 and divided by that length to give the per-length figure in Summary.
        /// </summary>
        private void Changed()
        {
            OnPropertyChanged(nameof(MarkLayerInfo));
            try
            {
                var o = Options();
                var lines = MarkingCatalog.Lines(o);
                double perMeter = MarkingCatalog.Area(4800, lines) / 4800;
                Error = null;
                Summary = $"Линий: {lines.Count} · площадь ≈ {perMeter.ToString("0.###", Ru)} м² на 1 м длины";
                Preview = MarkingPreview.Build(o, 300, 54);
            }
            catch (System.ArgumentException ex)
            {
                Error = ex.Message;
                Summary = ex.Message;
                Preview = null;
            }
            // These three are notified on both paths, and commands are re-queried because Error
            // decides whether drawing is allowed.
            foreach (var p in new[] { nameof(Preview), nameof(Summary), nameof(Error) })
                OnPropertyChanged(p);
            CommandManager.InvalidateRequerySuggested();
        }

        public ICommand DrawMarkingCommand { get; }

        public ICommand MarkingFromLineCommand { get; }

        /// <summary>
        /// Options are validated before Run, so bad input appears in the status line without
        /// starting an AutoCAD command. The same options object is then used for every entity in
        /// the loop.
        /// </summary>
        private void MarkingFromLine()
        {
            MarkingOptions o;
            try { o = Options(); MarkingCatalog.Lines(o); }
            catch (System.ArgumentException ex) { SetStatus(ex.Message, true); return; }
            Run("Выберите полилинию в чертеже...", doc =>
            {
                SignsService.EnsureLicense();
                var ed = doc.Editor;
                int n = 0;
                double area = 0;
                while (true)
                {
                    // Accepts exactly Polyline or Line. Enter or cancel ends the loop.
                    var pe = new PromptEntityOptions(
                        "\nРазметка " + o.Marking.Number + ": полилиния или отрезок (Enter — завершить): ") { AllowNone = true };
                    pe.SetRejectMessage("\nНужна полилиния или отрезок.");
                    pe.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);
                    pe.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Line), true);
                    var sel = ed.GetEntity(pe);
                    if (sel.Status != PromptStatus.OK) break;
                    // A UserException from DrawAlong is printed for that entity and the loop
                    // continues. Other exceptions end the loop and reach Run's handlers.
                    try
                    {
                        var r = MarkingDrawer.DrawAlong(doc, o, sel.ObjectId);
                        n++;
                        area += r.Area;
                        ed.WriteMessage($"\nРазметка {o.Marking.Number}: длина {r.Length.ToString("0.##", Ru)} м, площадь {r.Area.ToString("0.###", Ru)} м².");
                    }
                    catch (UserException ex)
                    {
                        ed.WriteMessage("\n" + ex.Message);
                    }
                }
                SetStatus(n == 0 ? "Отменено" : $"Разметка {o.Marking.Number}: линий {n}, площадь {area.ToString("0.###", Ru)} м²");
            });
        }

        /// <summary>
        /// Same validation as MarkingFromLine. Each pass draws one segment between two points.
        /// </summary>
        private void DrawMarking()
        {
            MarkingOptions o;
            try { o = Options(); MarkingCatalog.Lines(o); }
            catch (System.ArgumentException ex) { SetStatus(ex.Message, true); return; }
            Run("Укажите две точки в чертеже...", doc =>
            {
                SignsService.EnsureLicense();
                var ed = doc.Editor;
                int n = 0;
                double area = 0;
                while (true)
                {
                    var a = ed.GetPoint(new PromptPointOptions("\nРазметка " + o.Marking.Number + ": первая точка (Enter — завершить): ") { AllowNone = true });
                    if (a.Status != PromptStatus.OK) break;
                    // The second point rubber-bands from the first in UCS. Cancelling here ends
                    // the whole loop, not just this segment.
                    var b = ed.GetPoint(new PromptPointOptions("\nВторая точка: ") { UseBasePoint = true, BasePoint = a.Value });
                    if (b.Status != PromptStatus.OK) break;
                    // Both points are converted from UCS to world coordinates before drawing. r
                    // gives the length and area of that segment.
                    var ucs = ed.CurrentUserCoordinateSystem;
                    var r = MarkingDrawer.Draw(doc, o, a.Value.TransformBy(ucs), b.Value.TransformBy(ucs));
                    n++;
                    area += r.Area;
                    ed.WriteMessage($"\nРазметка {o.Marking.Number}: длина {r.Length.ToString("0.##", Ru)} м, площадь {r.Area.ToString("0.###", Ru)} м².");
                }
                // area sums the segment areas, for example 0.5 and 0.75 are reported as 1,25.
                SetStatus(n == 0 ? "Отменено" : $"Разметка {o.Marking.Number}: участков {n}, площадь {area.ToString("0.###", Ru)} м²");
            });
        }

        // ---------- Поиск ----------

        private string _search = "";
        /// <summary>
        /// Replaced by a new list on every search text change, and empty when the search box is
        /// blank.
        /// </summary>
        private List<SearchItem> _results = new List<SearchItem>();

        public string SearchText
        {
            get => _search;
            set
            {
                // Null is treated as "". Every real change re-runs Find and refreshes the views
                // that switch between browsing and results.
                if (!Set(ref _search, value ?? "")) return;
                _results = Find(_search);
                foreach (var p in new[] { nameof(SearchResults), nameof(IsSearching), nameof(IsBrowsing),
                    nameof(SearchInfo), nameof(ShowMarkingTools) })
                    OnPropertyChanged(p);
            }
        }

        public bool IsSearching => !string.IsNullOrWhiteSpace(_search);
        /// <summary>
        /// Marking tools are hidden while search results are shown, even on the markings tab.
        /// </summary>
        public bool ShowMarkingTools => IsMarkingsTab && !IsSearching;
        public bool IsBrowsing => !IsSearching;
        public List<SearchItem> SearchResults => _results;
        public string SearchInfo => IsSearching ? (_results.Count == 0 ? "Ничего не найдено" : $"Найдено: {_results.Count}") : "";

        /// <summary>Порядок показа совпадений: сначала с точным номером, затем с
        /// номером, началом которого является строка, затем по вхождению.</summary>
        private List<SearchItem> Find(string q)
        {
            // After normalisation a blank or whitespace-only query returns no results. The query
            // is split on spaces into words for the name tests.
            q = Norm(q);
            if (q.Length == 0) return new List<SearchItem>();
            var words = q.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            var list = new List<SearchItem>();

            // The all-group sign list is built on first search and reused afterwards, separate
            // from the per-group Signs list.
            if (_allSigns == null)
                _allSigns = SignCatalog.All.Select(s => new SignItem(s)).ToList();
            foreach (var sg in _allSigns)
            {
                int rank = Rank(sg.Number, sg.Name, q, words);
                // The preview is wrapped in a lambda so it is produced only when a result row asks
                // for it.
                if (rank >= 0) { list.Add(new SearchItem { Kind = "Знак", Number = sg.Number, Name = sg.Name, _preview = () => sg.Preview, Target = sg.Def, Rank = rank }); }
            }
            foreach (var m in Markings)
            {
                int rank = Rank(m.Number, m.Name + " " + m.Description, q, words);
                if (rank >= 0) { list.Add(new SearchItem { Kind = "Линейная разметка", Number = m.Number, Name = m.Name, _preview = () => m.Preview, Target = m, Rank = rank }); }
            }
            foreach (var n in NonLinear)
            {
                int rank = Rank(n.Number, n.Name + " " + n.Marking.Description, q, words);
                if (rank >= 0) { list.Add(new SearchItem { Kind = "Нелинейная разметка", Number = n.Number, Name = n.Name, _preview = () => n.Preview, Target = n, Rank = rank }); }
            }
            // Results are ordered by rank, then by the catalog sort key using ordinal comparison,
            // then by kind. At most 200 are kept.
            return list.OrderBy(x => x.Rank).ThenBy(x => SignCatalog.SortKey(x.Number), System.StringComparer.Ordinal)
                .ThenBy(x => x.Kind).Take(200).ToList();
        }

        /// <summary>
        /// Ranks are: 0 for an exact number, 1 for a number starting with the whole query, 2 when
        /// every word is in the name, 3 when every word is in number and name together, and -1
        /// otherwise. For q "5.19 переход" and number "5.19.1", neither number test passes and
        /// "5.19" is not in the name, so only rank 3 can match.
        /// </summary>
        private static int Rank(string number, string name, string q, string[] words)
        {
            string n = Norm(number), nm = Norm(name);
            if (n == q) return 0;
            if (n.StartsWith(q)) return 1;
            if (words.All(w => nm.Contains(w))) return 2;
            if (words.All(w => (n + " " + nm).Contains(w))) return 3;
            return -1;
        }

        /// <summary>
        /// Lowercases, maps ё to е, turns commas into dots and trims, so "1,22" matches number
        /// "1.22".
        /// </summary>
        private static string Norm(string s) => (s ?? "").ToLowerInvariant().Replace('ё', 'е').Replace(',', '.').Trim();

        /// <summary>
        /// Creates a new command on every read. Clearing goes through SearchText, so the results
        /// and visibility flags update.
        /// </summary>
        public ICommand ClearSearchCommand => new RelayCommand(() => SearchText = "");

        /// <summary>Выбор результата: переключить вкладку, выбрать элемент и очистить поиск.</summary>
        public SearchItem SelectedResult
        {
            // Returns a non-null value only while the setter runs; afterwards it reads null again.
            get => _result;
            set
            {
                // Null is ignored, so the list clearing its own selection after the search is
                // reset does not re-enter this setter.
                if (value == null) return;
                _result = value;
                switch (value.Target)
                {
                    // Setting the group first rebuilds Signs, and the item is then matched by its
                    // definition because the list holds new wrappers. The extra notification makes
                    // the view re-read the selection even when the setter found it unchanged.
                    case SignDef sg:
                        SelectedTab = 0;
                        SignGroup = sg.Group;
                        SelectedSign = Signs.FirstOrDefault(s => s.Def == sg);
                        OnPropertyChanged(nameof(SelectedSign));
                        break;
                    case MarkingItem m:
                        // The sub-tab is switched before selecting, so MarkLayerInfo reads the
                        // number from the right list.
                        SelectedTab = 1; IsNonLinear = false;
                        SelectedMarking = m;
                        break;
                    case NonLinearItem n:
                        SelectedTab = 1; IsNonLinear = true;
                        SelectedNonLinear = n;
                        break;
                }
                // Clearing the search hides the results, and resetting _result with a notification
                // clears the list selection so the same result can be chosen again.
                SearchText = "";
                _result = null;
                OnPropertyChanged(nameof(SelectedResult));
            }
        }

        // ---------- Нелинейная разметка ----------

        private NonLinearItem _nl;
        private int _nlVariant;
        private bool _nlFast;
        private string _nlSign;
        private string _nlText;
        private string _nlP;
        private bool _nlLeft;
        /// <summary>
        /// true when the non-linear sub-tab of the markings tab is active.
        /// </summary>
        private bool _nonLinearTab;
        /// <summary>
        /// Shared by the linear and non-linear panels. Both Options and NLOptions read it.
        /// </summary>
        private MarkStatus _markStatus;

        public List<Choice<MarkStatus>> MarkStatusOptions { get; } = new List<Choice<MarkStatus>>
        {
            new Choice<MarkStatus>(MarkStatus.Project, "Проектируемая"),
            new Choice<MarkStatus>(MarkStatus.Existing, "Существующая (серая, цвет 8)"),
            new Choice<MarkStatus>(MarkStatus.Temporary, "Временная (оранжевая)"),
        };

        public MarkStatus MarkStatusValue
        {
            get => _markStatus;
            // The status affects the layer and colour of both marking kinds, so both previews are
            // rebuilt.
            set { if (Set(ref _markStatus, value)) { OnPropertyChanged(nameof(MarkLayerInfo)); Changed(); NLChanged(); } }
        }

        /// <summary>Слой, который будет создан по выбранному виду и статусу.</summary>
        public string MarkLayerInfo
        {
            get
            {
                // The number comes from whichever sub-tab is active. With nothing selected the
                // text is empty.
                string number = IsNonLinear ? _nl?.Number : _marking?.Number;
                // For temporary status, when MarkingDrawer.TemporaryOrange is false for this
                // number, a note is added that the permanent marking colour is used.
                return number == null ? "" : "Слой «" + MarkingDrawer.LayerName(number, _markStatus)
                    + "»" + (_markStatus == MarkStatus.Temporary && !MarkingDrawer.TemporaryOrange(number)
                        ? " — цвет постоянной разметки (прим. 1 к табл. А.1)" : "");
            }
        }

        /// <summary>
        /// Switching sub-tab re-notifies the visibility flags and the layer text, which depend on
        /// the active list.
        /// </summary>
        public bool IsNonLinear { get => _nonLinearTab; set { if (Set(ref _nonLinearTab, value)) { OnPropertyChanged(nameof(IsLinear)); OnPropertyChanged(nameof(MarkLayerInfo)); OnPropertyChanged(nameof(ShowLinear)); OnPropertyChanged(nameof(ShowNonLinear)); OnPropertyChanged(nameof(ShowMarkingTools)); } } }
        public bool IsLinear { get => !_nonLinearTab; set => IsNonLinear = !value; }
        public bool ShowLinear => IsMarkingsTab && !_nonLinearTab;
        public bool ShowNonLinear => IsMarkingsTab && _nonLinearTab;
        public List<NonLinearItem> NonLinear { get; }

        public NonLinearItem SelectedNonLinear
        {
            get => _nl;
            set
            {
                // Null is ignored. A new marking resets variant, speed and side, and takes default
                // sign, text and P from the catalog entry.
                if (!Set(ref _nl, value) || value == null) return;
                var m = value.Marking;
                _nlVariant = 0;
                _nlFast = false;
                _nlLeft = false;
                // Sign "1.22" or "3.24" is preferred when listed, otherwise the first listed sign.
                // It stays null when the marking lists no signs.
                _nlSign = m.Signs?.FirstOrDefault(s => s == "1.22" || s == "3.24") ?? m.Signs?.FirstOrDefault();
                _nlText = m.Text;
                // A default P of 0 or less leaves the field empty. NLOptions then rejects it only
                // in crossing mode.
                _nlP = m.PDefault > 0 ? F(m.PDefault) : "";
                foreach (var p in new[] { nameof(NLVariants), nameof(NLVariant), nameof(NLHasVariants),
                    nameof(NLFast), nameof(NLBySpeed), nameof(NLSigns), nameof(NLSign), nameof(NLHasSigns),
                    nameof(NLText), nameof(NLHasText), nameof(NLP), nameof(NLIsCrossing), nameof(NLIsRow),
                    nameof(NLLeft), nameof(NLRight), nameof(NLHint) })
                    OnPropertyChanged(p);
                NLChanged();
            }
        }

        /// <summary>
        /// The choice value is the variant's index in the array, which is what NLVariant stores.
        /// </summary>
        public IEnumerable<Choice<int>> NLVariants => _nl == null ? System.Linq.Enumerable.Empty<Choice<int>>()
            : _nl.Marking.Variants.Select((v, i) => new Choice<int>(i, Cap(v)));
        public bool NLHasVariants => _nl?.Marking.Variants.Length > 0;
        public int NLVariant { get => _nlVariant; set { if (Set(ref _nlVariant, value)) NLChanged(); } }
        public bool NLBySpeed => _nl?.Marking.BySpeed == true;
        public bool NLFast { get => _nlFast; set { if (Set(ref _nlFast, value)) NLChanged(); } }
        /// <summary>
        /// The label is the number followed by the catalog name. An unknown number leaves just the
        /// number and a trailing space.
        /// </summary>
        public IEnumerable<Choice<string>> NLSigns => _nl?.Marking.Signs == null ? System.Linq.Enumerable.Empty<Choice<string>>()
            : _nl.Marking.Signs.Select(s => new Choice<string>(s, s + " " + SignCatalog.Find(s)?.Name));
        public bool NLHasSigns => _nl?.Marking.Signs != null;
        /// <summary>
        /// Null is ignored, so a combo box clearing itself keeps the previous sign.
        /// </summary>
        public string NLSign { get => _nlSign; set { if (value != null && Set(ref _nlSign, value)) NLChanged(); } }
        public bool NLHasText => _nl?.Marking.Text != null;
        public string NLText { get => _nlText; set { if (Set(ref _nlText, value)) NLChanged(); } }
        public bool NLIsCrossing => _nl?.Marking.Mode == PlaceMode.Crossing;
        public string NLP { get => _nlP; set { if (Set(ref _nlP, value)) NLChanged(); } }
        public bool NLIsRow => _nl?.Marking.Mode == PlaceMode.Row;
        public bool NLLeft { get => _nlLeft; set { if (Set(ref _nlLeft, value)) { OnPropertyChanged(nameof(NLRight)); NLChanged(); } } }
        public bool NLRight { get => !_nlLeft; set => NLLeft = !value; }
        public string NLHint
        {
            get
            {
                return _nl?.Marking.Mode switch
                {
                    PlaceMode.Symbol => "Укажите точку (начало символа) и направление движения.",
                    PlaceMode.Row => "Укажите две точки линии, вдоль которой наносится разметка.",
                    PlaceMode.Crossing => "Укажите две точки поперёк проезжей части — от края до края.",
                    PlaceMode.Contour => "Выберите замкнутую полилинию границы и укажите направление движения.",
                    _ => ""
                };
            }
        }

        public Media.ImageSource NLPreview { get; private set; }
        public string NLSummary { get; private set; }
        public string NLError { get; private set; }

        /// <summary>
        /// P is parsed only in crossing mode, with the same dot-or-comma rule as the scales. Other
        /// modes always pass P = 0.
        /// </summary>
        private NonLinearOptions NLOptions()
        {
            double p = 0;
            if (NLIsCrossing && !double.TryParse((_nlP ?? "").Replace('.', ','), NumberStyles.Float, Ru, out p))
                throw new System.ArgumentException("Ширина перехода P: введите число.");
            return new NonLinearOptions
            {
                Status = _markStatus, Marking = _nl.Marking, Variant = _nlVariant, Fast = _nlFast,
                Sign = _nlSign, Text = _nlText, P = p, Left = _nlLeft
            };
        }

        /// <summary>Образец геометрии разметки — для предпросмотра и контроля площади.</summary>
        internal static MarkGeometry SampleGeometry(NonLinearOptions o)
        {
            // The sample is a fixed shape: a row of length 8, a crossing of length 7, a triangle
            // with vertices (0,0), (12,1.5) and (12,-1.5) at angle 0 for contours, and the bare
            // symbol otherwise. DrawNonLinear also calls it just to validate options.
            switch (o.Marking.Mode)
            {
                case PlaceMode.Row: return NonLinearCatalog.Row(o, 8);
                case PlaceMode.Crossing: return NonLinearCatalog.Crossing(o, 7);
                case PlaceMode.Contour:
                    var polygon = new Clipper2Lib.PathD();
                    polygon.Add(new Clipper2Lib.PointD(0, 0)); polygon.Add(new Clipper2Lib.PointD(12, 1.5)); polygon.Add(new Clipper2Lib.PointD(12, -1.5));
                    return NonLinearCatalog.Contour(o, polygon, 0);
                default: return NonLinearCatalog.Symbol(o);
            }
        }

        /// <summary>
        /// Mirrors Changed for the non-linear panel. A non-null NLError disables the non-linear
        /// drawing command.
        /// </summary>
        private void NLChanged()
        {
            OnPropertyChanged(nameof(MarkLayerInfo));
            try
            {
                var o = NLOptions();
                var g = SampleGeometry(o);
                NLError = null;
                NLPreview = MarkingPreview.BuildGeo(g, 150);
                // Symbols report their block name and area. Other modes report the sample's area
                // only as an illustration, since the real area depends on the picked geometry.
                NLSummary = o.Marking.Mode == PlaceMode.Symbol
                    ? $"Блок «{NonLinearDrawer.BlockName(o)}», площадь {g.Area.ToString("0.###", Ru)} м²"
                    : "Площадь считается по месту и записывается в данные штриховки (на образце — " + g.Area.ToString("0.##", Ru) + " м²)";
            }
            catch (System.ArgumentException ex)
            {
                NLError = ex.Message;
                NLSummary = ex.Message;
                NLPreview = null;
            }
            foreach (var p in new[] { nameof(NLPreview), nameof(NLSummary), nameof(NLError) })
                OnPropertyChanged(p);
            CommandManager.InvalidateRequerySuggested();
        }

        public ICommand DrawNonLinearCommand { get; }

        /// <summary>
        /// Building the sample geometry first surfaces option errors in the status line before an
        /// AutoCAD command starts.
        /// </summary>
        private void DrawNonLinear()
        {
            NonLinearOptions o;
            try { o = NLOptions(); SampleGeometry(o); }
            catch (System.ArgumentException ex) { SetStatus(ex.Message, true); return; }
            var m = o.Marking;
            // The busy message repeats the placing hint for the current mode.
            Run("Разметка " + m.Number + ": " + NLHint, doc =>
            {
                SignsService.EnsureLicense();
                var ed = doc.Editor;
                int n = 0;
                double area = 0;
                while (true)
                {
                    var ucs = ed.CurrentUserCoordinateSystem;
                    // Contour mode picks a boundary instead of points. Every other mode falls
                    // through to the point prompts below.
                    if (m.Mode == PlaceMode.Contour)
                    {
                        var pe = new PromptEntityOptions(
                            "\nРазметка " + m.Number + ": замкнутая полилиния границы (Enter — завершить): ") { AllowNone = true };
                        pe.SetRejectMessage("\nНужна полилиния.");
                        pe.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);
                        var sel = ed.GetEntity(pe);
                        if (sel.Status != PromptStatus.OK) break;
                        Clipper2Lib.PathD poly;
                        using (var t = doc.Database.TransactionManager.StartTransaction())
                        {
                            var pl = (Autodesk.AutoCAD.DatabaseServices.Polyline)t.GetObject(sel.ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                            // An open polyline prints a message and the loop asks again. The
                            // transaction is committed because it only read the entity.
                            if (!pl.Closed) { ed.WriteMessage("\nПолилиния не замкнута."); t.Commit(); continue; }
                            poly = NonLinearDrawer.Boundary(pl);
                            t.Commit();
                        }
                        // This angle prompt has no base point. Enter accepts 0 and cancel ends the
                        // loop.
                        var dir = ed.GetAngle(new PromptAngleOptions(
                            m.Number == "1.26" ? "\nНаправление диагоналей <0>: "
                            : "\nНаправление движения (к месту сближения потоков): ")
                        { AllowNone = true, DefaultValue = 0, UseDefaultValue = true });
                        if (dir.Status != PromptStatus.OK && dir.Status != PromptStatus.None) break;
                        double ang = ((dir.Status == PromptStatus.OK ? dir.Value : 0) + UcsAngle(ucs));
                        // The contour geometry is built directly in world coordinates from the
                        // boundary and angle, so it is drawn with the identity matrix. The return
                        // value adds to the total area.
                        var g = NonLinearCatalog.Contour(o, poly, ang);
                        area += NonLinearDrawer.DrawWorld(doc, o, g, Matrix3d.Identity);
                        n++;
                        continue;
                    }
                    var a = ed.GetPoint(new PromptPointOptions(
                        "\nРазметка " + m.Number + ": " + (m.Mode == PlaceMode.Symbol ? "точка вставки" : "первая точка") + " (Enter — завершить): ") { AllowNone = true });
                    // Enter or cancel at the first point ends the loop in both point modes.
                    if (a.Status != PromptStatus.OK) break;
                    var pa = a.Value.TransformBy(ucs);
                    if (m.Mode == PlaceMode.Symbol)
                    {
                        // The default direction is 90° (π/2) in UCS, and the base point stays in
                        // UCS as the prompt needs. The UCS rotation is added afterwards to get a
                        // world angle.
                        var dir = ed.GetAngle(new PromptAngleOptions("\nНаправление движения <90>: ")
                        { UseBasePoint = true, BasePoint = a.Value, AllowNone = true, DefaultValue = System.Math.PI / 2, UseDefaultValue = true });
                        if (dir.Status != PromptStatus.OK && dir.Status != PromptStatus.None) break;
                        double ang = ((dir.Status == PromptStatus.OK ? dir.Value : System.Math.PI / 2) + UcsAngle(ucs));
                        // InsertSymbol returns a tuple, and only its area is summed here.
                        area += NonLinearDrawer.InsertSymbol(doc, o, pa, ang).area;
                        n++;
                    }
                    else
                    {
                        var b = ed.GetPoint(new PromptPointOptions("\nВторая точка: ") { UseBasePoint = true, BasePoint = a.Value });
                        if (b.Status != PromptStatus.OK) break;
                        var pb = b.Value.TransformBy(ucs);
                        // Length and direction come from the world X and Y of the two points,
                        // ignoring Z. For example, (0,0) to (3,4) gives len 5 and ang ≈ 0.927 rad.
                        // The geometry is built for that length and placed at pa rotated by ang.
                        double len = System.Math.Sqrt((pb.X - pa.X) * (pb.X - pa.X) + (pb.Y - pa.Y) * (pb.Y - pa.Y));
                        double ang = System.Math.Atan2(pb.Y - pa.Y, pb.X - pa.X);
                        var g = m.Mode == PlaceMode.Row ? NonLinearCatalog.Row(o, len) : NonLinearCatalog.Crossing(o, len);
                        area += NonLinearDrawer.DrawLocal(doc, o, g, pa, ang, len);
                        n++;
                    }
                }
                SetStatus(n == 0 ? "Отменено" : $"Разметка {m.Number}: нанесено {n}, площадь {area.ToString("0.###", Ru)} м²");
            });
        }

        /// <summary>Угол оси X УСК относительно мировой оси X.</summary>
        private static double UcsAngle(Matrix3d ucs)
        {
            // The angle is measured around world Z from world X to the UCS X axis, in 0..2π. A UCS
            // whose X points along world Y gives π/2.
            return Vector3d.XAxis.GetAngleTo(Vector3d.XAxis.TransformBy(ucs), Vector3d.ZAxis);
        }


        // ---------- Язык и служебное ----------

        private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// At most two decimals with a comma separator: 0.15 gives "0,15" and 2 gives "2".
        /// </summary>
        private static string F(double v) => v.ToString("0.##", Ru);
        /// <summary>
        /// Uppercases only the first character; null and empty strings pass through unchanged.
        /// </summary>
        private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        /// <summary>
        /// The setter is private and only Run changes it. Every change re-queries the commands, so
        /// all buttons are disabled while an operation runs.
        /// </summary>
        public bool IsBusy { get => _busy; private set { if (Set(ref _busy, value)) CommandManager.InvalidateRequerySuggested(); } }
        private bool _busy;
        private bool _statusError;
        private string _status = "Готово";
        private SearchItem _result;
        private List<SignItem> _allSigns;

        public string Status => _status;
        public bool StatusIsError => _statusError;

        /// <summary>
        /// Called from panel code and from inside Run's queued action. Each call replaces both the
        /// text and the error flag.
        /// </summary>
        internal void SetStatus(string text, bool error = false)
        {
            _status = text;
            _statusError = error;
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(StatusIsError));
        }

        /// <summary>
        /// Only the license panel is refreshed; the catalogs and selections are left as they are.
        /// </summary>
        public void Reload()
        {
            License.Refresh();
        }

        private void Run(string busy, System.Action<Document> action)
        {
            // The document is taken when the button is clicked and passed to the action. With no
            // open drawing, nothing is queued and IsBusy stays false.
            var doc = AutoCadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { SetStatus("Нет открытого чертежа", true); return; }
            IsBusy = true;
            SetStatus(busy);
            // ExecuteInCommandContextAsync runs the action in AutoCAD's command context, which is
            // where the Editor prompts used by the actions can run from this modeless panel.
            AutoCadApp.DocumentManager.ExecuteInCommandContextAsync(_ =>
            {
                try
                {
                    // Focus moves to the drawing so the prompts receive keyboard and mouse input.
                    // A failure here is ignored and the action still runs.
                    try { AutocadUi.SetFocusToDwgView(); } catch (System.Exception) { }
                    action(doc);
                }
                catch (UserException ex) { SetStatus(ex.Message, true); }
                catch (System.OperationCanceledException) { SetStatus("Отменено"); }
                catch (System.Exception ex)
                {
                    SetStatus("Ошибка: " + ex.Message, true);
                    doc.Editor.WriteMessage("\nЗнаки и разметка — ошибка:\n" + ex);
                }
                finally { IsBusy = false; }
                // All work above is synchronous, so an already completed task is returned.
                return Task.CompletedTask;
            }, null);
        }
    }
}
