/*
 * Builds a WPF panel for one product's licence, made of a state line, a note, a key box and three
 * buttons wired to ProductLicense. Clicks on activate and trial go through Run, which disables
 * those two buttons and posts a progress message. It then passes the server's result text to the
 * status callback and ends with Refresh, which re-reads the licence state. Copy request needs a
 * key and puts the offline request text on the clipboard without contacting the server.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>The licence's state, a key box and the activation buttons; results go to the status callback.</summary>
    internal sealed class LicensePanel : StackPanel
    {
        private readonly ProductLicense _license;
        private readonly Action<string> _status;
        private readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        private readonly TextBox _key = new() { Margin = new Thickness(0, 2, 0, 2), ToolTip = "Ключ лицензии" };
        private readonly Button _activate = new() { Content = "Активировать" };
        private readonly Button _trial = new() { Content = "Пробный период" };
        private readonly Button _copy = new() { Content = "Копировать запрос" };

        public LicensePanel(ProductLicense license, string title, Action<string> status, string note)
        {
            _license = license; _status = status;
            Margin = new Thickness(6);
            Children.Add(new TextBlock { Text = $"Лицензия «{title}»", FontWeight = FontWeights.Bold });
            Children.Add(_state);
            Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
            Children.Add(new TextBlock { Text = "Ключ:", Margin = new Thickness(0, 6, 0, 0) });
            Children.Add(_key);
            var buttons = new WrapPanel();
            foreach (var button in new[] { _activate, _trial, _copy })
            {
                button.Margin = new Thickness(0, 2, 6, 2);
                button.Padding = new Thickness(8, 2, 8, 2);
                buttons.Children.Add(button);
            }
            _copy.ToolTip = "Запрос активации для компьютера без доступа к серверу лицензий";
            Children.Add(buttons);

            _activate.Click += async (s, e) =>
            {
                // The emptiness check trims here, but ActivateAsync gets the raw text because it
                // trims the key itself.
                if (_key.Text.Trim().Length == 0) { _status("Введите ключ лицензии."); return; }
                await Run(() => _license.ActivateAsync(_key.Text));
            };
            // No key check here, because a trial request is sent with no key.
            _trial.Click += async (s, e) => await Run(_license.StartTrialAsync);
            _copy.Click += (s, e) =>
            {
                if (_key.Text.Trim().Length == 0) { _status("Введите ключ лицензии."); return; }
                try
                {
                    // Clipboard access can fail, for example when another program holds the
                    // clipboard. The catch below turns that into a status message so the click
                    // handler does not throw.
                    Clipboard.SetText(_license.OfflineRequestText(_key.Text));
                    _status("Запрос активации скопирован в буфер обмена. Отправьте его в поддержку PrilaRel.");
                }
                catch (Exception ex) { _status("Не удалось скопировать запрос: " + ex.Message); }
            };
            // Shows the state loaded from the licence file before any button is clicked.
            Refresh();
        }

        private async Task Run(Func<Task<string>> request)
        {
            // Both server buttons are off while the request runs, so a second click cannot start
            // an overlapping request. The copy button stays enabled.
            _activate.IsEnabled = _trial.IsEnabled = false;
            _status("Обращение к серверу лицензий…");
            // The finally block restores the buttons through Refresh even if the request throws,
            // and it also shows the new state that a successful answer stored.
            try { _status(await request()); }
            finally { Refresh(); }
        }

        private void Refresh()
        {
            var state = _license.State;
            // A null Expires gives an empty date, so a Licensed state with no expiry shows the
            // open-ended message.
            string until = _license.Expires is { } end ? end.ToLocalTime().ToString("dd.MM.yyyy") : "";
            _state.Text = state switch
            {
                LicenseState.Licensed => until.Length > 0 ? $"Лицензия активирована до {until}." : "Лицензия активирована.",
                LicenseState.Trial => $"Пробный период до {until}.",
                _ => _license.DenyReason(),
            };
            // Activation is always offered again after a request, including over an existing
            // licence.
            _activate.IsEnabled = true;
            // A trial never replaces a licence, and the server gives one trial per machine.
            _trial.IsEnabled = state is LicenseState.NotActivated or LicenseState.Invalid;
        }
    }
}
