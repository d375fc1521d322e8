/*
 * Drives the updater's single window: it loads a signed catalogue into an UpdateSession, shows
 * download mirrors with health, latency and measured speed, and runs quick checks, full
 * verification or repair against a chosen game folder. Every long task goes through ExecuteAsync,
 * which hands the work to the OperationGate along with the window's lifetime token and toggles
 * buttons through a busy callback. The outcome lands in _result, which becomes the process exit
 * code for command-line modes. Startup loads the catalogue and, for a startup command, runs one
 * operation and shuts down. Mirror health and speed results are cached per (Id, BaseUrl) and
 * pruned whenever the mirror list changes.
 */
using System.Net.Http;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows;
using FenbeRix.Services;
using System.Linq;
using System.Windows.Controls;
using System.IO;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using System.Windows.Media;
using DayZUpdater.Core;

namespace FenbeRix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Native id of the calling thread, written into every audit line so entries from different
    /// threads can be told apart.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private readonly ProfileStorage _profile = ClientProfile.Storage;
    private readonly HttpClient _http = UpdateSession.CreateHttpClient();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer = new();
    /// <summary>
    /// Last health result per mirror, keyed by id and base URL together so a changed URL under the
    /// same id starts with no history. Latency-only probes update entries here but never create
    /// them.
    /// </summary>
    private readonly Dictionary<(string Id, string Endpoint), MirrorObservation> _observations = new();
    /// <summary>
    /// Speed-test results in bytes per second under the same key; only TestMirror fills this, and
    /// the grid's speed column reads it.
    /// </summary>
    private readonly Dictionary<(string Id, string Endpoint), double> _speeds = new();
    private UpdateSession? _session;
    /// <summary>
    /// Starts with no root, no mirror and Russian text until the saved profile is read in the
    /// constructor.
    /// </summary>
    private ClientSettings _settings = new("", null);
    private readonly OperationGate _operation = new();
    /// <summary>
    /// FileActivity of the run in progress, polled by _activityTimer and replaced at the start of
    /// each RunAsync.
    /// </summary>
    private FileActivity? _activity;
    private readonly System.Windows.Threading.DispatcherTimer _activityTimer = new()
    { Interval = FileActivity.RefreshInterval };
    /// <summary>
    /// Cursor passed by ref to ReadHistory so the list box is rebuilt only when the history has
    /// changed.
    /// </summary>
    private int _activityRevision;
    /// <summary>
    /// Previous disk byte count and timestamp, used by RenderActivity to turn cumulative counters
    /// into a per-interval disk rate.
    /// </summary>
    private long _lastDisk, _sampleTime;
    private readonly TransferRate _networkRate = new();
    /// <summary>
    /// True while a mirror check runs; together with _retryMirrors it allows at most one pass in
    /// flight plus one trailing full pass.
    /// </summary>
    private bool _checking;
    private bool _retryMirrors;
    /// <summary>
    /// Becomes the process exit code at shutdown, so it starts as Failed and only a completed
    /// operation sets Updated or Unchanged.
    /// </summary>
    private RootOperationResult _result = RootOperationResult.Failed;
    /// <summary>
    /// _startupCommand marks a command-line run that performs one operation and exits;
    /// _closeRequested records that the window should close once the current operation ends.
    /// </summary>
    private bool _startupCommand, _closeRequested, _english;
    /// <summary>
    /// Set when the folder holds a pending transaction marker or its state could not be read; it
    /// pins the folder and blocks cache cleaning.
    /// </summary>
    private bool _installationPending;
    private string? _installedVersion, _availableVersion, _selectedMirror;
    /// <summary>
    /// Each entry is a resource key plus its Russian and English text. ApplyLanguage writes the
    /// chosen text into application resources, which the XAML reads through DynamicResource, so
    /// switching language relabels the window without rebuilding it.
    /// </summary>
    private static readonly (string Name, string Ru, string En)[] UiStrings =
    [
        ("SettingsText", "Настройки", "Settings"), ("InstallText", "Установка", "Installation"),
        ("FolderText", "Каталог игры", "Game folder"), ("BrowseText", "Обзор…", "Browse…"),
        ("ComponentsText", "Компоненты", "Components"), ("RepairText", "Восстановить / Обновить", "Repair / Update"), ("FullText", "Проверить файлы", "Verify files"), ("QuickText", "Быстрая проверка", "Quick check"), ("CancelText", "Отмена", "Cancel"),
        ("MirrorsText", "Серверы обновлений", "Download mirrors"), ("ServerText", "Сервер", "Server"),
        ("HealthText", "Статус", "Status"), ("LatencyText", "Задержка", "Latency"),
        ("SpeedText", "Скорость", "Speed"), ("RetryText", "Повторить подключение", "Retry connection"),
        ("TestText", "Тест скорости", "Speed test"), ("DetailsText", "Подробности", "Details"),
        ("MinimizeText", "Свернуть", "Minimize"), ("CloseText", "Закрыть", "Close"),
        ("LogText", "Журнал", "Log"), ("RefreshText", "Обновить зеркала", "Refresh mirrors")
    ];

    /// <summary>
    /// Check and Verify only read the folder, so every repair and cache-cleaning path tests this
    /// flag.
    /// </summary>
    private static bool ReadOnlyCommand =>
        App.Command.Mode is UpdaterMode.Check or UpdaterMode.Verify;

    /// <summary>
    /// Fixes the window size, loads settings and the root, applies the language and wires both
    /// timers; the catalogue itself loads only after Loaded fires.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Clamp to the work area, then pin min and max to the result so the borderless window
        // keeps one fixed size. For example, 980×720 becomes 980×680 when the work area is 680
        // high.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        MinWidth = MaxWidth = Width;
        MinHeight = MaxHeight = Height;
        RepairButton.IsEnabled = !ReadOnlyCommand;
        FileLogger.Initialize();
        // File mutations reported by LocalFiles go into the same log as the rest of the window.
        LocalFiles.MutationLog = FileLogger.Log;
        try
        {
            // A missing settings file keeps the defaults, and a saved mirror id that fails the
            // Format.Id pattern is dropped so Automatic is used instead.
            _settings = _profile.ReadSettings<ClientSettings>() ?? _settings;
            if (_settings.MirrorId is { } savedMirror && !Format.Id().IsMatch(savedMirror))
                _settings = _settings with { MirrorId = null };
        }
        catch (Exception exception)
        { FileLogger.Log(exception.ToString()); }
        // In a trial install the boundary fixes the root, and a root passed on the command line is
        // checked against it before use.
        var trial = TrialInstallBoundary.Current;
        if (App.Command.UpdateRoot is { } commandRoot) trial?.RequireRoot(commandRoot);
        // With no root chosen the box is empty, and RefreshRoot then leaves the action buttons
        // disabled.
        GameRoot.Text = GameRootSelection.SelectForCommand(App.Command, AppContext.BaseDirectory, trial?.Root) ?? "";
        _english = _settings.Language == "en";
        ApplyLanguage();
        RefreshRoot();
        // The activity timer repaints progress, and the mirror timer runs latency-only probes;
        // ReloadAsync sets the mirror timer's interval.
        _activityTimer.Tick += (_, _) => RenderActivity(true);
        _timer.Tick += async (_, _) => await CheckMirrorsAsync(true);
        // Startup waits for Loaded so status text and dialogs have a shown window to attach to.
        Loaded += async (_, _) => await StartupAsync();
    }

    /// <summary>
    /// Loads the catalogue, then for a command-line mode runs one operation and shuts down with
    /// _result as the exit code. full is off only for Check, and repair is on for Install, Update
    /// and Repair, so Verify does a full read-only pass and Check does a quick one. The operation
    /// is skipped if the catalogue failed to load, a close was requested or loading was cancelled.
    /// The process still exits with the current code, which is Failed when nothing ran.
    /// </summary>
    private async Task StartupAsync()
    {
        FileLogger.Log($"Режим запуска · PID={Environment.ProcessId} · mode={App.Command.Mode} · " +
            $"args={JsonSerializer.Serialize(App.OriginalArguments)}");
        // Interface and SelfUpdate keep the interactive window; every other mode is a one-shot
        // command.
        _startupCommand = App.Command.Mode is not UpdaterMode.Interface and not UpdaterMode.SelfUpdate;
        // ReloadAsync is the normal connection/catalog path and remains available on Retry.
        await ReloadAsync();
        if (!_startupCommand) return;
        if (_session != null && !_closeRequested && _result != RootOperationResult.Cancelled)
            await RunAsync(App.Command.Mode != UpdaterMode.Check,
                App.Command.Mode is UpdaterMode.Install or UpdaterMode.Update or UpdaterMode.Repair, "CLI", App.Command);
        // Marking the close as requested stops OnClosing from rewriting _result to Cancelled
        // during this shutdown.
        _closeRequested = true;
        Application.Current.Shutdown((int)_result);
    }

    /// <summary>
    /// One audit line: a UTC timestamp in round-trip format, the process id, the native thread id,
    /// the source tag and free-form details.
    /// </summary>
    private static void AuditOperation(string source, string details) =>
        FileLogger.Log(
            $"{DateTimeOffset.UtcNow:O} PID={Environment.ProcessId} TID={GetCurrentThreadId()} source={source} {details}");

    /// <summary>
    /// While an operation runs, closing is refused and the operation is cancelled; the busy
    /// callback in ExecuteAsync closes the window once the operation ends. A command-line run
    /// closed before it finishes exits with Cancelled through a deferred Shutdown instead of a
    /// plain close.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_operation.IsActive)
        {
            e.Cancel = true;
            _closeRequested = true;
            _operation.Cancel();
        }
        else if (_startupCommand && !_closeRequested)
        {
            _closeRequested = true;
            _result = RootOperationResult.Cancelled;
            e.Cancel = true;
            // Shutdown is posted rather than called, so it runs after this closing handler has
            // returned.
            Dispatcher.BeginInvoke(() => Application.Current.Shutdown((int)_result));
        }
        base.OnClosing(e);
        // The audit records whether this close was vetoed.
        AuditOperation("WPF/Closing",
            $"active={_operation.IsActive} closeVetoed={e.Cancel}");
    }

    /// <summary>
    /// Stops the probe timer first, then cancels the lifetime token so late callbacks see shutdown,
    /// and only then disposes the HTTP client and the token source.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        AuditOperation("WPF/Closed", $"active={_operation.IsActive}");
        AuditOperation("WPF/LifetimeCancel",
            $"active={_operation.IsActive} alreadyCancelled={_lifetime.IsCancellationRequested}");
        _lifetime.Cancel();
        _http.Dispose();
        _lifetime.Dispose();
        base.OnClosed(e);
    }

    private void Browse(object sender, RoutedEventArgs e)
    {
        // Trial/launcher commands deliberately pin the root. Keep the visible control disabled too,
        // rather than relying only on RefreshRoot's operation-state path.
        if (_operation.IsActive || _installationPending || App.Command.LocksGameRoot ||
            TrialInstallBoundary.Current != null)
            return;
        var dialog = new OpenFolderDialog();
        // The dialog opens at the box's folder, or at the saved root when the box is empty, but
        // only if that path is absolute and exists.
        string existing = string.IsNullOrEmpty(GameRoot.Text) ? _settings.Root : GameRoot.Text;
        if (!string.IsNullOrWhiteSpace(existing) && Path.IsPathFullyQualified(existing) && Directory.Exists(existing))
            dialog.InitialDirectory = existing;
        if (dialog.ShowDialog(this) == true) GameRoot.Text = dialog.FolderName;
    }

    /// <summary>
    /// Retry button handler; it runs the same load as startup.
    /// </summary>
    private async void LoadCatalog(object sender, RoutedEventArgs e) => await ReloadAsync();

    /// <summary>
    /// Builds a fresh UpdateSession from the bundled key and bootstrap endpoints, loads the
    /// catalogue, then rebuilds the mirror list, component boxes and probe timer. _session is
    /// replaced only after LoadAsync succeeds, so a failed retry keeps the previous session. On
    /// failure the status line is set and the exception is rethrown, so ExecuteAsync logs it and
    /// records Failed.
    /// </summary>
    private Task ReloadAsync() => ExecuteAsync(async ct =>
    {
        ApiStatus.Text = T("Подключение…", "Connecting…");
        try
        {
            byte[] trustedKey = BundledTrust.Key();
            var bootstrap = BundledTrust.Bootstrap();
            // The low-space trial applies only inside an isolated trial profile when an
            // environment variable equals 1. It reports zero free bytes so the insufficient-space
            // path can be exercised.
            bool lowSpaceTrial = ClientProfile.IsolatedTrial &&
                Environment.GetEnvironmentVariable("ELVERIA_UPDATER_TRIAL_LOW_SPACE") == "1";
            var session = new UpdateSession(_http, trustedKey, _profile.MetadataFile,
                ClientProfile.IsolatedTrial ? _profile.PathFor("chunks") : null,
                availableSpace: lowSpaceTrial ? static _ => 0L : null,
                requireMetadataPath: _profile.RequirePath);
            // The estimate may arrive off the UI thread, so the update is marshalled with
            // Dispatcher.Invoke. Storing the plan in Tag also stops RefreshRoot from overwriting
            // this text with the plain free-space line.
            session.SpaceEstimated = plan => Dispatcher.Invoke(() =>
            {
                DiskSpaceStatus.Text = $"Диск {plan.Volume} · свободно {DisplayFormat.Size(plan.Available, false)} · нужно {DisplayFormat.Size(plan.Required, false)}\n" +
                    $"Загрузка до {DisplayFormat.Size(plan.Download, false)} · дополнительный кэш {DisplayFormat.Size(plan.Cache, false)}" +
                    (plan.Fits ? "" : "\nНедостаточно места.");
                DiskSpaceStatus.Tag = plan;
                DiskSpaceStatus.Foreground = plan.Fits ? (Brush)FindResource("Muted") : Brushes.LightSalmon;
            });
            await session.LoadAsync(bootstrap.ApiEndpoints, ct);
            var connection = session.Connection;
            _session = session;
            _availableVersion = connection.Metadata.Index.GameVersion;
            RenderConnection();
            RenderVersions();
            // Only an interactive Interface launch cleans completed cache at load, and only for an
            // existing folder. It passes false here, whereas CleanCacheAsync passes true after the
            // user confirms.
            if (App.Command.Mode == UpdaterMode.Interface && Directory.Exists(GameRoot.Text.Trim()))
            {
                string root = GameRoot.Text.Trim();
                await Task.Run(() => session.CleanCompletedCache(root, false), ct);
            }
            // The new session's mirrors may differ, so health and speed cached from the old
            // session are dropped.
            _observations.Clear();
            _speeds.Clear();
            // The first choice, Automatic, has a null id and is also the fallback when the saved
            // mirror no longer exists.
            var mirrorChoices = new[] { new Choice(null, T("Автоматически", "Automatic")) }
                .Concat(session.DownloadMirrors.Where(item => item.Enabled)
                    .Select(item => new Choice(item.Id, UpdateSession.MirrorLabel(session.DownloadMirrors, item.Id)))).ToArray();
            MirrorChoice.ItemsSource = mirrorChoices;
            MirrorChoice.SelectedItem = mirrorChoices.FirstOrDefault(choice => choice.Id == _settings.MirrorId) ?? mirrorChoices[0];
            // The ticks on enabled boxes are remembered by project id, so a Retry does not reset
            // choices the user made.
            var checkedBeforeReload = ProjectOptions.Children.OfType<CheckBox>()
                .Where(box => box.IsEnabled).ToDictionary(box => (string)box.Tag,
                    box => box.IsChecked == true, StringComparer.Ordinal);
            ProjectOptions.Children.Clear();
            var resume = connection.Cached.Resume;
            foreach (var project in session.Projects)
            {
                // Preselection order: a trial install ticks only trial projects; otherwise an
                // interrupted install's resume list wins; otherwise the tick from before this
                // reload; otherwise the catalogue default for the command. Unavailable projects
                // are never ticked, and the boxes are locked for trials and command-line runs.
                bool preselected = TrialInstallBoundary.Current != null
                    ? TrialInstallBoundary.IsTrialProject(project.Id)
                    : resume != null ? resume.Components.Contains(project.Id)
                    : checkedBeforeReload.TryGetValue(project.Id, out bool old) ? old
                    : UpdateSession.IsInitiallySelected(project, App.Command);
                ProjectOptions.Children.Add(new CheckBox
                {
                    Content = project.Available ? project.DisplayName
                        : T($"{project.DisplayName} (недоступен)", $"{project.DisplayName} (unavailable)"),
                    Tag = project.Id,
                    IsEnabled = project.Available && TrialInstallBoundary.Current == null && !_startupCommand,
                    IsChecked = project.Available && preselected,
                    Margin = new Thickness(0, 4, 17, 4)
                });
            }
            // Steady-state refreshes are intentionally slow.
            _timer.Stop();
            // The timer was stopped above so no latency tick runs before the first full check
            // fills _observations; it restarts after that check.
            _timer.Interval = TimeSpan.FromSeconds(60);
            RenderMirrors();
            await CheckMirrorsAsync(false);
            _timer.Start();
            // Api is null when the session fell back to the saved catalogue.
            Report(connection.Api == null ? "Доступна проверка по сохранённому каталогу." : "Каталог проверен.");
        }
        catch
        {
            ApiStatus.Text = T("Каталог недоступен. Повторите подключение.", "Catalog unavailable. Retry the connection.");
            throw;
        }
    });

    /// <summary>
    /// A manual refresh runs a full check, not a latency-only one.
    /// </summary>
    private async void RefreshMirrors(object sender, RoutedEventArgs e) =>
        await CheckMirrorsAsync(false);

    /// <summary>
    /// Probes every mirror through the session and folds each result into _observations as it
    /// arrives. A full pass replaces whole observations, while a latency-only pass from the
    /// 60-second timer patches only the latency of mirrors already observed. A call made while a
    /// pass is running is dropped, but a dropped full request schedules one more full pass after
    /// the current one ends.
    /// </summary>
    private async Task CheckMirrorsAsync(bool latencyOnly = false)
    {
        // The session is captured so each result can be matched to the session that produced it.
        var session = _session;
        if (session == null || _lifetime.IsCancellationRequested) return;
        // retryMirrors is only advisory: a high-rate timer or double click must not queue more
        // than one catalogue pass. An overlapping full check requests exactly one trailing pass.
        if (_checking) { _retryMirrors |= !latencyOnly; return; }
        _checking = true;
        try
        {
            // A Progress<T> created on the UI thread posts its callback back to that thread, so
            // the dictionary and the grid are touched only there.
            var progress = new Progress<(MirrorDefinition Mirror, MirrorObservation Observation)>(value =>
            {
                // Ignore probes that belong to a previous session or arrive after shutdown has begun.
                if (!ReferenceEquals(_session, session) || _lifetime.IsCancellationRequested) return;
                var identity = (value.Mirror.Id, value.Mirror.BaseUrl);
                if (!latencyOnly) _observations[identity] = value.Observation;
                else if (_observations.TryGetValue(identity, out var existing))
                    _observations[identity] = existing with { LatencyMs = value.Observation.LatencyMs };
                RenderMirrors();
            });
            // The lifetime token is used, so probes stop when the window closes but not when
            // Cancel is pressed.
            await session.CheckMirrorsAsync(progress, _lifetime.Token, latencyOnly);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        // The passive table can tolerate a failed probe, but the failure still needs diagnostics.
        catch (Exception exception) { FileLogger.Log(exception.ToString()); }
        finally
        {
            _checking = false;
            // The trailing pass always runs as a full check, and because _checking is already
            // cleared it starts normally.
            if (_retryMirrors) { _retryMirrors = false; await CheckMirrorsAsync(); }
        }
    }

    private void MirrorChanged(object sender, SelectionChangedEventArgs e)
    {
        // The id is null for Automatic.
        _selectedMirror = (MirrorChoice.SelectedItem as Choice)?.Id;
        RenderMirrors();
    }

    /// <summary>
    /// Rebuilds the mirror combo box only when the enabled set or the labels change, prunes cached
    /// results for endpoints no longer listed, and turns every mirror, disabled ones included, into
    /// an anonymous grid row. Status falls back to Checking for an enabled mirror with no
    /// observation and to Disabled otherwise; missing values show a dash.
    /// </summary>
    private void RenderMirrors()
    {
        if (_session is not { } session) return;
        var mirrors = session.DownloadMirrors;
        var choices = new[] { new Choice(null, T("Автоматически", "Automatic")) }
            .Concat(mirrors.Where(item => item.Enabled)
                .Select(item => new Choice(item.Id, UpdateSession.MirrorLabel(mirrors, item.Id)))).ToArray();
        // Choice is a record, so SequenceEqual compares id and name by value; an unchanged list
        // keeps its ItemsSource and with it the user's selection.
        if (MirrorChoice.ItemsSource is not Choice[] previous || !previous.SequenceEqual(choices))
        {
            string? preferred = (MirrorChoice.SelectedItem as Choice)?.Id;
            MirrorChoice.ItemsSource = choices;
            // The previous selection is restored by id, or set to Automatic when that mirror is
            // gone.
            MirrorChoice.SelectedItem = choices.FirstOrDefault(choice => choice.Id == preferred) ?? choices[0];
        }
        // Keep cached observations for retained mirrors only. A removed host must lose its health,
        // latency and speed; otherwise an older probe can make a deleted endpoint look selectable.
        var endpoints = mirrors.Select(mirror => (mirror.Id, mirror.BaseUrl)).ToHashSet();
        foreach (var key in _observations.Keys.Where(key => !endpoints.Contains(key)).ToArray())
            _observations.Remove(key);
        foreach (var key in _speeds.Keys.Where(key => !endpoints.Contains(key)).ToArray())
        {
            _speeds.Remove(key);
            SpeedTestStatus.Text = ""; // the removed host owned the last explicit measurement
        }
        MirrorGrid.ItemsSource = mirrors.Select(mirror =>
        {
            var identity = (mirror.Id, mirror.BaseUrl);
            var observation = _observations.GetValueOrDefault(identity);
            var status = observation?.Status ??
                (mirror.Enabled ? MirrorStatus.Checking : MirrorStatus.Disabled);
            var (state, brush) = status switch
            {
                MirrorStatus.Online => (T("Доступен", "Online"), Brushes.PaleGreen),
                MirrorStatus.Offline or MirrorStatus.Unreachable or MirrorStatus.Unknown => (T("Недоступен", "Offline"), Brushes.LightSalmon),
                MirrorStatus.OutOfSync => (T("Нет публикации", "Release unavailable"), Brushes.DarkGoldenrod),
                MirrorStatus.Error or MirrorStatus.MetadataFailed or MirrorStatus.IndexFailed or MirrorStatus.Degraded => (T("Ошибка", "Error"), Brushes.LightSalmon),
                MirrorStatus.Disabled => (T("Отключён", "Disabled"), Brushes.Gray),
                _ => (T("Проверяется", "Checking"), Brushes.SteelBlue),
            };
            var label = UpdateSession.MirrorLabel(mirrors, mirror.Id);
            // The tick follows _selectedMirror, which is set both by the user's choice and by the
            // session's active-mirror reports during a run.
            return new
            {
                Name = label,
                Status = state,
                Color = brush,
                Latency = observation?.LatencyMs is { } latency ? $"{latency} мс" : "—",
                Speed = _speeds.TryGetValue(identity, out double speed) ? DisplayFormat.Speed(speed, _english) : "—",
                Version = observation?.Version ?? "—",
                Checked = observation?.CheckedAt.ToLocalTime().ToString("g") ?? "—",
                Selected = _selectedMirror == mirror.Id ? "✓" : "",
                Reason = !mirror.Enabled ? "Отключено администратором" : ""
            };
        }).ToArray();
    }

    /// <summary>
    /// The buttons map to (full, repair) as follows: Repair is (true, true), the quick check is
    /// (false, false) and the full check is (true, false).
    /// </summary>
    private async void Repair(object sender, RoutedEventArgs e) => await RunAsync(true, true, "Repair");

    private async void QuickCheck(object sender, RoutedEventArgs e) => await RunAsync(false, false, "QuickCheck");

    private async void FullCheck(object sender, RoutedEventArgs e) => await RunAsync(true, false, "FullCheck");

    /// <summary>
    /// Validates the folder and components, asks for consent before a repair, saves the root and
    /// mirror, then runs the session on a worker thread while the activity timer repaints progress.
    /// After the run it may show obsolete files, confirm launch readiness in Update mode and hand
    /// off to the launcher. Any exception thrown here becomes Failed in ExecuteAsync; only a path
    /// that completes sets Updated or Unchanged.
    /// </summary>
    private Task RunAsync(bool full, bool repair, string trigger, UpdaterCommand? command = null) =>
        ExecuteAsync(async ct =>
        {
            // A read-only command never repairs, and this return leaves _result as it was.
            if (repair && ReadOnlyCommand) return;
            FileLogger.Log(
                $"Запуск операции · PID={Environment.ProcessId} · trigger={trigger} · mode={App.Command.Mode} · " +
                $"full={full} · repair={repair}");
            var session = _session ?? throw new InvalidOperationException("Сначала загрузите каталог.");
            string root = GameRoot.Text.Trim();
            // Relative paths are refused, so the root cannot depend on the working directory.
            if (!Path.IsPathFullyQualified(root)) throw new InvalidOperationException("Укажите полный путь к общему каталогу установки.");
            var selected = ProjectOptions.Children.OfType<CheckBox>()
                .Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToArray();
            // For command-line runs the session adjusts the ticked list for the command and the
            // root.
            if (command != null) selected = session.SelectProjects(command, root, selected);
            if (selected.Length == 0) throw new InvalidOperationException("Выберите компоненты.");
            if (repair)
            {
                // Dependencies are added so the dialog names every component the repair will
                // touch, not only the ticked ones.
                var repairProjects = Format.ResolveDependencies(session.Projects, selected);
                string repairComponents = string.Join(", ", repairProjects.Select(project => project.DisplayName));
                // A previous matching check, if there is one, supplies counts of differing and
                // missing files for the prompt; null leaves the counts out.
                var scan = session.ReadMatchingFileCheck(root, repairProjects);
                string counts = scan is null ? ""
                    : $"\nОтличаются: {scan.Totals.Different:N0}. Отсутствуют: {scan.Totals.Missing:N0}.";
                var dialog = new RepairConfirmation(
                    _english
                        ? $"Folder: {root}\nComponents: {repairComponents}.\n\nRepair can replace game files and quarantine obsolete files authorized by the signed release."
                        : $"Каталог: {root}\nКомпоненты: {repairComponents}.{counts}\n\nВосстановление может заменить файлы игры и перенести в карантин устаревшие файлы, разрешённые подписанным выпуском.",
                    _english) { Owner = this };
                // Consent is logged whether it is given or refused, and a refusal ends the run as
                // Cancelled before any file is touched.
                bool agreed = OperationGate.Confirm(() => dialog.ShowDialog() == true,
                    consent => FileLogger.Log($"{DateTimeOffset.UtcNow:O} · PID={Environment.ProcessId} · source=WPF/{trigger} · " +
                        $"repair consent={consent} · root={root} · components={string.Join(",", selected)}"), ct);
                if (!agreed) { _result = RootOperationResult.Cancelled; return; }
            }
            string? preferred = (MirrorChoice.SelectedItem as Choice)?.Id;
            // The root and mirror are saved before running, so a failed or cancelled run still
            // remembers them.
            _settings = _settings with { Root = root, MirrorId = preferred };
            _profile.Write(_profile.SettingsFile, Format.Write(_settings));
            // Per-run counters are reset (a new FileActivity, the history cursor, the disk
            // baseline, the network rate and the sample time) so the first repaint does not
            // compare against the previous run.
            var activity = new FileActivity();
            _activity = activity;
            _activityRevision = 0;
            _lastDisk = 0;
            _networkRate.Reset();
            _sampleTime = Stopwatch.GetTimestamp();
            // Clearing the list stops the previous run's history from showing until ReadHistory
            // reports.
            ActivityHistory.ItemsSource = null;
            ActivityPanel.Visibility = Visibility.Visible;
            _activityTimer.Start();
            try
            {
                var messages = new Progress<string>(message => Report(message));
                // The session reports which mirror it is using, and the grid's tick follows that
                // report.
                var activeMirror = new Progress<string>(id => { _selectedMirror = id; RenderMirrors(); });
                // Observations from the run update the same cache that passive probes use.
                var observations = new Progress<(MirrorDefinition Mirror, MirrorObservation Observation)>(value =>
                {
                    // Ignore observations that arrive after shutdown has begun.
                    if (_lifetime.IsCancellationRequested) return;
                    _observations[(value.Mirror.Id, value.Mirror.BaseUrl)] = value.Observation;
                    RenderMirrors();
                });
                // The session runs on the thread pool, leaving the UI thread free for the progress
                // callbacks and the timer. fastDelta, the estimate and legacy incremental checking
                // come only from command-line options; interactive runs pass false. The repair
                // consent given above also confirms the cleanup of obsolete files.
                await Task.Run(() => session.RunAsync(preferred, root, selected,
                    full, repair, messages, activeMirror, ct, observations,
                    command?.UsesLegacyIncrementalCheck ?? false, activity: activity,
                    fastDelta: command?.FastDelta ?? false, estimate: command?.Mode == UpdaterMode.Estimate,
                    obsoleteCleanupConfirmed: repair), ct);
            }
            finally
            {
                // Polling stops, and one final frame is painted with active set to false, so the
                // bars stop animating and the stage reads as stopped unless it completed.
                _activityTimer.Stop();
                RenderActivity(false);
            }
            // The obsolete-file report appears only in interactive full runs that found rows,
            // because a modal dialog would hold up a command-line run.
            if (command == null && full && session.ObsoleteRows.Length > 0)
                ShowObsoleteReport(session.ObsoleteRows);
            // Update mode must end with confirmed metadata and a root the session considers ready
            // to launch; otherwise it throws and the run exits as Failed.
            if (command?.Mode == UpdaterMode.Update)
            {
                var completed = session.LastCompletedMetadata ?? throw new InvalidOperationException("Обновление не подтверждено.");
                if (!session.CheckLaunchReady(root, completed))
                    throw new InvalidOperationException("Локальная версия не подтверждена или установка ещё выполняется.");
            }
            // Launcher handoff: wait for the launcher, let the session prepare the handoff for the
            // validated metadata and the current time, then start the launcher executable in the
            // game folder. A handoff error is reported and ends the run as Failed without starting
            // anything.
            if (command?.Launcher == true)
            {
                ct.ThrowIfCancellationRequested();
                var completed = session.LastCompletedMetadata
                    ?? throw new InvalidOperationException("Обновление не подтверждено.");
                await UpdateSession.WaitForLauncherAsync(root, ct);
                ct.ThrowIfCancellationRequested();
                string? handoffError = session.PrepareLauncherHandoff(root, completed, DateTimeOffset.UtcNow);
                if (handoffError is not null)
                {
                    Report(handoffError);
                    _result = RootOperationResult.Failed;
                    return;
                }
                Report("Запуск ElveRiaLauncher.exe");
                var launchedProcess = Process.Start(new ProcessStartInfo(SafePath.Resolve(root, "ElveRiaLauncher.exe"))
                {
                    WorkingDirectory = root, UseShellExecute = false
                }) ?? throw new IOException("Не удалось запустить ElveRiaLauncher.exe.");
                // The process handle is released at once; the updater does not wait for the
                // launcher.
                using (launchedProcess) { }
            }
            // A repair whose metrics say no file changed gives Unchanged (exit code 3). Any other
            // finish, including a repair with no metrics and every check, gives Updated (exit code
            // 0).
            _result = repair
                ? session.LastMetrics?.FilesChanged == false ? RootOperationResult.Unchanged : RootOperationResult.Updated
                : RootOperationResult.Updated;
        });

    /// <summary>
    /// Modal table of files outside the current manifests, showing each path, its formatted size or
    /// a dash, and the session's status text.
    /// </summary>
    private void ShowObsoleteReport(UpdateSession.ObsoleteRow[] rows)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            ItemsSource = rows.Select(row => new
            {
                Path = row.Path,
                Size = row.Bytes is { } bytes ? DisplayFormat.Size(bytes, _english) : "—",
                row.Status
            }).ToArray()
        };
        // Columns bind to the anonymous rows by property name; Path and Status share their names
        // with ObsoleteRow, so nameof works for them.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = T("Путь", "Path"), Binding = new System.Windows.Data.Binding(nameof(UpdateSession.ObsoleteRow.Path)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        grid.Columns.Add(new DataGridTextColumn { Header = T("Размер", "Size"), Binding = new System.Windows.Data.Binding("Size") });
        grid.Columns.Add(new DataGridTextColumn { Header = T("Результат", "Result"), Binding = new System.Windows.Data.Binding(nameof(UpdateSession.ObsoleteRow.Status)), MaxWidth = 340 });
        var window = new Window
        {
            Owner = this, Title = T("Файлы вне актуальных манифестов", "Files outside current manifests"),
            Width = 900, Height = 470, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = grid
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Makes two passes over quarantine storage: the first call, with false, supplies the counts
    /// shown in the prompt, and the second, with true, runs only after Yes and receives that first
    /// summary. An empty quarantine ends with a message and no prompt.
    /// </summary>
    private Task CleanQuarantineAsync() => ExecuteAsync(async ct =>
    {
        var session = _session ?? throw new InvalidOperationException("Сначала загрузите каталог.");
        string root = GameRoot.Text.Trim();
        var summary = await Task.Run(() =>
            session.QuarantineStorage(root, false, ct), ct);
        if (summary.Files == 0)
        {
            Report(T("В карантине нет файлов.", "There are no quarantined files."));
            return;
        }
        string size = DisplayFormat.Size(summary.Bytes, _english);
        string prompt = _english
            ? $"Folder: {root}\nQuarantined files: {summary.Files:N0} ({size}).\nPermanently delete these backups?"
            : $"Каталог: {root}\nФайлов в карантине: {summary.Files:N0} ({size}).\nУдалить эти резервные копии без возможности восстановления?";
        // No is the default button, so pressing Enter does not delete anything.
        if (MessageBox.Show(this, prompt,
            T("Очистить карантин", "Empty quarantine"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        var removed = await Task.Run(() => session.QuarantineStorage(root, true, ct, summary), ct);
        Report(_english
            ? $"Deleted {removed.Files:N0} files · {DisplayFormat.Size(removed.Bytes, true)}"
            : $"Удалено файлов из карантина: {removed.Files:N0} · {DisplayFormat.Size(removed.Bytes, false)}");
    });

    /// <summary>
    /// Measures download speed from one mirror. The preferred id is the selected choice, or the
    /// mirror the session last used when Automatic is selected, and the first mirror
    /// MirrorHealthState.Order returns is tested. The result is kept only if the same session still
    /// lists that mirror as enabled with the same URL; it then goes into the grid cache and to the
    /// session through RecordSpeed.
    /// </summary>
    private async void TestMirror(object sender, RoutedEventArgs e)
    {
        var session = _session;
        if (session == null) { SpeedTestStatus.Text = "Сначала загрузите каталог."; return; }
        // Prefer the main window's active selection.
        string? preferred = (MirrorChoice.SelectedItem as Choice)?.Id ?? _selectedMirror;
        var mirrors = session.DownloadMirrors;
        // Freeze endpoint identity at probe selection.
        var endpoints = mirrors.ToDictionary(item => item.Id, item => item.BaseUrl);
        var mirror = MirrorHealthState.Order(mirrors, preferred,
            id => _observations.GetValueOrDefault((id, endpoints[id]))?.Status ?? MirrorStatus.Checking).FirstOrDefault();
        if (mirror == null) { SpeedTestStatus.Text = "Нет включённых зеркал."; return; }
        // The button stays disabled until the finally block, so this button runs only one test at
        // a time.
        SpeedTestButton.IsEnabled = false;
        string label = UpdateSession.MirrorLabel(mirrors, mirror.Id);
        SpeedTestStatus.Text = "Тест скорости · " + label;
        try
        {
            var (downloaded, bytesPerSecond) = await new SpeedTestService(_http).MeasureAsync(mirror.BaseUrl, _lifetime.Token);
            // A deliberate endpoint edit must retire a probe that belonged to the old URL.
            if (!ReferenceEquals(_session, session) || !session.DownloadMirrors.Any(item =>
                item.Enabled && item.Id == mirror.Id && item.BaseUrl == mirror.BaseUrl))
            { SpeedTestStatus.Text = "Адрес зеркала изменился. Повторите тест скорости."; return; }
            _speeds[(mirror.Id, mirror.BaseUrl)] = bytesPerSecond;
            session.RecordSpeed(mirror, bytesPerSecond);
            RenderMirrors();
            SpeedTestStatus.Text = $"{label} · {DisplayFormat.Speed(bytesPerSecond, _english)} · скачано {DisplayFormat.Size(downloaded, false)}";
            FileLogger.Log($"Тест скорости · {mirror.Id} · {mirror.BaseUrl} · HTTP 200 · {SpeedTestStatus.Text}");
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            SpeedTestStatus.Text = "Тест скорости · " + label + " · ошибка, подробности в журнале";
            FileLogger.Log($"Тест скорости · {mirror.Id} · {mirror.BaseUrl} · {exception}");
        }
        finally { SpeedTestButton.IsEnabled = true; }
    }

    /// <summary>
    /// Opens the log file in Notepad with the path quoted; a failure is logged and shown in the
    /// status line.
    /// </summary>
    private void OpenLog(object sender, RoutedEventArgs e)
    {
        try { using (Process.Start("notepad.exe", "\"" + FileLogger.LogFilePath + "\"")) { } }
        catch (Exception exception) { FileLogger.Log(exception.ToString()); Report(T("Не удалось открыть журнал.", "Could not open the log.")); }
    }

    /// <summary>
    /// Cache cleaning is skipped in read-only modes or before a catalogue loads, and the true
    /// argument is passed only after the user confirms.
    /// </summary>
    private Task CleanCacheAsync() => ExecuteAsync(async ct =>
    {
        if (ReadOnlyCommand || _session is not { } session) return;
        string root = GameRoot.Text.Trim();
        if (MessageBox.Show(this, "Удалить подтверждённый завершённый кэш в " + root + "?", "Очистка кэша",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        bool removed = await Task.Run(() => session.CleanCompletedCache(root, true), ct);
        Report(removed ? "Кэш завершённой установки удалён." : "Подтверждённого кэша для очистки нет.");
    });

    /// <summary>
    /// Only the current operation is cancelled; the lifetime token and the mirror probes are not
    /// affected.
    /// </summary>
    private void Cancel(object sender, RoutedEventArgs e)
    {
        AuditOperation("WPF/CancelButton", $"active={_operation.IsActive}");
        _operation.Cancel();
    }

    /// <summary>
    /// Hands an action to the OperationGate with the lifetime token and maps its outcome to
    /// _result. A cancellation observed on the operation token gives Cancelled; any other
    /// exception, including a cancellation from another source such as an HTTP timeout, is logged
    /// and gives Failed. The busy callback enables or disables the buttons, and when the work ends
    /// it refreshes folder state and completes any close that OnClosing deferred.
    /// </summary>
    private Task ExecuteAsync(Func<CancellationToken, Task> action) => _operation.RunAsync(_lifetime.Token, async ct =>
    {
        try { await action(ct); }
        catch (OperationCanceledException exception) when (ct.IsCancellationRequested)
        {
            AuditOperation("WPF/OperationCancelled",
                $"observedSource={OperationGate.CancellationSource(ct, _lifetime.IsCancellationRequested)} " +
                $"exceptionType={exception.GetType().Name}");
            _result = RootOperationResult.Cancelled; Report("Операция отменена.");
        }
        catch (Exception exception)
        {
            // A cancellation not tied to ct still gets an audit line, so the log shows where it
            // came from.
            if (exception is OperationCanceledException)
                AuditOperation("WPF/OperationCancelled",
                    $"observedSource={OperationGate.CancellationSource(ct, _lifetime.IsCancellationRequested)} " +
                    $"exceptionType={exception.GetType().Name}");
            FileLogger.Log(exception.ToString()); _result = RootOperationResult.Failed;
            Report("Операция не завершена. Подробности в журнале.");
        }
        finally
        {
            AuditOperation("WPF/OperationFinished",
                $"operationTokenCancelled={ct.IsCancellationRequested} " +
                $"lifetimeTokenCancelled={_lifetime.IsCancellationRequested}");
        }
    }, busy =>
    {
        // Repair needs an idle window, a writable mode, an interactive run, a loaded session and
        // an absolute folder.
        RepairButton.IsEnabled = !busy && !ReadOnlyCommand && !_startupCommand && _session != null &&
            Path.IsPathFullyQualified(GameRoot.Text);
        SettingsButton.IsEnabled = !busy && !_startupCommand; RetryButton.IsEnabled = !busy && !_startupCommand; CancelButton.IsEnabled = busy;
        if (!busy)
        {
            RefreshRoot(); // Restores or cleanly disables the folder control after a scan/repair.
            // Close is posted so it runs outside this callback; command-line runs shut down in
            // StartupAsync instead.
            if (_closeRequested && !_startupCommand) Dispatcher.BeginInvoke(Close);
        }
        else BrowseButton.IsEnabled = false;
        QuickCheckButton.IsEnabled = FullCheckButton.IsEnabled =
            !busy && !_startupCommand && _session != null && Path.IsPathFullyQualified(GameRoot.Text);
    });

    /// <summary>
    /// Paints one frame from a FileActivity snapshot. The timer calls it with active set to true,
    /// and RunAsync calls it once more with false at the end. Disk speed is the byte change since
    /// the last frame divided by the elapsed time, so 20 MB in 0.5 s gives 40 MB/s; network speed
    /// comes from TransferRate.
    /// </summary>
    private void RenderActivity(bool active)
    {
        var activity = _activity; if (activity == null) return;
        var snapshot = activity.Snapshot();
        long now = Stopwatch.GetTimestamp();
        // Floor the interval so a very fast tick never divides by zero.
        const double FloatingPointFloor = 0.001;
        double seconds = Math.Max(FloatingPointFloor, Stopwatch.GetElapsedTime(_sampleTime, now).TotalSeconds);
        _sampleTime = now;
        double networkSpeed = _networkRate.Sample(now, snapshot.Network, snapshot.Receiving);
        double diskSpeed = (snapshot.Disk - _lastDisk) / seconds; _lastDisk = snapshot.Disk;
        OverallStatus.Text = T(
            $"Файлы {snapshot.Files:N0} / {snapshot.TotalFiles:N0} · обработано {DisplayFormat.Size(snapshot.Bytes, false)}",
            $"Files {snapshot.Files:N0} / {snapshot.TotalFiles:N0} · processed {DisplayFormat.Size(snapshot.Bytes, true)}");
        // A zero total is treated as unknown: the bar is indeterminate while active and empty once
        // stopped.
        SetProgress(OverallProgress, snapshot.Files, snapshot.TotalFiles > 0 ? snapshot.TotalFiles : null, active);
        StageStatus.Text = active || snapshot.Stage == FileStage.Completed
            ? StageLabel(snapshot.Stage) : T("Операция остановлена", "Operation stopped");
        if (snapshot.Receiving && snapshot.Unpacked > 0)
            StageStatus.Text += T(" · распаковано " + DisplayFormat.Size(snapshot.Unpacked, false),
                " · decompressed " + DisplayFormat.Size(snapshot.Unpacked, true));
        // While a file is being searched, its own progress replaces the stage totals.
        bool searchingFile = snapshot.Stage == FileStage.Searching && snapshot.FileTotal != null;
        SetProgress(StageProgress, searchingFile ? snapshot.FileBytes : snapshot.StageBytes,
            searchingFile ? snapshot.FileTotal : snapshot.StageTotal, active);
        FileStatus.Text = snapshot.Path == null ? ""
            : snapshot.FileTotal is { } fileTotal
                ? $"{snapshot.Path} · {DisplayFormat.Size(snapshot.FileBytes, _english)} / {DisplayFormat.Size(fileTotal, _english)}"
                : snapshot.Path;
        FileProgress.Visibility = snapshot.FileTotal.HasValue ? Visibility.Visible : Visibility.Collapsed;
        SetProgress(FileProgress, snapshot.FileBytes, snapshot.FileTotal, active);
        TransferStatus.Text = T("Скачано " + DisplayFormat.Size(snapshot.Network, false),
            "Downloaded " + DisplayFormat.Size(snapshot.Network, true));
        if (active) TransferStatus.Text += T(" · файловые операции ", " · file I/O ") + DisplayFormat.DiskSpeed(diskSpeed, _english);
        if (active && snapshot.Receiving)
        {
            if (networkSpeed > 0) TransferStatus.Text += T(" · сеть ", " · network ") + DisplayFormat.Speed(networkSpeed, _english);
            // Estimate from uncompressed remaining work divided by uncompressed output rate: compare
            // like units, so tiny compressed deltas cannot forever predict "about 1 second".
            var eta = snapshot.StageTotal is { } stageTotal && snapshot.RawBytesPerSecond > 0
                ? Math.Max(0, stageTotal - snapshot.StageBytes) / snapshot.RawBytesPerSecond : (double?)null;
            TransferStatus.Text += eta is { } value && double.IsFinite(value) && value < long.MaxValue
                ? T(" · осталось около " + DisplayFormat.Duration(eta, false), " · about " + DisplayFormat.Duration(eta, true) + " remaining")
                : " · " + DisplayFormat.Duration(eta, _english);
        }
        // The history list is rebuilt only when the details are expanded or on the final frame,
        // and only when ReadHistory reports a new revision.
        if (!active || ActivityDetails.IsExpanded)
            if (activity.ReadHistory(ref _activityRevision) is { } history)
                ActivityHistory.ItemsSource = history
                    .Select(item => item.Path == null ? StageLabel(item.Stage)
                        : $"{StageLabel(item.Stage)} · {item.Path}").ToArray();
    }

    /// <summary>
    /// The value is done over total as a percentage clamped to 0–100, so 30 of 120 gives 25; a
    /// missing or zero total gives 0.
    /// </summary>
    private static void SetProgress(ProgressBar bar, long done, long? total, bool active)
    {
        // An unknown total shows an indeterminate bar while the phase is active.
        bar.IsIndeterminate = active && total is null;
        bar.Value = total is > 0 ? Math.Clamp(100.0 * done / total.Value, 0, 100) : 0;
    }

    /// <summary>
    /// Any stage without a label maps to an empty string.
    /// </summary>
    private string StageLabel(FileStage stage) => stage switch
    {
        FileStage.Checking => T("Проверка файлов", "Checking files"),
        FileStage.Searching => T("Поиск локальных чанков", "Finding local chunks"),
        FileStage.Downloading => T("Загрузка данных обновления", "Downloading update data"),
        FileStage.Unpacking => T("Распаковка", "Decompressing"),
        FileStage.Assembling => T("Сборка файла", "Assembling file"),
        FileStage.Hashing => T("Проверка SHA-256", "Verifying SHA-256"),
        FileStage.Committing => T("Фиксация установки", "Committing installation"),
        FileStage.Cleaning => T("Очистка кэша", "Cleaning cache"),
        FileStage.Completed => T("Завершено", "Completed"),
        _ => ""
    };

    /// <summary>
    /// Shows a message in the status line, translated when English is on, and always logs the
    /// original Russian text.
    /// </summary>
    private void Report(string message)
    {
        // Once shutdown has begun, the message only reaches the log.
        if (!_lifetime.IsCancellationRequested)
            Status.Text = _english ? EnglishStatus(message) : message;
        FileLogger.Log(message);
    }

    private string T(string ru, string en) => _english ? en : ru;

    /// <summary>
    /// Maps known Russian status messages to English. For the repair-count message it keeps the
    /// text between the prefix and the first separator, so a count of 12 becomes "Files requiring
    /// repair: 12". Unknown messages fall back to Working… during an operation and to a pointer to
    /// the log otherwise.
    /// </summary>
    private string EnglishStatus(string text)
    {
        return text switch
        {
            "Каталог проверен." => "Catalog verified.",
            "Операция отменена." => "Operation cancelled.",
            "Операция не завершена. Подробности в журнале." => "Operation failed. See the log for details.",
            "Подтверждённого кэша для очистки нет." => "No confirmed cache to clean.",
            "Кэш завершённой установки удалён." => "Completed installation cache cleared.",
            var message when message.StartsWith("Загрузка с ", StringComparison.Ordinal) =>
                message.StartsWith("Загрузка с ElveRia Updater ", StringComparison.Ordinal)
                    ? "Downloading from " + message["Загрузка с ".Length..]
                    : "Downloading update data.",
            var message when message.StartsWith("Обновление завершено", StringComparison.Ordinal) => "Update complete.",
            var message when message.StartsWith("Файлов требуют восстановления:", StringComparison.Ordinal) =>
                "Files requiring repair: " + message.Split('·')[0]["Файлов требуют восстановления:".Length..].Trim(),
            _ => _operation.IsActive ? "Working…" : "See the log for details."
        };
    }

    // TextChanged can fire while the layout is still being connected.
    private void RootChanged(object sender, TextChangedEventArgs e)
    { if (BrowseButton != null && DiskSpaceStatus != null && GameVersions != null) RefreshRoot(); }

    /// <summary>
    /// Reads the folder's local state without network access: the pending marker, the installed
    /// version and the free space. A read error counts as a pending install, which locks Browse. It
    /// then re-enables the action buttons for an idle interactive window and chooses the disk-space
    /// line: the pending notice, the free space if no plan has been estimated yet, or a prompt to
    /// choose a folder.
    /// </summary>
    private void RefreshRoot()
    {
        string root = GameRoot.Text;
        _installedVersion = null; _installationPending = false;
        long? freeSpace = null;
        try
        {
            if (Path.IsPathFullyQualified(root) && Directory.Exists(root))
            {
                // Local state is consulted without network access: this refreshes the version label
                // and prevents selecting an unrelated directory while a failed transaction waits.
                _installationPending = File.Exists(SafePath.Resolve(root, ".elveria-updater/pending.json"));
                _installedVersion = GameRootSelection.ReadInstalledVersion(root);
                freeSpace = new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace;
            }
        }
        // UnauthorizedAccessException and malformed paths are ordinary UI states, not crashes.
        catch (Exception exception) when (exception is IOException or InvalidDataException or
            UnauthorizedAccessException or ArgumentException)
        {
            _installationPending = true; // A damaged transaction is as immutable as a parseable one.
            FileLogger.Log(exception.ToString());
        }
        BrowseButton.IsEnabled = !_operation.IsActive && !_installationPending &&
            TrialInstallBoundary.Current == null && !App.Command.LocksGameRoot;
        // While busy the operation buttons are left to ExecuteAsync, and they stay off for
        // command-line runs or before a catalogue loads.
        if (!_operation.IsActive && !_startupCommand && _session != null)
        {
            bool rooted = Path.IsPathFullyQualified(root);
            RepairButton.IsEnabled = rooted && !ReadOnlyCommand;
            QuickCheckButton.IsEnabled = FullCheckButton.IsEnabled = rooted;
        }
        // When no branch applies, for example when a space plan is already shown, the existing
        // text stays.
        if (_installationPending) DiskSpaceStatus.Text = T("Установка не завершена. Продолжите её в этом каталоге.", "An installation is pending. Resume it in this folder.");
        else if (freeSpace.HasValue && DiskSpaceStatus.Tag == null)
            DiskSpaceStatus.Text = T("Свободно " + DisplayFormat.Size(freeSpace.Value, false) + " · объём уточняется перед установкой.",
                "Free: " + DisplayFormat.Size(freeSpace.Value, true) + " · Required space is checked before installation.");
        else if (!Path.IsPathFullyQualified(root)) DiskSpaceStatus.Text = T("Выберите каталог игры.", "Choose the game folder.");
        RenderVersions();
    }

    /// <summary>
    /// The installed version comes from RefreshRoot and the available one from the loaded
    /// catalogue; unknown values show a dash.
    /// </summary>
    private void RenderVersions() => GameVersions.Text = T(
        "Установлено: " + (_installedVersion ?? "—") + "   ·   Доступно: " + (_availableVersion ?? "—"),
        "Installed: " + (_installedVersion ?? "—") + "   ·   Available: " + (_availableVersion ?? "—"));

    private void RenderConnection()
    {
        if (_session is not { } session) return;
        var connection = session.Connection;
        ApiStatus.Text = connection.Api == null
            ? T("Используется сохранённый каталог.", "Using the saved catalog.")
            : T("Каталог обновлений подтверждён.", "Update catalog verified.");
    }

    /// <summary>
    /// Pushes every UI string into application resources, then relabels the first four grid
    /// columns, which are name, status, latency and speed. Rows and connection text are re-rendered
    /// only once a session exists.
    /// </summary>
    private void ApplyLanguage()
    {
        foreach (var (name, ru, en) in UiStrings) Application.Current.Resources[name] = T(ru, en);
        RenderVersions();
        string[] headers = ["ServerText", "HealthText", "LatencyText", "SpeedText"];
        for (int i = 0; i < headers.Length; i++) MirrorGrid.Columns[i].Header = Application.Current.Resources[headers[i]];
        if (_session != null) { RenderMirrors(); RenderConnection(); }
    }

    private void MinimizeWindow(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Builds a settings dialog in code. Save applies the language and mirror and writes the
    /// settings through ExecuteAsync. Clean cache and Empty quarantine close the dialog with false
    /// and set a flag, and the matching task runs after ShowDialog returns, so its confirmation
    /// appears over the main window. Log folder and Open quarantine act without closing the dialog.
    /// </summary>
    private async void OpenSettings(object sender, RoutedEventArgs e)
    {
        if (_operation.IsActive) return;
        var panel = new StackPanel { Margin = new Thickness(20) };
        var dialog = new Window { Owner = this, Title = T("Настройки", "Settings"), Content = panel, Width = 480, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        panel.Children.Add(new TextBlock { Text = T("Каталог игры", "Game folder") });
        // The folder is shown read-only here; it can be changed only from the main window.
        panel.Children.Add(new TextBox { Text = GameRoot.Text, IsReadOnly = true, Margin = new Thickness(0, 5, 0, 12) });
        panel.Children.Add(new TextBlock
        {
            Text = "ElveRia Updater " + typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(new TextBlock { Text = T("Язык", "Language") });
        var language = new ComboBox { ItemsSource = new[] { "Русский", "English" }, SelectedIndex = _english ? 1 : 0 };
        panel.Children.Add(language);
        panel.Children.Add(new TextBlock { Text = T("Сервер загрузки", "Download mirror"), Margin = new Thickness(0, 10, 0, 4) });
        // This combo shares the main combo's items, so its selection is one of the same Choice
        // instances and can be assigned back directly.
        var mirror = new ComboBox { ItemsSource = MirrorChoice.ItemsSource, SelectedItem = MirrorChoice.SelectedItem };
        panel.Children.Add(mirror);
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(actions);
        Button Action(string title, RoutedEventHandler handler)
        {
            var button = new Button { Content = title, Margin = new Thickness(0, 0, 6, 6) };
            button.Click += handler;
            actions.Children.Add(button); return button;
        }
        Action(T("Папка журналов", "Log folder"), (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(_profile.LogDirectory)
                { UseShellExecute = true });
            }
            catch (Exception exception)
            { FileLogger.Log(exception.ToString()); Report(T("Не удалось открыть журнал.", "Could not open the log.")); }
        });
        bool cleanRequested = false;
        var clean = Action(T("Очистить кэш", "Clean cache"), (_, _) => dialog.DialogResult = false);
        // Cleaning is refused while an installation is pending or in read-only modes; Empty
        // quarantine follows the same rule.
        clean.IsEnabled = _session != null && !_installationPending && !ReadOnlyCommand;
        clean.Click += (_, _) => cleanRequested = true;
        bool quarantineRequested = false;
        var openQuarantine = Action(T("Открыть карантин", "Open quarantine"), (_, _) =>
        {
            try
            {
                // The session resolves the newest quarantine folder for this root; null means
                // there are no backups yet.
                string? latest = _session?.LatestQuarantineDirectory(GameRoot.Text.Trim());
                if (latest == null)
                {
                    MessageBox.Show(dialog, T("Для этой установки карантин пока пуст.", "This installation has no quarantine backups yet."),
                        T("Карантин", "Quarantine"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Process.Start(new ProcessStartInfo(latest) { UseShellExecute = true });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                FileLogger.Log(exception.ToString());
                MessageBox.Show(dialog, T("Не удалось открыть папку карантина.", "Could not open the quarantine folder."),
                    T("Карантин", "Quarantine"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });
        // Opening quarantine needs only a session and an absolute folder, so it also works in
        // read-only modes.
        openQuarantine.IsEnabled = _session != null && Path.IsPathFullyQualified(GameRoot.Text.Trim());
        var cleanQuarantine = Action(T("Очистить карантин", "Empty quarantine"), (_, _) =>
        {
            quarantineRequested = true;
            dialog.DialogResult = false;
        });
        cleanQuarantine.IsEnabled = clean.IsEnabled;
        Action(T("Сохранить", "Save"), (_, _) => dialog.DialogResult = true);
        if (dialog.ShowDialog() == true)
        {
            _english = language.SelectedIndex == 1;
            var selectedMirror = mirror.SelectedItem as Choice;
            // The root is saved exactly as typed, without trimming.
            _settings = _settings with { Root = GameRoot.Text, MirrorId = selectedMirror?.Id, Language = _english ? "en" : "ru" };
            // Durable settings are written through the operation gate.
            await ExecuteAsync(ct => { _profile.Write(_profile.SettingsFile, Format.Write(_settings)); return Task.CompletedTask; });
            // Setting the main selection raises MirrorChanged, which updates _selectedMirror and
            // the grid.
            MirrorChoice.SelectedItem = selectedMirror;
            ApplyLanguage(); RefreshRoot();
        }
        else if (cleanRequested) await CleanCacheAsync();
        else if (quarantineRequested) await CleanQuarantineAsync();
    }

    /// <summary>
    /// Language defaults to Russian, and any value other than "en" is treated as Russian.
    /// </summary>
    private sealed record ClientSettings(string? Root, string? MirrorId, string Language = "ru");
    /// <summary>
    /// ToString supplies the text the combo boxes display.
    /// </summary>
    private sealed record Choice(string? Id, string Name) { public override string ToString() => Name; }
    /// <summary>
    /// The values are the process exit codes passed to Application.Shutdown.
    /// </summary>
    private enum RootOperationResult { Updated = 0, Failed = 1, Unchanged = 3, Cancelled = 4 }
}
