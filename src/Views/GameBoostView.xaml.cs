/*
 * Watches for a running installed game and, while the user has armed it, applies a fixed bundle of
 * tweaks plus any per-title extras, then reverts them when the game goes away. A three-second
 * dispatcher timer calls RefreshDetectedGame, which scans processes off the UI thread, updates the
 * detected name, pid and start time, and then calls EvaluateGameModeAsync. That method compares
 * the armed flag and detected name with the last pair it acted on and calls ApplyProfileAsync to
 * apply or revert. The ring click only flips the armed flag and goes through the same evaluation.
 * Loading also detects hardware, builds two card rails with fetched artwork, and shows and toggles
 * the system timer resolution state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BradaRo.Controls;
using BradaRo.Data;
using BradaRo.Models;
using BradaRo.Services;

using MediaAnimation = System.Windows.Media.Animation;

using MediaEffects = System.Windows.Media.Effects;

namespace BradaRo.Views;

public partial class GameBoostView : UserControl
{
    /// <summary>
    /// Ids of the fixed tweak bundle applied on every boost and reverted on every turn-off. Each id
    /// is looked up in TweakCatalog.All by exact Id, and an id with no catalog entry counts as one
    /// failure in ApplyProfileAsync rather than throwing. EvaluateGameModeAsync also checks this
    /// set to decide whether the bundle is already on.
    /// </summary>
    internal static readonly string[] PowerPresetIds = ["game-mode", "gamedvr", "mouse-acceleration", "network-throttling-index", "nagle-algorithm", "notifications", "bbr2-congestion-control", "background-apps", "mmcss"];

    /// <summary>
    /// Per-title extra tweak ids, keyed by the detected game's name.
    /// </summary>
    private static readonly Dictionary<string, string[]> VerifiedGameExtraTweaks = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VALORANT"] = ["valorant-priority-boost"],
        ["Counter-Strike 2"] = ["cs2-priority-boost"]
    };

    /// <summary>
    /// Per-instance latch consumed by ApplyProfileAsync. A fresh GameBoostView starts with it
    /// false, while the 24-hour file stamp it is paired with is shared across instances and runs.
    /// </summary>
    private bool _safetyCheckpointAttempted;

    /// <summary>
    /// Extra tweak ids, beyond the fixed Power Tuning bundle, that only apply when a
    /// supported game is actually detected running - empty otherwise.
    /// </summary>
    private string[] DetectedGameExtraTweakIds =>
        _detectedGameName is not null && VerifiedGameExtraTweaks.TryGetValue(_detectedGameName, out var ids)
            ? ids
            : [];
    /// <summary>
    /// True after an apply pass and false after a revert pass, whatever the failure count, so it
    /// records which direction last ran rather than whether every tweak is on.
    /// </summary>
    private bool _bundleApplied;
    /// <summary>
    /// Reentrancy guard. While an apply or revert pass runs, ring clicks, evaluations and nested
    /// ApplyProfileAsync calls return at once. EvaluateGameModeAsync returns before recording
    /// state, so a detection change that arrives mid-pass is picked up by a later timer tick.
    /// </summary>
    private bool _isApplyingPreset;
    /// <summary>
    /// The user's on/off intent. It can be armed with no game running, and the bundle only goes on
    /// when this is true and a game is detected. LaunchGameAsync also sets it to true.
    /// </summary>
    private bool _gameModeArmed;
    /// <summary>
    /// Token source for the launch currently in flight. Each LaunchGameAsync call replaces it, and
    /// unloading the view cancels it.
    /// </summary>
    private CancellationTokenSource? _launchCts;
    /// <summary>
    /// Created once on the first load and reused. On unload it is stopped only when game mode is
    /// not armed, so an armed view keeps detecting and applying or reverting while hidden.
    /// </summary>
    private DispatcherTimer? _detectedGameTimer;
    /// <summary>
    /// Name of the currently detected game, or null when none. Together with _detectedGamePid it is
    /// handed to ScanForKnownGame so the previous process can be re-checked before a full scan.
    /// </summary>
    private string? _detectedGameName;
    /// <summary>
    /// Start time of the detected process. It is kept while the detected name stays the same, so
    /// the running-for readout does not reset when the same title shows up under a new pid.
    /// </summary>
    private DateTime? _detectedGameStartTime;
    /// <summary>
    /// Last (armed, detected name) pair that EvaluateGameModeAsync got past its dedupe check. It is
    /// null until the first evaluation, so the first call always proceeds. It is recorded before
    /// the apply decision, so a pair that led to no action is still not evaluated again.
    /// </summary>
    private (bool Armed, string? DetectedName)? _lastEvaluatedFor;
    /// <summary>
    /// Zero means no cached process; ScanForKnownGame then goes straight to a full scan.
    /// </summary>
    private int _detectedGamePid;
    private bool _scanInProgress;
    /// <summary>
    /// Last boosting value RefreshDetectedGame pushed to the ring. The glow animation is restarted
    /// only when this flips, not on every three-second tick.
    /// </summary>
    private bool _lastRingBoosting;
    /// <summary>
    /// Makes RefreshTimerReadout read the persisted timer setting into the toggle only once per
    /// instance. Later ticks update just the live readout.
    /// </summary>
    private bool _timerStateLoaded;

    private readonly TweakService _tweakService = new();
    private readonly BackupService _backupService = new();
    /// <summary>
    /// Every detected installed game, sorted by name, and replaced wholesale by LoadGamesAsync. It
    /// is read on worker threads by ScanForKnownGame (through a captured reference) and by
    /// FindLiveProcessForDetectedGame. It is empty until games load, so scans before then find
    /// nothing.
    /// </summary>
    private List<InstalledGame> _myGames = [];

    /// <summary>
    /// Keyed by the source label. The keys must equal InstalledGame.Source values exactly (default
    /// ordinal, case-sensitive comparison), because BuildGameCard looks the icon up by the card's
    /// status label.
    /// </summary>
    private static readonly Dictionary<string, string> PlatformIconUrls = new()
    {
        ["Steam"] = "https://cdn2.steamgriddb.com/logo_thumb/721cc4aaaf4e30504cb0ddcb4f756763.png",
        ["Epic Games"] = "https://cdn2.steamgriddb.com/icon/ea01b0cdfdcb60806149a5471b78172a/32/512x512.png",
        ["Riot Client"] = "https://cdn2.steamgriddb.com/icon_thumb/ada216e157757c965a766aae6e21423a.png"
    };
    /// <summary>
    /// Static, so the icons are fetched and decoded once and then shared by every view instance.
    /// Only EnsurePlatformIconsLoadedAsync fills it.
    /// </summary>
    private static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage> PlatformIconCache = new();
    /// <summary>
    /// Shared client with an 8-second timeout. LoadGamesAsync waits on the icon task together with
    /// all artwork, so this bounds how long one slow icon host can delay the cards.
    /// </summary>
    private static readonly HttpClient PlatformIconHttp = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Downloads the icons one after another. If any icon is already cached the whole method is
    /// skipped, so icons that failed on the first run are not retried later. If every download
    /// failed, the cache stays empty and the next load tries again.
    /// </summary>
    private static async Task EnsurePlatformIconsLoadedAsync()
    {
        if (PlatformIconCache.Count > 0) return;
        foreach (var (source, url) in PlatformIconUrls)
        {
            try
            {
                var bytes = await PlatformIconHttp.GetByteArrayAsync(url);
                // Only images that decode are stored. TryDecodeImage freezes them, so one bitmap
                // can back the badge on many cards.
                if (TryDecodeImage(bytes, out var image) && image is not null) PlatformIconCache[source] = image;
            }
            catch
            {
                // Icons are optional decoration - a platform with no cached icon just falls
                // back to the plain text badge, and everything else on the card still works.
            }
        }
    }

    /// <summary>
    /// Machine-wide stamp file in the common application data folder. It holds the UTC time of the
    /// last successful restore point in round-trip format.
    /// </summary>
    private static readonly string CheckpointStampPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BradaRo", "last-boost-checkpoint.txt");

    /// <summary>
    /// Returns false only when the stamp exists, parses, and is less than 24 hours old. A missing,
    /// unreadable or unparseable stamp makes a checkpoint due. Example: a stamp written 23 hours
    /// ago gives false, and one written 25 hours ago gives true.
    /// </summary>
    private static bool CheckpointDueNow()
    {
        try
        {
            if (File.Exists(CheckpointStampPath) &&
                DateTime.TryParse(File.ReadAllText(CheckpointStampPath).Trim(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var last) &&
                DateTime.UtcNow - last < TimeSpan.FromHours(24))
            {
                return false;
            }
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the stamp with the current UTC time in "o"
    /// format, which CheckpointDueNow parses back with RoundtripKind. Failures are swallowed, so a
    /// failed write only means the next due check finds no recent stamp.
    /// </summary>
    private static void StampCheckpointCreated()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CheckpointStampPath)!);
            File.WriteAllText(CheckpointStampPath, DateTime.UtcNow.ToString("o"));
        }
        catch { }
    }

    /// <summary>
    /// Work is hooked to load and unload rather than done here, so detection and game loading run
    /// again each time the view is attached.
    /// </summary>
    public GameBoostView()
    {
        InitializeComponent();
        Loaded += GameBoostView_Loaded;
        Unloaded += GameBoostView_Unloaded;
    }

    /// <summary>
    /// Idle and armed rings are white. Only boosting switches to green, the same green
    /// RefreshTimerReadout uses for high resolution.
    /// </summary>
    private static readonly Color RingIdleColor = Colors.White;
    private static readonly Color RingBoostingColor = Color.FromRgb(0x4A, 0xDE, 0x80);

    /// <summary>
    /// Cancels any in-flight launch. The timer keeps running when armed, so boosting continues to
    /// follow the game while the view is off screen.
    /// </summary>
    private void GameBoostView_Unloaded(object sender, RoutedEventArgs e)
    {
        _launchCts?.Cancel();
        _launchCts = null;
        if (!_gameModeArmed) _detectedGameTimer?.Stop();
    }

    /// <summary>
    /// The order matters. Ring state comes first so the ring draws at once. Hardware detection and
    /// game loading finish before the timer starts, so the first scan has _myGames to match
    /// against. On later loads the existing timer is restarted instead of gaining another Tick
    /// handler.
    /// </summary>
    private async void GameBoostView_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshRingState();
        await Task.Run(SystemInfo.Detect);
        CpuValueText.Text = SystemInfo.CpuName;
        GpuValueText.Text = SystemInfo.GpuName;
        await LoadGamesAsync();

        if (_detectedGameTimer is null)
        {
            _detectedGameTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _detectedGameTimer.Tick += (_, _) => RefreshDetectedGame();
        }
        _detectedGameTimer.Start();
        // Runs one detection at once rather than waiting three seconds for the first tick.
        RefreshDetectedGame();
    }

    /// <summary>
    /// Maps three states to label, stroke, colour and glow: not armed ("Activate"), armed with no
    /// game ("Active"), and armed with a game ("Boosting"). Each call starts a new
    /// forever-repeating glow animation that replaces the previous one. More active states pulse
    /// faster: 2.4 s, 1.8 s and 1.2 s per half cycle.
    /// </summary>
    private void RefreshRingState()
    {
        // "Boosting" is only ever shown when there's actually something to boost for right
        // now - otherwise an armed-but-idle state would mislead the user into thinking
        // something's already running.
        var isBoosting = _gameModeArmed && _detectedGameName != null;
        ActivateRingText.Text = isBoosting ? "Boosting" : (_gameModeArmed ? "Active" : "Activate");
        ActivateRingEllipse.StrokeThickness = _gameModeArmed ? 4 : 3;
        var ringColor = isBoosting ? RingBoostingColor : RingIdleColor;
        ActivateRingGlow.Color = ringColor;
        ActivateRingEllipse.Stroke = new SolidColorBrush(ringColor);

        var from = isBoosting ? 0.65 : (_gameModeArmed ? 0.55 : 0.38);
        var to = isBoosting ? 1.0 : (_gameModeArmed ? 0.95 : 0.62);
        var anim = new MediaAnimation.DoubleAnimation(from, to, TimeSpan.FromSeconds(isBoosting ? 1.2 : (_gameModeArmed ? 1.8 : 2.4)))
        {
            AutoReverse = true,
            RepeatBehavior = MediaAnimation.RepeatBehavior.Forever
        };
        ActivateRingGlow.BeginAnimation(MediaEffects.DropShadowEffect.OpacityProperty, anim);
    }

    /// <summary>
    /// Percentage from 0 to 100 of the charge arc. Animating it redraws the progress path through
    /// the property-changed callback.
    /// </summary>
    public double ArmCharge
    {
        get => (double)GetValue(ArmChargeProperty);
        set => SetValue(ArmChargeProperty, value);
    }

    /// <summary>
    /// The changed callback rebuilds the arc geometry from each new value, so any animation of
    /// ArmCharge redraws the arc frame by frame. The 90 and 180 arguments go unchanged to
    /// RingGeometry.BuildArc.
    /// </summary>
    public static readonly DependencyProperty ArmChargeProperty =
        DependencyProperty.Register(nameof(ArmCharge), typeof(double), typeof(GameBoostView),
            new PropertyMetadata(0.0, (d, e) =>
                ((GameBoostView)d).ActivateRingProgress.Data = RingGeometry.BuildArc((double)e.NewValue, 90, 180)));

    /// <summary>
    /// Purely visual sequence played when arming with no game. There is a quick press-in, then the
    /// arc fills from 0 to 100 over 820 ms while the glow rises to full. After that come an
    /// expanding, fading echo ring and a pop, and finally the arc fades out. It never touches armed
    /// or applied state, and ActivateRing_Click discards its task.
    /// </summary>
    private async Task PlayArmChargeAsync()
    {
        var pulse = new MediaAnimation.DoubleAnimation(1.0, 0.955, TimeSpan.FromMilliseconds(90)) { AutoReverse = true };
        ActivateRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
        ActivateRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);

        ActivateRingProgress.Visibility = Visibility.Visible;
        BeginAnimation(ArmChargeProperty, new MediaAnimation.DoubleAnimation(0, 100, TimeSpan.FromMilliseconds(820))
        {
            EasingFunction = new MediaAnimation.CubicEase { EasingMode = MediaAnimation.EasingMode.EaseInOut }
        });
        // This glow animation has no From and no repeat, so it holds at full opacity until the
        // RefreshRingState at the end replaces it.
        ActivateRingGlow.BeginAnimation(MediaEffects.DropShadowEffect.OpacityProperty, new MediaAnimation.DoubleAnimation(1.0, TimeSpan.FromMilliseconds(820)));

        // Waits slightly longer than the 820 ms fill so the arc is complete before the echo
        // starts.
        await Task.Delay(840);

        EchoRing.Opacity = 0.8;
        EchoRingScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new MediaAnimation.DoubleAnimation(1.0, 1.42, TimeSpan.FromMilliseconds(520)) { EasingFunction = new MediaAnimation.QuadraticEase { EasingMode = MediaAnimation.EasingMode.EaseOut } });
        EchoRingScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new MediaAnimation.DoubleAnimation(1.0, 1.42, TimeSpan.FromMilliseconds(520)) { EasingFunction = new MediaAnimation.QuadraticEase { EasingMode = MediaAnimation.EasingMode.EaseOut } });
        EchoRing.BeginAnimation(OpacityProperty, new MediaAnimation.DoubleAnimation(0.8, 0, TimeSpan.FromMilliseconds(520)));

        var pop = new MediaAnimation.DoubleAnimation(1.0, 1.07, TimeSpan.FromMilliseconds(180))
        {
            AutoReverse = true,
            EasingFunction = new MediaAnimation.BackEase { EasingMode = MediaAnimation.EasingMode.EaseOut, Amplitude = 0.6 }
        };
        ActivateRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        ActivateRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);

        ActivateRingProgress.BeginAnimation(OpacityProperty, new MediaAnimation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300)));
        // After the 300 ms fade, the opacity animation is removed with null and the base value is
        // reset to 1. The next time the arc is shown, for example by ApplyProfileAsync, it is
        // fully opaque instead of stuck at the animation's final 0.
        await Task.Delay(320);
        ActivateRingProgress.Visibility = Visibility.Collapsed;
        ActivateRingProgress.BeginAnimation(OpacityProperty, null);
        ActivateRingProgress.Opacity = 1;

        // Restores the steady pulse for the current armed and detected state, which may have
        // changed during the roughly 1.2 s sequence.
        RefreshRingState();
    }

    // Toggles the armed state; the actual apply/revert work follows the automatic
    // game-start/game-exit evaluation.
    private async void ActivateRing_Click(object sender, RoutedEventArgs e)
    {
        // Ignored during an apply or revert pass, so the armed flag cannot flip under a running
        // pass.
        if (_isApplyingPreset) return;
        _gameModeArmed = !_gameModeArmed;
        RefreshRingState();
        // The charge animation plays only when arming with no game. When a game is already
        // detected, the apply pass shows its own progress on the same arc.
        if (_gameModeArmed && _detectedGameName == null) _ = PlayArmChargeAsync();
        PresetStatusText.Visibility = Visibility.Visible;
        PresetStatusText.Text = _gameModeArmed
            ? (_detectedGameName != null ? $"Boosting {_detectedGameName}..." : "Armed - will boost automatically once a supported game starts.")
            : "Game Mode off.";
        // The evaluation decides the real work. Disarming while the bundle is applied leads to a
        // revert pass, and disarming while armed but idle does nothing.
        await EvaluateGameModeAsync();
    }

    /// <summary>
    /// Re-evaluates "what should the bundle be applied/reverted for right now" against the
    /// latest detection result - if that same state was already evaluated, this is a no-op.
    /// </summary>
    private async Task EvaluateGameModeAsync()
    {
        if (_isApplyingPreset) return;
        // The dedupe compares by value, using string equality on the names. The same title
        // detected again under a new pid therefore counts as unchanged.
        var evaluated = (Armed: _gameModeArmed, DetectedName: _detectedGameName);
        if (_lastEvaluatedFor.HasValue && _lastEvaluatedFor.Value.Armed == evaluated.Armed && _lastEvaluatedFor.Value.DetectedName == evaluated.DetectedName)
        {
            return;
        }
        // The previous pair is kept so a change of detected name while applied can be told apart
        // from a first detection.
        var previous = _lastEvaluatedFor;
        _lastEvaluatedFor = evaluated;

        var shouldBeApplied = _gameModeArmed && _detectedGameName != null;
        // Treats the bundle as already applied if every Power Tuning tweak reports enabled, even
        // when this view did not apply it. Without that check, arming with the tweaks already on
        // would run a redundant apply pass. It is consulted only when the bundle is wanted, so
        // tweaks the user turned on by hand are never reverted by a view that did not apply them.
        // The per-game extra tweaks are deliberately not part of this check.
        var bundleCurrentlyApplied = _bundleApplied || (shouldBeApplied && PowerPresetIds.All(_tweakService.IsEnabled));
        // A game that replaced the boosted one still needs its own extras and process boost.
        var switchedGame = _bundleApplied && shouldBeApplied && previous?.DetectedName != _detectedGameName;
        // Examples: armed, a game appears, nothing applied gives true against false, so apply.
        // Armed, the game closes gives false against true (from _bundleApplied), so revert. Not
        // armed, no game, tweaks on by hand gives false against false, so nothing happens. Game A
        // boosted and game B now detected: both are true, but the previous name differs, so
        // switchedGame forces a fresh apply pass.
        if (shouldBeApplied == bundleCurrentlyApplied && !switchedGame) return;

        // The old game's process boost ends with it, so the new game's can begin.
        if (switchedGame) await GameOptimizationService.EndProcessBoostAsync();
        // An apply pass uses the bundle plus this game's extras. The revert messages depend on
        // whether the user is still armed (the game closed) or has disarmed.
        if (shouldBeApplied)
            await ApplyProfileAsync(true, $"Boosting {_detectedGameName}...", $"Boosting {_detectedGameName}.");
        else
            await ApplyProfileAsync(false,
                _gameModeArmed ? "Game closed - reverting to balanced..." : "Turning off...",
                _gameModeArmed ? "Game closed - back to balanced." : "Game Mode off.");
    }

    /// <summary>
    /// Runs one apply or revert pass. It locks the ring and may create a restore point. It then
    /// runs each tweak in order on a worker thread, reporting progress to the ring arc, and begins
    /// or ends the process boost. Finally it records the direction in _bundleApplied and unlocks.
    /// </summary>
    private async Task ApplyProfileAsync(bool turningOn, string progressMessage, string doneMessage)
    {
        // A second pass cannot start while one runs; the request is dropped, not queued.
        if (_isApplyingPreset) return;
        _isApplyingPreset = true;
        ActivateRingHost.IsEnabled = false;

        PresetStatusText.Visibility = Visibility.Visible;
        PresetStatusText.Text = progressMessage;

        // The safety checkpoint is attempted at most once per view instance, and only when turning
        // on. _safetyCheckpointAttempted is set before the 24-hour check, so a failed restore
        // point is not retried until a new instance is created.
        if (turningOn && !_safetyCheckpointAttempted)
        {
            _safetyCheckpointAttempted = true;
            if (CheckpointDueNow())
            {
                PresetStatusText.Text = "Creating a safety checkpoint...";
                // Restore point creation runs on the thread pool so the UI stays responsive. Only
                // a successful result writes the stamp, so after a failure the next instance may
                // try again while it is still due.
                var checkpoint = await Task.Run(() => _backupService.CreateRestorePoint("Before Game Boost"));
                if (checkpoint.Success) StampCheckpointCreated();
                PresetStatusText.Text = progressMessage;
            }
        }

        // Turning on uses only the current game's extras. Turning off reverts the extras of every
        // listed title, because the boosted game may no longer be detected by then. Example: with
        // a title that has one extra, on gives 9 + 1 = 10 ids and off gives 9 + 2 = 11.
        var ids = turningOn
            ? PowerPresetIds.Concat(DetectedGameExtraTweakIds).ToArray()
            : PowerPresetIds.Concat(VerifiedGameExtraTweaks.Values.SelectMany(v => v)).ToArray();

        // Catalog reference taken on the UI thread and read by the worker loop below.
        var catalog = TweakCatalog.All;
        ActivateRingText.Text = "0%";
        ActivateRingProgress.Visibility = Visibility.Visible;

        // The Progress was created on the UI thread, so this callback runs there. Step is
        // zero-based, so step + 1 over the count gives the percentage. Example: 10 ids with step 4
        // reported gives (4 + 1) / 10 × 100 = 50, shown as "50%".
        var progress = new Progress<int>(step =>
        {
            var pct = (step + 1) / (double)ids.Length * 100.0;
            ActivateRingProgress.Data = RingGeometry.BuildArc(pct, 90, 180);
            ActivateRingText.Text = $"{(int)pct}%";
        });

        // Tweaks run one at a time. A failure is counted and the loop goes on, so one bad tweak
        // never stops the rest. The 55 ms pause after each step keeps the arc visibly advancing,
        // so a 10-id pass takes at least 550 ms.
        var failed = await Task.Run(async () =>
        {
            var failures = 0;
            for (var step = 0; step < ids.Length; step++)
            {
                // Ids match by exact, case-sensitive equality, and a missing entry counts as a
                // failure.
                var tweak = catalog.FirstOrDefault(t => t.Id == ids[step]);
                if (tweak is null)
                {
                    failures++;
                }
                else
                {
                    var result = turningOn ? _tweakService.Apply(tweak) : _tweakService.Revert(tweak);
                    if (!result.Success) failures++;
                }
                ((IProgress<int>)progress).Report(step);
                await Task.Delay(55);
            }
            return failures;
        });

        // Process boost on turn-on, its end on turn-off. Both are best-effort and never
        // fail the profile apply/revert itself.
        try
        {
            // The name is captured once, so the check and the process lookup use the same name
            // even if a timer tick changes the field between awaits.
            var detectedName = _detectedGameName;
            if (turningOn && detectedName != null)
            {
                // The lookup runs off the UI thread. The returned Process belongs to this code,
                // and the using block disposes it after BeginProcessBoostAsync returns.
                var liveProcess = await Task.Run(() => FindLiveProcessForDetectedGame(detectedName));
                if (liveProcess is not null)
                {
                    using (liveProcess)
                    {
                        await GameOptimizationService.BeginProcessBoostAsync(liveProcess);
                    }
                }
            }
            else if (!turningOn)
            {
                // Every revert pass calls EndProcessBoostAsync, whether or not this view began a
                // boost.
                await GameOptimizationService.EndProcessBoostAsync();
            }
        }
        catch
        {
            // The optimization pass is best-effort - never fail the profile apply/revert over it.
        }

        // Recorded whatever the failure count, so a partly failed apply is still treated as
        // applied and will be reverted later.
        _bundleApplied = turningOn;

        ActivateRingProgress.Visibility = Visibility.Collapsed;
        // Example: 2 of 10 tweaks failing on turn-on shows "Applied, but 2 tweak(s) failed..." in
        // place of the done message.
        PresetStatusText.Text = failed > 0 ? $"{(turningOn ? "Applied" : "Reverted")}, but {failed} tweak(s) failed - check the individual tabs for details." : doneMessage;
        ActivateRingHost.IsEnabled = true;
        _isApplyingPreset = false;
        // The guard is cleared before this call so later clicks and evaluations can run. The ring
        // label goes back from the percentage to its state text.
        RefreshRingState();

        // Springs the ring back to scale 1 from whatever scale it currently has.
        var pop = new MediaAnimation.DoubleAnimation(ActivateRingScale.ScaleX, 1.0, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new MediaAnimation.BackEase { EasingMode = MediaAnimation.EasingMode.EaseOut, Amplitude = 0.4 }
        };
        ActivateRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        ActivateRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
    }

    private async void RefreshDetectedGame()
    {
        // The process scan is the one synchronous, potentially slow call on the
        // dispatcher timer's callback - run it off the UI thread instead, with a guard so
        // a tick that fires while the previous scan's still running just skips.
        if (_scanInProgress) return;
        _scanInProgress = true;
        (string Name, int Pid, DateTime StartTime)? result;
        try
        {
            // Fields are copied to locals on the UI thread, so the worker reads one consistent
            // snapshot rather than fields the UI thread may change meanwhile.
            var games = _myGames;
            var cachedPid = _detectedGamePid;
            var cachedName = _detectedGameName;
            result = await Task.Run(() => ScanForKnownGame(games, cachedPid, cachedName));
        }
        finally
        {
            _scanInProgress = false;
        }

        // No match clears name, start time and pid together, so the next scan does not try the old
        // pid.
        if (result is null)
        {
            _detectedGameName = null;
            _detectedGameStartTime = null;
            _detectedGamePid = 0;
            DetectedGameValueText.Text = "None";
            RunningForValueText.Text = "—";
        }
        else
        {
            var (name, pid, startTime) = result.Value;
            // The start time is reset only when the title changes. The same title on a new pid
            // keeps its original start time, so the readout keeps counting.
            if (name != _detectedGameName)
            {
                _detectedGameName = name;
                _detectedGameStartTime = startTime;
            }
            _detectedGamePid = pid;
            DetectedGameValueText.Text = name;
            // Both sides are local time, since Process.StartTime is local. Example: 1 h 5 m 30 s
            // shows "1h 5m", and 4 m 7 s shows "4m 7s". With no start time the fallback gives
            // zero.
            var elapsed = DateTime.Now - (_detectedGameStartTime ?? DateTime.Now);
            RunningForValueText.Text = elapsed.TotalHours >= 1
                ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m"
                : $"{elapsed.Minutes}m {elapsed.Seconds}s";
        }
        // The timer readout rides on the detection tick, so it also refreshes every three seconds.
        RefreshTimerReadout();

        // Only refreshes the ring when the meaningful distinction flips
        // (nothing to boost <-> something to boost), without touching the user's actual
        // on/off intent at all.
        var ringIsBoosting = _gameModeArmed && _detectedGameName != null;
        if (ringIsBoosting != _lastRingBoosting)
        {
            _lastRingBoosting = ringIsBoosting;
            RefreshRingState();
        }

        // Every tick ends with an evaluation, which is how apply and revert follow games starting
        // and exiting. The dedupe makes most ticks no-ops.
        await EvaluateGameModeAsync();
    }

    /// <summary>
    /// A null query shows a dash and returns before the colour, the hint and the first-time toggle
    /// load. The toggle state is therefore read only once a query succeeds.
    /// </summary>
    private void RefreshTimerReadout()
    {
        var current = TimerResolutionService.QueryCurrentResolutionMs();
        if (current is null)
        {
            TimerCurrentText.Text = "—";
            return;
        }

        // Format examples: 0.5 gives "0.5 ms", 1 gives "1.0 ms", and 15.625 gives "15.63 ms".
        TimerCurrentText.Text = $"{current:0.0#} ms";
        // At or below 2.0 ms counts as high resolution and gets the green colour and live hint.
        // Above that, it gets amber and the explanatory hint.
        var highResolution = current <= 2.0;
        TimerCurrentText.Foreground = new SolidColorBrush(highResolution
            ? Color.FromRgb(0x4A, 0xDE, 0x80)
            : Color.FromRgb(0xF5, 0xA6, 0x23));
        TimerHintText.Text = highResolution
            ? "Low-latency mode is live - Windows is checking its clock ~31x more often than stock."
            : "Windows' clock normally ticks every ~15.6 ms - too slow for frame pacing and input. This pins it to 0.5 ms, and survives restarts.";

        if (!_timerStateLoaded)
        {
            _timerStateLoaded = true;
            // The persisted-state probe is kept off the dispatcher.
            Task.Run(() =>
            {
                var enabled = TimerResolutionService.IsEnabled();
                Dispatcher.BeginInvoke(() => TimerToggle.IsChecked = enabled);
            });
        }
    }

    private async void TimerToggle_Click(object sender, RoutedEventArgs e)
    {
        // By the time Click fires, the toggle has already flipped, so IsChecked holds the
        // requested new state. The toggle is disabled until the call finishes, so it cannot be
        // clicked again mid-call.
        var enable = TimerToggle.IsChecked == true;
        TimerToggle.IsEnabled = false;
        try
        {
            await Task.Run(() =>
            {
                if (enable)
                    TimerResolutionService.Enable(5000);
                else
                    TimerResolutionService.Disable();
            });
            // The readout refreshes only on success. On an exception, the checkbox is flipped back
            // instead.
            RefreshTimerReadout();
        }
        catch
        {
            // Revert the visual state rather than leaving it out of sync with reality.
            TimerToggle.IsChecked = !enable;
        }
        finally
        {
            TimerToggle.IsEnabled = true;
        }
    }

    // Pure scan - no Dispatcher touches, no UI state reads - so it can be safely Task.Run'd off the UI thread.
    // Checks the cached pid first, then matches running processes by their name hints, and
    // falls back to matching an executable path under the game's watch directory.
    internal static (string Name, int Pid, DateTime StartTime)? ScanForKnownGame(List<InstalledGame> games, int cachedPid, string? cachedName)
    {
        // While the cached process is alive, the cached name is returned without a full scan, so
        // another game started meanwhile is not reported. If HasExited or StartTime throws, the
        // catch falls through to the full scan.
        if (cachedPid != 0 && cachedName is not null)
        {
            try
            {
                using var cachedProcess = Process.GetProcessById(cachedPid);
                if (!cachedProcess.HasExited)
                {
                    return (cachedName, cachedPid, cachedProcess.StartTime);
                }
            }
            catch { /* process already exited - fall through to fresh scan */ }
        }

        // One Process.GetProcesses() snapshot shared across both match tiers.
        var candidates = new List<(InstalledGame Game, GameLaunchTarget Target, string WatchDirWithSep)>();
        // Games without a launch target cannot be matched and are skipped. WatchPrefix is read
        // once per game here.
        foreach (var game in games)
        {
            var target = game.LaunchTarget;
            if (target is null) continue;
            candidates.Add((game, target, target.WatchPrefix));
        }
        // With no candidates, the process snapshot is never taken.
        if (candidates.Count == 0) return null;

        var allProcesses = Process.GetProcesses();
        try
        {
            foreach (var p in allProcesses)
            {
                string processName;
                // Reading ProcessName can throw for a process that exited after the snapshot; such
                // processes are skipped.
                try { processName = p.ProcessName; } catch { continue; }
                foreach (var (game, target, _) in candidates)
                {
                    // Hints are compared case-insensitively with the bare process name as
                    // ProcessName reports it.
                    if (target.ProcessNameHints is not { } hints) continue;
                    if (!hints.Any(h => string.Equals(processName, h, StringComparison.OrdinalIgnoreCase))) continue;
                    // If StartTime throws, this match is dropped and the search continues with the
                    // next game and process.
                    try { return (game.Name, p.Id, p.StartTime); } catch { }
                }
            }

            // This second tier runs only when no hint matched anywhere. MainModule can throw for
            // processes this one cannot open, and those are skipped.
            foreach (var p in allProcesses)
            {
                string? filePath;
                try { filePath = p.MainModule?.FileName; } catch { continue; }
                if (filePath is null) continue;
                foreach (var (game, _, watchDirWithSep) in candidates)
                {
                    // A plain case-insensitive StartsWith on the full executable path.
                    if (!filePath.StartsWith(watchDirWithSep, StringComparison.OrdinalIgnoreCase)) continue;
                    try { return (game.Name, p.Id, p.StartTime); } catch { }
                }
            }

            return null;
        }
        finally
        {
            // Every snapshot Process is disposed, including the matched one. Only its id, name and
            // start time leave the method.
            foreach (var p in allProcesses) p.Dispose();
        }
    }

    // Used by the automatic toggle path - re-checks the currently-displayed detected game
    // name against a fresh process check rather than trusting cached detection state,
    // since a game could've closed (or a second one opened) between the timer's last
    // tick and the toggle firing.
    private Process? FindLiveProcessForDetectedGame(string gameName)
    {
        // The game is found by exact, case-sensitive name in _myGames. Unlike ScanForKnownGame,
        // each process is checked against both hints and path in one pass, so the first process in
        // snapshot order that matches either way wins.
        var game = _myGames.FirstOrDefault(g => g.Name == gameName);
        var launchTarget = game?.LaunchTarget;
        if (launchTarget is null) return null;
        var watchDirWithSep = launchTarget.WatchPrefix;
        var allProcesses = Process.GetProcesses();
        Process? match = null;
        try
        {
            foreach (var p in allProcesses)
            {
                try
                {
                    // A throw from ProcessName or MainModule drops just that process through the
                    // catch below.
                    if (launchTarget.ProcessNameHints is { } hints &&
                        hints.Any(h => string.Equals(p.ProcessName, h, StringComparison.OrdinalIgnoreCase)))
                    {
                        match = p;
                        break;
                    }
                    var filePath = p.MainModule?.FileName;
                    if (filePath is null || !filePath.StartsWith(watchDirWithSep, StringComparison.OrdinalIgnoreCase)) continue;
                    match = p;
                    break;
                }
                catch { }
            }
        }
        finally
        {
            // Every snapshot entry except the returned one is disposed here. The caller takes
            // ownership of the match and must dispose it.
            foreach (var p in allProcesses)
            {
                if (p != match) p.Dispose();
            }
        }
        return match;
    }

    /// <summary>
    /// One card step: the card width of 200 plus its right margin of 14, as set in BuildGameCard
    /// and BuildSkeletonCard.
    /// </summary>
    private const double CardAdvance = 200 + 14;

    private void MyGamesLeft_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        ScrollRail(MyGamesScroller, -CardAdvance);

    private void MyGamesRight_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        ScrollRail(MyGamesScroller, CardAdvance);

    private void SupportedGamesLeft_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        ScrollRail(SupportedGamesScroller, -CardAdvance);

    private void SupportedGamesRight_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        ScrollRail(SupportedGamesScroller, CardAdvance);

    /// <summary>
    /// A negative delta scrolls left. The 320 is passed through unchanged to
    /// SmoothScrollBehavior.ScrollHorizontalBy.
    /// </summary>
    private static void ScrollRail(ScrollViewer scroller, double delta) =>
        SmoothScrollBehavior.ScrollHorizontalBy(scroller, delta, 320);

    /// <summary>
    /// Returns raw image bytes or null. BuildGameCard decodes them later and falls back to a
    /// gradient with the initial when decoding fails.
    /// </summary>
    private static async Task<byte[]?> FetchArtworkAsync(string name, string? steamAppId)
    {
        // SteamGridDB first - the preferred source.
        var grid = await SteamGridDbService.TryGetGridArtworkAsync(name, steamAppId);
        if (grid is not null) return grid;

        // Steam header fallback, only when a Steam app id is known.
        return steamAppId is not null ? await GameDetectionService.TryGetSteamHeaderImageAsync(steamAppId) : null;
    }

    /// <summary>
    /// Placeholder with the same size and margin as a real card, so the rail layout does not jump
    /// when cards replace it. Its opacity pulses until it is removed.
    /// </summary>
    private static Border BuildSkeletonCard()
    {
        var card = new Border
        {
            Width = 200,
            Height = 300,
            CornerRadius = new CornerRadius(18),
            Margin = new Thickness(0, 0, 14, 0),
            Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x16, 0x16, 0x19)),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF))
        };
        var pulse = new MediaAnimation.DoubleAnimation
        {
            From = 0.45,
            To = 0.9,
            Duration = TimeSpan.FromMilliseconds(900),
            AutoReverse = true,
            RepeatBehavior = MediaAnimation.RepeatBehavior.Forever
        };
        card.BeginAnimation(OpacityProperty, pulse);
        return card;
    }

    /// <summary>
    /// Four placeholders per rail. Each rail is cleared first so a reload does not append to old
    /// cards.
    /// </summary>
    private void ShowSkeletonRails()
    {
        MyGamesPanel.Children.Clear();
        SupportedGamesPanel.Children.Clear();
        for (var i = 0; i < 4; i++) MyGamesPanel.Children.Add(BuildSkeletonCard());
        for (var i = 0; i < 4; i++) SupportedGamesPanel.Children.Add(BuildSkeletonCard());
    }

    /// <summary>
    /// Shows placeholders and detects installed and supported games on the thread pool. It then
    /// fetches all artwork and icons at once and builds the real cards only after every fetch
    /// finishes, so the cards appear together. The full sorted list stays in _myGames for process
    /// matching, while only the first 30 games get cards.
    /// </summary>
    private async Task LoadGamesAsync()
    {
        ShowSkeletonRails();
        var (detected, supported) = await Task.Run(() => (GameDetectionService.GetAllInstalledGames(), GameDetectionService.GetSupportedGameStatus()));

        _myGames = detected.OrderBy(g => g.Name).ToList();

        var myGames = _myGames.Take(30).ToList();
        // Artwork for every card is fetched concurrently.
        var artworkTasks = myGames.Select(g => FetchArtworkAsync(g.Name, g.SteamAppId)).ToArray();
        var supportedArtworkTasks = SupportedGameLabels.Select(entry => FetchArtworkAsync(entry.Name, entry.SteamAppId)).ToArray();

        // Fetched in parallel with the card artwork above rather than sequentially
        // after it - the icons are 3 tiny requests, not worth delaying the cards.
        var platformIconsTask = EnsurePlatformIconsLoadedAsync();

        // Icons must be cached before cards are built, because BuildGameCard reads
        // PlatformIconCache synchronously to decide whether a badge gets an icon.
        await Task.WhenAll(artworkTasks.Concat(supportedArtworkTasks).Cast<Task>().Append(platformIconsTask));

        MyGamesPanel.Children.Clear();
        if (myGames.Count == 0)
        {
            MyGamesStatusText.Text = "No games found";
            MyGamesPanel.Children.Add(BuildEmptyGamesCard());
        }
        else
        {
            MyGamesStatusText.Text = $"{myGames.Count} found on this PC";
            for (var i = 0; i < myGames.Count; i++)
            {
                var game = myGames[i];
                // Result does not block here because WhenAll has already completed every task.
                // Indices line up because both lists come from the same myGames order. Only games
                // with a launch target get a Launch button.
                MyGamesPanel.Children.Add(BuildGameCard(game.Name, game.Source, GameCardPalette(game.Name), true, artworkTasks[i].Result, game.LaunchTarget != null ? () => _ = LaunchGameAsync(game) : null));
            }
        }

        SupportedGamesPanel.Children.Clear();
        for (var i = 0; i < SupportedGameLabels.Length; i++)
        {
            var (name, key, _) = SupportedGameLabels[i];
            // A key missing from the status map counts as not installed. BuildGameCard dims cards
            // that are not installed to 0.55 opacity.
            var supportedInstalled = supported.TryGetValue(key, out var installed) && installed;
            SupportedGamesPanel.Children.Add(BuildGameCard(name, supportedInstalled ? "Installed" : "Not installed", GameCardPalette(name), supportedInstalled, supportedArtworkTasks[i].Result));
        }
    }

    /// <summary>
    /// Fixed colours for the supported titles. Any other name gets a colour from HashColor that
    /// depends only on the name, so the same game keeps the same fallback tint across loads.
    /// </summary>
    private static Color GameCardPalette(string name) => name switch
    {
        "VALORANT" => Color.FromRgb(0xBD, 0x3A, 0x44),
        "Counter-Strike 2" => Color.FromRgb(0xB0, 0x6A, 0x1E),
        "Fortnite" => Color.FromRgb(0x6A, 0x3D, 0xB0),
        "Minecraft" => Color.FromRgb(0x3E, 0x7D, 0x35),
        "League of Legends" => Color.FromRgb(0x8A, 0x6A, 0x1E),
        "Rust" => Color.FromRgb(0x8A, 0x4A, 0x1E),
        "Apex Legends" => Color.FromRgb(0xB0, 0x2E, 0x2E),
        "Grand Theft Auto V" => Color.FromRgb(0x1E, 0x8A, 0x4A),
        _ => HashColor(name)
    };

    private static Color HashColor(string name)
    {
        // Rolling hash seeded with 17 and multiplied by 31 per character, wrapping under the
        // default unchecked arithmetic. Masking to the low 16 bits keeps it non-negative before
        // mod 360. Example: "A" gives 17 × 31 + 65 = 592, and 592 % 360 = 232 degrees.
        var hash = name.Aggregate(17, (acc, c) => acc * 31 + c);
        return HsvToRgb((hash & 0xFFFF) % 360, 0.42, 0.55);
    }

    private static Color HsvToRgb(double h, double s, double v)
    {
        // Six-sector conversion: h / 60 picks the sector and f is the fraction through it.
        // Example: h = 232, s = 0.42, v = 0.55 gives i = 3, f ≈ 0.867, p ≈ 0.319 and q ≈ 0.350.
        // Sector 3 yields (p, q, v), which is about (81, 89, 140).
        var i = (int)(h / 60) % 6;
        var f = h / 60 - Math.Floor(h / 60);
        var p = v * (1 - s); var q = v * (1 - f * s); var t = v * (1 - (1 - f) * s);
        var (r, g, b) = i switch
        {
            0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t),
            3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q)
        };
        // The casts truncate, so 0.55 × 255 = 140.25 becomes 140.
        return Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    /// <summary>
    /// Builds a fixed 200×300 card. The top row holds the decoded artwork with a bottom shade, or a
    /// baseColor gradient with the name's initial. Below it is an info bar with the title, a badge
    /// showing statusLabel with an optional platform icon, and an optional Launch button.
    /// </summary>
    private Border BuildGameCard(string name, string statusLabel, Color baseColor, bool isInstalled, byte[]? artworkBytes = null, Action? onLaunch = null)
    {
        System.Windows.Media.Imaging.BitmapImage? artwork = null;
        var hasValidArtwork = artworkBytes is not null && TryDecodeImage(artworkBytes, out artwork);

        var card = new Border
        {
            Width = 200,
            Height = 300,
            CornerRadius = new CornerRadius(18),
            Background = (System.Windows.Media.Brush)FindResource("Brush.Bg.Elevated"),
            Margin = new Thickness(0, 0, 14, 0),
            Opacity = isInstalled ? 1.0 : 0.55,
            ClipToBounds = true
        };

        var cardGrid = new Grid();
        cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var artworkHost = new Grid();
        Grid.SetRow(artworkHost, 0);

        if (hasValidArtwork)
        {
            // The null-forgiving operator holds because hasValidArtwork is true only when
            // TryDecodeImage succeeded and set artwork.
            artworkHost.Background = new ImageBrush(artwork!) { Stretch = Stretch.UniformToFill };
            artworkHost.Children.Add(new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = 34,
                Background = new LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(0, 1),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(0x00, 0x00, 0x00, 0x00), 0),
                        new GradientStop(Color.FromArgb(0x50, 0x00, 0x00, 0x00), 1)
                    }
                }
            });
        }
        else
        {
            // The fallback gradient runs from baseColor brightened by 25 per channel (capped at
            // 255) to 55% of it. Example: (189, 58, 68) gives (214, 83, 93) at the top-left and
            // (103, 31, 37) at the bottom-right.
            artworkHost.Background = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb((byte)Math.Min(baseColor.R + 25, 255), (byte)Math.Min(baseColor.G + 25, 255), (byte)Math.Min(baseColor.B + 25, 255)), 0),
                    new GradientStop(Color.FromRgb((byte)(baseColor.R * 0.55), (byte)(baseColor.G * 0.55), (byte)(baseColor.B * 0.55)), 1)
                }
            };
            // The initial is the first character upper-cased, or "?" for an empty name.
            artworkHost.Children.Add(new Border
            {
                Width = 56,
                Height = 56,
                CornerRadius = new CornerRadius(28),
                Background = new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = name.Length > 0 ? name[..1].ToUpperInvariant() : "?",
                    FontFamily = (FontFamily)FindResource("Font.Display"),
                    FontWeight = FontWeights.Black,
                    FontSize = 24,
                    Foreground = new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
        }

        cardGrid.Children.Add(artworkHost);

        var infoBar = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("Brush.Bg.Elevated"),
            Padding = new Thickness(16, 12, 16, 14)
        };
        Grid.SetRow(infoBar, 1);

        var infoStack = new StackPanel();
        // The title wraps but is capped at a height of 46 with a character ellipsis.
        var titleText = new TextBlock
        {
            Text = name,
            FontFamily = (FontFamily)FindResource("Font.Display"),
            FontWeight = FontWeights.ExtraBold,
            FontSize = 18,
            Foreground = System.Windows.Media.Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 46,
            Margin = new Thickness(0, 0, 0, 10)
        };
        infoStack.Children.Add(titleText);

        var footerRow = new Grid();
        footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(7, 4, 7, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        var badgeContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The badge gets an icon only when statusLabel equals a cached platform key.
        // Supported-game cards, labelled "Installed" or "Not installed", therefore show text only.
        if (PlatformIconCache.TryGetValue(statusLabel, out var platformIcon))
        {
            var iconImage = new Image
            {
                Source = platformIcon,
                Width = 13,
                Height = 13,
                Margin = new Thickness(2, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(iconImage, BitmapScalingMode.HighQuality);
            badgeContent.Children.Add(iconImage);
        }
        badgeContent.Children.Add(new TextBlock
        {
            Text = statusLabel,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });
        badge.Child = badgeContent;
        Grid.SetColumn(badge, 0);
        footerRow.Children.Add(badge);

        // No handler means no button. LoadGamesAsync passes null for games without a launch target
        // and for every supported-game card.
        if (onLaunch is not null)
        {
            var launchBtn = new Border
            {
                // Solid white, dark text - reads as the primary action on the card.
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 5, 8, 5),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var launchStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            launchStack.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M2,2 L12,7 L2,12 Z"),
                Fill = System.Windows.Media.Brushes.Black,
                Width = 9,
                Height = 9,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            });
            launchStack.Children.Add(new TextBlock
            {
                Text = "Launch",
                FontFamily = (FontFamily)FindResource("Font.Primary"),
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                Foreground = System.Windows.Media.Brushes.Black,
                VerticalAlignment = VerticalAlignment.Center
            });
            launchBtn.Child = launchStack;
            // Releasing the left button on the Border starts the launch. The handler discards the
            // task returned by LaunchGameAsync.
            launchBtn.MouseLeftButtonUp += (_, _) => onLaunch();
            Grid.SetColumn(launchBtn, 2);
            footerRow.Children.Add(launchBtn);
        }

        infoStack.Children.Add(footerRow);
        infoBar.Child = infoStack;
        cardGrid.Children.Add(infoBar);
        card.Child = cardGrid;

        return card;
    }

    // Cancels any launch still in progress first, so the newer game's progress is the
    // one the user actually sees.
    private async Task LaunchGameAsync(InstalledGame game)
    {
        _launchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _launchCts = cts;

        LaunchStatusText.Visibility = Visibility.Visible;
        var progress = new Progress<GameOptimizationStatus>(status => LaunchStatusText.Text = status.Message);

        // Launching also arms game mode, so once a later tick detects the launched game, the
        // bundle is applied through the normal evaluation. Nothing here disarms it.
        if (!_gameModeArmed)
        {
            _gameModeArmed = true;
            RefreshRingState();
        }

        try
        {
            // Status messages reach LaunchStatusText through the Progress created on the UI
            // thread. Exceptions from RunAsync are not caught here, but the finally still runs.
            await GameOptimizationService.RunAsync(game, progress, cts.Token);
        }
        finally
        {
            // The field is cleared only if no newer launch has replaced it, so an older launch
            // finishing does not drop the newer launch's token source.
            if (ReferenceEquals(_launchCts, cts)) _launchCts = null;
        }
    }

    /// <summary>
    /// Decodes from memory with OnLoad caching, so the stream can be disposed as soon as EndInit
    /// returns. The result is frozen so it can be shared and used from any thread. Any decode
    /// failure returns false with a null bitmap.
    /// </summary>
    private static bool TryDecodeImage(byte[] bytes, out System.Windows.Media.Imaging.BitmapImage? bitmap)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = ms;
            image.EndInit();
            image.Freeze();
            bitmap = image;
            return true;
        }
        catch
        {
            bitmap = null;
            return false;
        }
    }

    /// <summary>
    /// Shown alone on the first rail when detection finds nothing. It is wider than a game card.
    /// </summary>
    private Border BuildEmptyGamesCard() => new()
    {
        Width = 340,
        Height = 190,
        CornerRadius = new CornerRadius(18),
        Background = (System.Windows.Media.Brush)FindResource("Brush.Bg.Elevated"),
        BorderBrush = (System.Windows.Media.Brush)FindResource("Brush.Card.Border"),
        BorderThickness = new Thickness(1.2),
        Padding = new Thickness(14),
        Child = new TextBlock
        {
            Text = "No games detected yet - install one through Steam, Epic Games, or the Riot Client to see it here.",
            Style = (System.Windows.Style)FindResource("Text.Caption"),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        }
    };

    /// <summary>
    /// This order sets the supported rail order and lines up index by index with
    /// supportedArtworkTasks. Key looks up install status. The optional Steam app id enables the
    /// Steam header fallback in FetchArtworkAsync.
    /// </summary>
    private static readonly (string Name, SupportedGame Key, string? SteamAppId)[] SupportedGameLabels =
    [
        ("VALORANT", SupportedGame.Valorant, null),
        ("Counter-Strike 2", SupportedGame.CounterStrike2, "730"),
        ("Fortnite", SupportedGame.Fortnite, null),
        ("Minecraft", SupportedGame.Minecraft, null),
        ("League of Legends", SupportedGame.LeagueOfLegends, null),
        ("Rust", SupportedGame.Rust, "252490"),
        ("Apex Legends", SupportedGame.ApexLegends, "1172470"),
        ("Grand Theft Auto V", SupportedGame.GrandTheftAutoV, "271590")
    ];
}
