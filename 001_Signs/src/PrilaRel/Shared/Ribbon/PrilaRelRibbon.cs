using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace PrilaRel.Shared.Ribbon;

/// <summary>Общая вкладка «PrilaRel» на ленте: панели по разделам и кнопки команд модулей.</summary>
internal static class PrilaRelRibbon
{
    private const string TabId = "PRILAREL_TAB", TabTitle = "PrilaRel";

    /// <summary>Раздел — панель вкладки.</summary>
    public enum Sections { Roads }

    /// <summary>Кнопка: команда, подпись, значки 16 и 32 пикселя, подсказка.</summary>
    public sealed class ButtonSpec
    {
        public string Id = "", Text = "", Command = "", ToolTipTitle = "", ToolTip = "";
        public string? ToolTipExpanded;
        public ImageSource? Image16, Image32;
        public bool Large;
    }

    /// <summary>Добавляет кнопки на панель раздела; если ленты ещё нет — когда она появится.</summary>
    public static void Register(Sections section, params ButtonSpec[] buttons)
    {
        if (ComponentManager.Ribbon is { } ribbon)
        {
            Add(ribbon, section, buttons);
            return;
        }
        EventHandler<RibbonItemEventArgs>? wait = null;
        wait = (_, _) =>
        {
            if (ComponentManager.Ribbon is not { } r) return;
            ComponentManager.ItemInitialized -= wait;
            Add(r, section, buttons);
        };
        ComponentManager.ItemInitialized += wait;
    }

    private static void Add(RibbonControl ribbon, Sections section, ButtonSpec[] buttons)
    {
        var tab = ribbon.Tabs.FirstOrDefault(t => t.Id == TabId);
        if (tab is null)
        {
            tab = new RibbonTab { Id = TabId, Title = TabTitle };
            ribbon.Tabs.Add(tab);
        }
        var panelId = TabId + "_" + section.ToString().ToUpperInvariant();
        var src = tab.Panels.Select(p => p.Source).FirstOrDefault(s => s?.Id == panelId);
        if (src is null)
        {
            src = new RibbonPanelSource { Id = panelId, Title = section switch { Sections.Roads => "Дороги", _ => section.ToString() } };
            tab.Panels.Add(new RibbonPanel { Source = src });
        }
        foreach (var b in buttons)
        {
            // A button already on the panel (e.g. after a reload) is not added again.
            if (src.Items.Any(i => i.Id == b.Id)) continue;
            src.Items.Add(new RibbonButton
            {
                Id = b.Id, Text = b.Text, ShowText = true, ShowImage = true,
                Image = b.Image16, LargeImage = b.Image32,
                Size = b.Large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = b.Large ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal,
                ToolTip = new RibbonToolTip { Title = b.ToolTipTitle, Content = b.ToolTip, ExpandedContent = b.ToolTipExpanded },
                CommandParameter = b.Command, CommandHandler = Runner.Instance,
            });
        }
    }

    /// <summary>Запуск команды кнопки в активном чертеже.</summary>
    private sealed class Runner : ICommand
    {
        public static readonly Runner Instance = new();

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        // Two Esc cancel a running command first, as menu macros do.
        public void Execute(object? parameter) =>
            AcadApp.DocumentManager.MdiActiveDocument?.SendStringToExecute("\u0003\u0003_" + parameter + " ", true, false, true);
    }
}
