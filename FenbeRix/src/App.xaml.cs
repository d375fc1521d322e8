/*
 * Starts the program: parses the command line, prepares the profile with the bundled publisher key
 * and licences, settles an interrupted self-update, runs the self-update for -selfupdate in its
 * progress window, and then opens MainWindow, whose result becomes the exit code. A failure on
 * the way, a refused -root included, is logged and shown, and the exit code is 1.
 */
using System.Windows;
using FenbeRix.Services;
using DayZUpdater.Core;

namespace FenbeRix;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (ParseArguments(e.Args) is { } error)
        {
            MessageBox.Show(error, "Updater", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(BadArguments);
            return;
        }
        try
        {
            var key = BundledTrust.Key();
            var profile = ClientProfile.Storage;
            profile.Initialize(key);
            BundledTrust.ExportLicenses(profile);
            FileLogger.Initialize();
            var client = new SelfUpdateClient(UpdateSession.CreateHttpClient(), AppContext.BaseDirectory, key);
            await client.RecoverAtStartupAsync(CancellationToken.None);
            if (Command.Mode == UpdaterMode.SelfUpdate && await SelfUpdateAsync(client)) return;
            MainWindow = new MainWindow();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
        catch (Exception exception)
        {
            FileLogger.Log(exception.ToString());
            MessageBox.Show(exception.Message, "Updater", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>True when the helper took over and this process must exit for the swap.</summary>
    private async Task<bool> SelfUpdateAsync(SelfUpdateClient client)
    {
        var offer = await client.CheckAsync(BundledTrust.Bootstrap().ApiEndpoints, CancellationToken.None);
        if (offer is null || !offer.Release.IsNewer(client.CurrentVersion)) return false;
        var window = new SelfUpdateProgressWindow(client.CurrentVersion, offer.Release.Version);
        window.Show();
        try
        {
            await client.InstallAsync(offer, OriginalArguments, new Progress<double>(window.SetDownloadProgress),
                CancellationToken.None, window.ShowStageAsync);
        }
        finally { window.Finish(); }
        Shutdown(0);
        return true;
    }
}
