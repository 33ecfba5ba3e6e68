using System;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;

namespace NORSAVAN.Updater
{
    /// <summary>
    /// Shows the installed and the latest version and installs the latest one through msiexec.
    /// </summary>
    internal sealed class UpdaterForm : Form
    {
        private readonly InstalledState _state;
        private readonly VersionCheck _check;
        private readonly Label _latestLabel = new Label { AutoSize = true, Top = 40, Left = 12 };
        private readonly Button _refreshButton = new Button { Text = "Проверить", Top = 75, Left = 12, Width = 120 };
        private readonly Button _installButton = new Button { Top = 75, Left = 140, Width = 120, Enabled = false };
        private Version _latest;

        internal UpdaterForm(InstalledState state, VersionCheck check)
        {
            _state = state;
            _check = check;
            Text = "Обновление";
            ClientSize = new System.Drawing.Size(300, 115);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            _installButton.Text = state.NeedsRepair ? "Восстановить" : "Обновить";
            Controls.Add(new Label { AutoSize = true, Top = 15, Left = 12, Text = "Установленная версия: " + (state.Installed ? state.Version : "нет") });
            Controls.Add(_latestLabel);
            Controls.Add(_refreshButton);
            Controls.Add(_installButton);
            _refreshButton.Click += async (s, e) => await ShowLatestAsync(_check.RefreshAsync());
            _installButton.Click += async (s, e) => await InstallAsync();
            Load += async (s, e) => await ShowLatestAsync(_check.GetOpeningVersionAsync());
        }

        private async System.Threading.Tasks.Task ShowLatestAsync(System.Threading.Tasks.Task<Version> fetch)
        {
            _latestLabel.Text = "Последняя версия: проверка...";
            try
            {
                _latest = await fetch;
                _latestLabel.Text = "Последняя версия: " + _latest;
                _installButton.Enabled = _state.NeedsRepair || !_state.Installed || _latest > Policy.ParseVersion(_state.Version);
            }
            catch (Exception ex)
            {
                _latestLabel.Text = "Последняя версия: недоступна";
                ShowError(ex);
            }
        }

        private async System.Threading.Tasks.Task InstallAsync()
        {
            _installButton.Enabled = _refreshButton.Enabled = false;
            try
            {
                Services.RequireClosedCad();
                var target = UpdateDownload.CachePath(_latest);
                using (var client = new HttpClient())
                    await UpdateDownload.FetchAsync(client, target, Policy.VerifyMsi, CancellationToken.None);
                Services.StartMsi((_state.NeedsRepair ? "/fa" : "/i") + " \"" + target + "\"");
                Close();
            }
            catch (Exception ex)
            {
                ShowError(ex);
                _installButton.Enabled = _refreshButton.Enabled = true;
            }
        }

        private static void ShowError(Exception ex)
        {
            MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
