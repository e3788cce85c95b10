/*
 * View model of the licence block: it holds the key the user types, shows the licence state as
 * text and as a flag, and offers three commands. Activation and trial go through Run, which
 * reports progress and the outcome through the status callback supplied by the owner and then
 * refreshes LicenseOk and StateText. Saving a request writes the offline activation text for the
 * trimmed key to a file the user picks. WPF re-queries the commands' availability through
 * RelayCommand's RequerySuggested hook.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using Obbeto.Civil.Infrastructure;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Блок лицензии в палитре: состояние, ключ, активация, пробный период, офлайн-запрос.</summary>
    internal sealed class LicensePanel : ObservableObject
    {
        private readonly ProductLicense _license;
        private readonly Action<string> _status;
        private string _key;
        private bool _licenseOk;

        public LicensePanel(ProductLicense license, string title, Action<string> status, string note)
        {
            _license = license;
            _status = status;
            Title = title;
            Note = note;
            // Taken once here and afterwards refreshed only by Run, so a trial that expires while
            // the panel is open shows as usable until the next request.
            _licenseOk = license.CanUse;
            // Activation is enabled only for a non-blank key, and the key is trimmed before it is
            // sent.
            ActivateCommand = new RelayCommand(() => Run(() => _license.Activate(Key?.Trim())), () => !string.IsNullOrWhiteSpace(Key));
            // A trial can be started only from NotActivated; a licensed, running or expired trial
            // state disables the command.
            TrialCommand = new RelayCommand(() => Run(_license.StartTrial), () => _license.State == LicenseState.NotActivated);
            SaveRequestCommand = new RelayCommand(SaveRequest, () => !string.IsNullOrWhiteSpace(Key));
        }

        public string Title { get; }
        public string Note { get; }
        public string Key { get => _key; set => Set(ref _key, value); }
        public bool LicenseOk { get => _licenseOk; private set => Set(ref _licenseOk, value); }
        public ICommand ActivateCommand { get; }
        public ICommand TrialCommand { get; }
        public ICommand SaveRequestCommand { get; }

        public string StateText
        {
            get
            {
                switch (_license.State)
                {
                    case LicenseState.Licensed: return "Лицензия активирована.";
                    // TrialEndsUtc is shown as a local date, so near midnight the day may differ
                    // from the UTC end.
                    case LicenseState.Trial: return "Пробный период до " + _license.TrialEndsUtc.ToLocalTime().ToString("dd.MM.yyyy") + ".";
                    default: return _license.DenyReason();
                }
            }
        }

        /// <summary>A request to the licence server; its result or error goes to the status line.</summary>
        private async void Run(Func<Task> request)
        {
            try
            {
                // Shown before the await, so the status line reports the wait while the server
                // answers.
                _status("Связь с сервером лицензий…");
                await request();
                _status(StateText);
            }
            catch (LicenseException ex) { _status(ex.Message); }
            // Reached after success or after a LicenseException, so the flag and text follow the
            // licence's state after either outcome.
            LicenseOk = _license.CanUse;
            OnPropertyChanged(nameof(StateText));
        }

        private void SaveRequest()
        {
            var dlg = new SaveFileDialog { Title = "Запрос на активацию", Filter = "Текст (*.txt)|*.txt", FileName = "activation-request.txt" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // Key is non-blank here because the command is enabled only then.
                File.WriteAllText(dlg.FileName, _license.OfflineRequestText(Key.Trim()));
                _status("Запрос сохранён: «" + Path.GetFileName(dlg.FileName) + "». Отправьте его в PrilaRel.");
            }
            catch (IOException ex) { _status("Не удалось сохранить запрос: " + ex.Message); }
        }
    }
}
