/*
 * Builds, in code, a WPF panel that shows the state of a ProductLicense and lets the user activate
 * it with a key, start a trial or produce an offline request text. Every button click goes through
 * Send or Offline. Send disables the buttons for the length of the server call, then calls
 * Refresh. Refresh rereads the license, recolours the state line and raises PropertyChanged for
 * LicenseOk so bindings on the panel update. Messages go out through the status callback, and the
 * changed callback fires only after the server grants a license.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrilaRel.Shared.Licensing;

/// <summary>
/// Блок лицензии в палитре: состояние, ввод ключа и активация, пробный период,
/// текст офлайн-заявки для копирования.
/// </summary>
internal sealed class LicensePanel : UserControl, INotifyPropertyChanged
{
    private readonly ProductLicense _license;
    private readonly Action<string> _status;
    private readonly Action? _changed;
    private readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _key = new();
    private readonly TextBox _offline = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas") };
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };

    public event PropertyChangedEventHandler? PropertyChanged;

    public LicensePanel(ProductLicense license, string title, Action<string> status, Action? changed = null)
    {
        _license = license;
        _status = status;
        _changed = changed;
        // The key is trimmed both here and in NoKey, so a key made only of spaces counts as
        // missing and is never sent.
        AddButton("Активировать", () => Send(() => _license.ActivateAsync(_key.Text.Trim()), true));
        AddButton($"Пробный период ({LicenseApi.TrialDays} дн.)", () => Send(_license.StartTrialAsync, false));
        AddButton("Офлайн-заявка", Offline);
        var root = new StackPanel { Margin = new Thickness(4) };
        root.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold });
        root.Children.Add(_state);
        root.Children.Add(new TextBlock { Text = "Ключ:" });
        root.Children.Add(_key);
        root.Children.Add(_buttons);
        root.Children.Add(_offline);
        Content = root;
        Refresh();
    }

    /// <summary>Работа разрешена лицензией.</summary>
    public bool LicenseOk => _license.CanUse;

    /// <summary>Перечитывает лицензию и обновляет блок.</summary>
    public void Refresh()
    {
        _license.Refresh();
        _state.Text = _license.DenyReason();
        _state.Foreground = LicenseOk ? Brushes.ForestGreen : Brushes.IndianRed;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LicenseOk)));
    }

    private void AddButton(string text, Action click)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1) };
        b.Click += (s, e) => click();
        _buttons.Children.Add(b);
    }

    private bool NoKey()
    {
        if (_key.Text.Trim().Length > 0) return false;
        _status("Введите ключ лицензии");
        return true;
    }

    private async void Send(Func<Task<LicenseResponse>> call, bool needsKey)
    {
        // Only activation needs a key; the trial request is sent without one.
        if (needsKey && NoKey()) return;
        _buttons.IsEnabled = false;
        _status("Связь с сервером лицензий...");
        // The request runs off the UI thread; the panel is updated back on it.
        var r = await Task.Run(call);
        _buttons.IsEnabled = true;
        // Refresh runs even after a refusal, so the state line always reflects whatever license
        // file the call left in place.
        Refresh();
        _status(r.Granted ? "Лицензия получена" : r.Message ?? "Сервер лицензий отказал");
        if (r.Granted) _changed?.Invoke();
    }

    private void Offline()
    {
        if (NoKey()) return;
        // The request text is built synchronously from the trimmed key by
        // ProductLicense.OfflineRequest. Selecting it and moving focus to the box lets the user
        // copy it at once.
        _offline.Text = _license.OfflineRequest(_key.Text.Trim());
        _offline.SelectAll();
        _offline.Focus();
        _status("Заявка готова: скопируйте её текст и передайте для активации");
    }
}
