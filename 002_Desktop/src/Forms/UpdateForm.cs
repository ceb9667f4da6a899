using Desktop.Services;
using Velopack;

namespace Desktop.Forms;

/// <summary>
/// Окно «Обновление»: проверяет каталог обновлений, скачивает найденную версию с прогрессом и
/// перезапускает программу уже обновлённой. Программа, поставленная не установщиком, обновляться
/// не может, и окно говорит об этом.
/// </summary>
public sealed class UpdateForm : Form
{
    private readonly AppUpdateService _updateService = new();
    private readonly Label _versionLabel;
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _checkButton;
    private readonly Button _installButton;
    private UpdateInfo? _update;
    private bool _busy;

    public UpdateForm()
    {
        Text = "Обновление " + Config.AppInfo.ProductName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 170);

        _versionLabel = new Label
        {
            Location = new Point(20, 18),
            Size = new Size(380, 22),
            Text = "Установлена версия " + _updateService.CurrentVersion
        };
        _statusLabel = new Label { Location = new Point(20, 46), Size = new Size(380, 40) };
        _progressBar = new ProgressBar { Location = new Point(20, 90), Size = new Size(380, 16), Visible = false };
        _checkButton = new Button { Text = "Проверить", Location = new Point(170, 124), Size = new Size(110, 30) };
        _installButton = new Button { Text = "Установить", Location = new Point(290, 124), Size = new Size(110, 30), Enabled = false };
        _checkButton.Click += async (_, _) => await CheckAsync();
        _installButton.Click += async (_, _) => await DownloadAndApplyAsync();

        Controls.AddRange([_versionLabel, _statusLabel, _progressBar, _checkButton, _installButton]);
        Shown += async (_, _) => await CheckAsync();
    }

    private async Task CheckAsync()
    {
        if (_busy)
        {
            return;
        }

        _update = null;
        _installButton.Enabled = false;
        if (!_updateService.IsInstalled)
        {
            _checkButton.Enabled = false;
            _statusLabel.Text = "Программа запущена не из установки, поэтому обновляться не может. " +
                                "Установите её установщиком с сайта.";
            return;
        }

        SetBusy(true, "Проверяю обновления…");
        try
        {
            _update = await _updateService.CheckForUpdatesAsync(UpdateTrigger.Manual);
            _statusLabel.Text = _update is null
                ? "У вас последняя версия."
                : "Доступна версия " + _update.TargetFullRelease.Version + ".";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Не удалось проверить обновления: " + ex.Message;
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    private async Task DownloadAndApplyAsync()
    {
        if (_update is not { } update || _busy)
        {
            return;
        }

        SetBusy(true, "Скачиваю версию " + update.TargetFullRelease.Version + "…");
        _progressBar.Value = 0;
        _progressBar.Visible = true;
        try
        {
            await _updateService.DownloadUpdatesAsync(update, percent => OnProgress(percent));
            _statusLabel.Text = "Устанавливаю и перезапускаю…";
            _updateService.ApplyUpdatesAndRestart(update);
        }
        catch (Exception ex)
        {
            _progressBar.Visible = false;
            _statusLabel.Text = "Не удалось обновить: " + ex.Message;
            SetBusy(false, null);
        }
    }

    private void OnProgress(int percent)
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => OnProgress(percent)));
            return;
        }

        _progressBar.Value = Math.Max(0, Math.Min(100, percent));
    }

    private void SetBusy(bool busy, string? status)
    {
        _busy = busy;
        if (status is not null)
        {
            _statusLabel.Text = status;
        }

        _checkButton.Enabled = !busy;
        _installButton.Enabled = !busy && _update is not null;
        UseWaitCursor = busy;
    }
}
