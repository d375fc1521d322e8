/*
 * Shows the version change and the current self-update stage, with a percentage bar only while
 * downloading. ShowStageAsync sets the text and resets the bar for each stage, SetDownloadProgress
 * moves it, and the window refuses to close until Finish is called.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FenbeRix.Services;

namespace FenbeRix;

public partial class SelfUpdateProgressWindow : Window
{
    private const string DownloadStage = "Скачивание нового Updater…";
    /// <summary>
    /// Set only by Finish; until then OnClosing cancels every close attempt, including the user's.
    /// </summary>
    private bool _canClose;

    internal SelfUpdateProgressWindow(string currentVersion, string newVersion)
    {
        InitializeComponent();
        Versions.Text = $"{currentVersion} → {newVersion}";
    }

    internal async Task ShowStageAsync(SelfUpdateStage stage)
    {
        Stage.Text = stage switch
        {
            SelfUpdateStage.Downloading => DownloadStage,
            SelfUpdateStage.Verifying => "Проверка скачанного файла…",
            SelfUpdateStage.PreparingRestart => "Подготовка к перезапуску…",
            _ => throw new ArgumentOutOfRangeException(nameof(stage))
        };
        DownloadProgress.Value = 0;
        // Only the download stage gets a determinate bar; later stages show an indeterminate one.
        DownloadProgress.IsIndeterminate = stage != SelfUpdateStage.Downloading;
        // Yields at background priority so the new text and bar can render before the caller
        // continues.
        await Dispatcher.Yield(DispatcherPriority.Background);
    }

    internal void SetDownloadProgress(double percentage)
    {
        // Ignored after Finish or outside the download stage, where the bar is indeterminate.
        if (_canClose || DownloadProgress.IsIndeterminate)
            return;
        DownloadProgress.Value = percentage;
        Stage.Text = $"{DownloadStage} {percentage:F0}%";
    }

    internal void Finish()
    {
        _canClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        e.Cancel = !_canClose;
    }
}
