/*
 * Runs a WPF window, loaded from embedded XAML, that checks one process by name on a timer and
 * raises a sound, a full-screen colour flash and a queued webhook alert when that process
 * disappears. Settings are stored as XML, and a continuity record (Continuity.Load/Save) tracks
 * whether monitoring is live, so Launch → Resume → InitializeContinuity can restart watching and
 * queue a notice about an interrupted session. A 10-second delivery timer retries queued notices
 * through SendAlertAsync. The background dialog hands the settings and the queue to an elevated
 * copy of this executable. Nearly every method reads control state through FindName, so the XAML
 * element names must match the strings used here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

/// <summary>
/// Watches a chosen process for the current user and alerts when it stops running.
/// </summary>
public class Watcher
{
    /// <summary>
    /// Win32 INI reader used only by ImportIni; it fills result with at most size characters and
    /// uses fallback when the key is missing.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern uint GetPrivateProfileString(string section, string key, string fallback,
        StringBuilder result, uint size, string path);

    /// <summary>
    /// Window-long getter and setter used only by Flash to add bits to the overlay's extended style
    /// before it is shown.
    /// </summary>
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);
    /// <summary>
    /// Called with the same attribute and a 0 or 1 value from both the SourceInitialized handler
    /// and ApplyTheme, so the title bar follows the Light setting.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute,
        ref int value, int size);

    /// <summary>
    /// ThemeKeys, DarkPalette and LightPalette are matched by index: ApplyTheme stores palette[i]
    /// under ThemeKeys[i], so all three must keep the same length and order; ShowHelp also reads
    /// indexes 0, 1 and 3 directly.
    /// </summary>
    private static readonly string[] ThemeKeys = { "bgBrush", "textBrush", "panelBrush", "mutedBrush", "edgeBrush", "inputBrush", "inputBorder", "inputText",
        "accentBrush", "accentText", "hoverBrush", "trackBrush", "okBrush", "warnBrush", "pressedBrush", "errorBrush" };
    private static readonly string[] DarkPalette = { "10151C", "EEF3F7", "151B23", "8995A7", "303A47", "1D2631", "394455", "D7DEE6",
        "3BBE75", "0B1A12", "243040", "2A3442", "34C77B", "E8A23C", "1A222C", "E5484D" };
    private static readonly string[] LightPalette = { "F0F4F8", "1D2933", "FAFCFE", "607080", "D7E0EC", "FFFFFF", "BDCAD8", "20303F",
        "27A05A", "F7FFFA", "FFFFFF", "C9D4E0", "2E9E5E", "C9821F", "E4EAF1", "D63A36" };

    /// <summary>
    /// Created in the constructor and public so the host can show it; every FindName lookup goes
    /// through it.
    /// </summary>
    public Window Window;
    private Settings settings;
    /// <summary>
    /// Drives Poll; its interval follows sl_poll both in Start and whenever the slider moves.
    /// </summary>
    private DispatcherTimer pollTimer = new DispatcherTimer();
    private string watchedProcess = "";
    /// <summary>
    /// Loaded once in the constructor and then changed in place; SaveContinuity stamps the current
    /// watch state onto it before each write.
    /// </summary>
    private ContinuityState continuity;
    /// <summary>
    /// Limits Poll's continuity writes to one every 5 seconds.
    /// </summary>
    private DateTime nextSave = DateTime.MinValue;
    /// <summary>
    /// windowsEnding stops polling and delivery and lets Closing really close; delivering prevents
    /// overlapping delivery rounds; present remembers whether the last check found the process;
    /// exiting makes Closing close instead of hiding; flashing blocks a second overlay.
    /// </summary>
    private bool windowsEnding, delivering, watching, present, exiting, flashing;
    /// <summary>
    /// Test mode: the tray icon stays hidden, and sign-in startup, INI import, evidence collection
    /// and delivery are skipped, with all files kept in the given folder.
    /// </summary>
    private readonly bool isolated;
    private readonly string folder = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), Brand.Folder);
    private System.Windows.Forms.NotifyIcon tray;
    /// <summary>
    /// Earliest UTC time for the next delivery round, moved 30 s ahead each time a round starts.
    /// </summary>
    private DateTime nextDelivery = DateTime.MinValue;
    private MediaPlayer player = new MediaPlayer();
    private Window trayMenu;
    private DispatcherTimer deliveryTimer = new DispatcherTimer();
    /// <summary>
    /// Set only after RefreshHaAsync completes, so the remote automation is updated at most once
    /// per run.
    /// </summary>
    private bool haRefreshed;
    /// <summary>
    /// Shared by every call; the 10-second timeout bounds each webhook post.
    /// </summary>
    private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Returns null when the name is missing or the element has another type; IsOn and OnClick use
    /// the result directly.
    /// </summary>
    private T Find<T>(string name) where T : class
    {
        return Window.FindName(name) as T;
    }
    private TextBox Box(string name)
    {
        return Find<TextBox>(name);
    }
    private Slider Knob(string name)
    {
        return Find<Slider>(name);
    }
    private bool IsOn(string name)
    {
        // IsChecked is nullable, so an indeterminate toggle counts as off.
        return Find<ToggleButton>(name).IsChecked == true;
    }
    private void OnClick(string name, RoutedEventHandler handler)
    {
        Find<Button>(name).Click += handler;
    }
    public Watcher(bool isolatedTest = false, string testFolder = null)
    {
        // The field initializer has already run, so assigning folder here replaces the
        // LocalApplicationData path before LoadSettings and Continuity.Load read it.
        isolated = isolatedTest;
        if (isolated)
        {
            if (string.IsNullOrEmpty(testFolder)) throw new ArgumentException("Test folder is required");
            folder = testFolder;
        }
        // Class handler for every ComboBox, registered with handledEventsToo set to true so it
        // still sees clicks the control has already handled; a click anywhere on the box that is
        // not on an item toggles the drop-down.
        EventManager.RegisterClassHandler(typeof(ComboBox), UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(delegate(object sender, MouseButtonEventArgs e)
        {
            ComboBox combo = (ComboBox)sender;
            DependencyObject source = e.OriginalSource as DependencyObject;
            // Walks up from the clicked element to the combo, using the visual parent for visuals
            // and the logical parent otherwise; meeting a ComboBoxItem on the way means the click
            // selects an item and is left alone.
            while (source != null && source != combo)
            {
                if (source is ComboBoxItem) return;
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            }
            // source equals combo only when the walk reached it; a walk that ends at null, as from
            // a separate popup tree, is ignored.
            if (source != combo || !combo.IsEnabled) return;
            combo.IsDropDownOpen = !combo.IsDropDownOpen; e.Handled = true;
            // ApplyTemplate makes sure the template parts exist, so the editable text box can be
            // found and focused after the drop-down toggles.
            if (combo.IsEditable)
            {
                combo.ApplyTemplate();
                TextBox text = combo.Template.FindName("PART_EditableTextBox", combo) as TextBox;
                if (text != null) text.Focus();
            }
        }), true);
        // The resource name must match the manifest name exactly; otherwise
        // GetManifestResourceStream returns null and the load fails.
        using (Stream markup = typeof(Watcher).Assembly.GetManifestResourceStream("BraneVio.ProcessAlert.xaml"))
            Window = (Window)XamlReader.Load(markup);
        // Caps the window at the work area minus 20 pixels but never below 400×500; e.g. a
        // 1040-pixel-high work area gives MaxHeight 1020, and MinHeight and Height are then
        // clamped so neither exceeds it.
        Rect work = SystemParameters.WorkArea;
        Window.MaxHeight = Math.Max(400, work.Height - 20); Window.MaxWidth = Math.Max(500, work.Width - 20);
        Window.MinHeight = Math.Min(Window.MinHeight, Window.MaxHeight); Window.MinWidth = Math.Min(Window.MinWidth, Window.MaxWidth);
        Window.Height = Math.Min(Window.Height, Window.MaxHeight); Window.Width = Math.Min(Window.Width, Window.MaxWidth);
        // Settings must load before ApplySettings fills the controls; the continuity record is
        // then read from the same folder.
        LoadSettings(); ApplySettings(); RefreshProcesses(); continuity = Continuity.Load(folder);
        // Overrides the saved value with whether the sign-in entry really points at ActiveExe; if
        // the check fails, the saved value stays.
        if (!isolated) { try { Find<ToggleButton>("chk_startup").IsChecked = SignInStartup.Matches(SignInStartup.Read(), ActiveExe()); } catch { } }
        UpdateHaButton();
        // After the first render, sets the width to the brand mark's rendered width plus 40,
        // measured through the Viewbox scaling, and lowers MinWidth if needed so that width is
        // allowed.
        Window.ContentRendered += delegate(object sender, EventArgs e)
        {
            Window.UpdateLayout();
            Viewbox viewbox = Find<Viewbox>("brandView");
            FrameworkElement mark = viewbox.Child as FrameworkElement;
            if (mark != null)
            {
                Rect bounds = mark.TransformToAncestor(viewbox).TransformBounds(new Rect(0, 0, mark.ActualWidth, mark.ActualHeight));
                Window.MinWidth = Math.Min(Window.MinWidth, bounds.Width + 40);
                Window.Width = Math.Min(Window.MaxWidth, bounds.Width + 40);
            }
        };
        // The PNG is cached on load and frozen so its stream can close at the end of the using
        // block; the window icon comes from the executable's associated icon instead.
        using (Stream icon = typeof(Watcher).Assembly.GetManifestResourceStream("BraneVio.ProcessAlert.Icon.png"))
        {
            BitmapImage source = new BitmapImage();
            source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.StreamSource = icon; source.EndInit(); source.Freeze();
            using (System.Drawing.Icon appIcon = System.Drawing.Icon.ExtractAssociatedIcon(typeof(Watcher).Assembly.Location))
                Window.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(appIcon.Handle,
                    Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            System.Windows.Shapes.Rectangle brandMark = Find<System.Windows.Shapes.Rectangle>("brandMark");
            ImageBrush mark = new ImageBrush(source) { ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                Viewbox = new Rect(0, 0, 1, 1), Stretch = Stretch.Uniform };
            brandMark.Fill = mark;
        }
        OnClick("btn_ha", delegate { OpenHaWizard(); }); OnClick("btn_about", delegate { BrandPresentation.About(Window, settings.Light).ShowDialog(); });
        Find<ToggleButton>("chk_light").IsChecked = settings.Light; ApplyTheme();
        // Theme changes apply and save immediately, each time the toggle flips.
        Find<ToggleButton>("chk_light").Checked += delegate(object sender, RoutedEventArgs e) { settings.Light = true; ApplyTheme(); Save(); };
        Find<ToggleButton>("chk_light").Unchecked += delegate(object sender, RoutedEventArgs e) { settings.Light = false; ApplyTheme(); Save(); };
        // Each row gives the slider name, its value label and a unit suffix; the label shows the
        // rounded value, e.g. sl_freq at 2.4 shows "2 Hz".
        string[][] controls = { new[] { "sl_vol", "val_vol", "%" }, new[] { "sl_freq", "val_freq", " Hz" },
            new[] { "sl_rep", "val_rep", "" }, new[] { "sl_op", "val_op", "%" }, new[] { "sl_poll", "val_poll", " s" } };
        foreach (string[] item in controls)
        {
            // item is the foreach variable, captured separately per iteration in C# 5, so each
            // closure updates its own label.
            Action refresh = delegate { Find<TextBlock>(item[1]).Text = Math.Round(Knob(item[0]).Value) + item[2]; };
            // Only the poll slider also retimes pollTimer, so a running watch takes the new
            // interval without a restart.
            Knob(item[0]).ValueChanged += delegate { refresh(); if (item[0] == "sl_poll") pollTimer.Interval = TimeSpan.FromSeconds(Knob(item[0]).Value); };
            refresh();
        }
        Find<ComboBox>("cb_mode").SelectionChanged += delegate(object sender, SelectionChangedEventArgs e) { ApplyMode(); }; ApplyMode();
        OnClick("btn_refresh", delegate { RefreshProcesses(); }); OnClick("btn_background", delegate { ShowBackgroundDialog(); });
        // With the background monitor installed, local Start is never used; the button opens the
        // background dialog instead.
        OnClick("btn_start", delegate { if (InstalledMonitor()) { ShowBackgroundDialog(); return; } if (watching) Stop(); else Start(); });
        OnClick("btn_tone", delegate { PlaySound(); });
        OnClick("btn_browse", delegate { var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "WAV|*.wav" }; if (dialog.ShowDialog(Window) == true) Box("cb_file").Text = dialog.FileName; });
        // A test alert goes straight to SendAlertAsync and is never queued.
        OnClick("btn_hook", async delegate { await SendTestAlert("test.exe"); });
        OnClick("btn_history", delegate { ShowHelp(); });
        OnClick("btn_test", async delegate { await Flash(); });
        Box("cb_color").TextChanged += delegate { PreviewColor(); };
        // The picker is seeded from the current hex text, and bad text is ignored; it returns
        // RRGGBB without '#', e.g. red 255, green 0, blue 136 gives "FF0088".
        OnClick("btn_color", delegate
        {
            using (System.Windows.Forms.ColorDialog picker = new System.Windows.Forms.ColorDialog())
            {
                try { picker.Color = System.Drawing.ColorTranslator.FromHtml("#" + Box("cb_color").Text); } catch { }
                if (picker.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    Box("cb_color").Text = picker.Color.R.ToString("X2") + picker.Color.G.ToString("X2") + picker.Color.B.ToString("X2");
            }
        });
        // Each swatch writes its hex into cb_color, whose TextChanged handler updates the preview.
        foreach (string swatch in new[] { "0088FF", "18B368", "FFB400", "FF5A36", "9B59FF", "00C2D1", "FF3D9A", "FFFFFF" })
        {
            Button button = new Button { Background = BrushFromHex(swatch), Height = 17, Margin = new Thickness(3, 0, 3, 0),
                Padding = new Thickness(0), ToolTip = "#" + swatch };
            button.Click += delegate { Box("cb_color").Text = swatch; };
            Find<UniformGrid>("swatches").Children.Add(button);
        }
        pollTimer.Tick += delegate { Poll(); };
        tray = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.Icon.ExtractAssociatedIcon(typeof(Watcher).Assembly.Location),
            Text = "Processbelluster", Visible = !isolated };
        // The right-click arrives on the Windows Forms side, so the menu is opened through the WPF
        // dispatcher.
        tray.MouseUp += delegate(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right) Window.Dispatcher.BeginInvoke(new Action(ShowTrayMenu));
        };
        tray.DoubleClick += delegate { RestoreFromTray(); };
        // Shift+F10 opens the same tray menu from the keyboard.
        Window.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0) { ShowTrayMenu(); e.Handled = true; } };
        // While watching, or with the monitor installed, closing only hides to the tray unless
        // exiting or Windows is ending; a real close records a clean exit of kind "User" or
        // "Windows", then stops the timers and releases the menu, tray icon and player.
        Window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Save(); if ((watching || InstalledMonitor()) && !exiting && !windowsEnding) { e.Cancel = true; Window.Hide(); tray.ShowBalloonTip(2500, "Processbelluster", InstalledMonitor() ? "The installed monitor is detecting issues." : "Monitoring " + watchedProcess, System.Windows.Forms.ToolTipIcon.Info); return; }
            continuity.CleanExit = true; continuity.EndKind = windowsEnding ? "Windows" : "User"; SaveContinuity();
            deliveryTimer.Stop(); pollTimer.Stop();
            if (trayMenu != null) trayMenu.Close();
            tray.Dispose();
            player.Close();
        };
        // ApplyTheme skips the title-bar call while no window handle exists, so the first call
        // happens here once the handle is created.
        Window.SourceInitialized += delegate
        {
            int dark = settings.Light ? 0 : 1;
            DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(Window).Handle, 20, ref dark, 4);
        };
        // name is captured per iteration; unchecking chk_reports also drops queued "Down" notices,
        // so no interruption report goes out once reporting is off.
        foreach (string name in new[] { "chk_autostart", "chk_reports" })
        {
            Find<ToggleButton>(name).Checked += delegate { Save(); };
            Find<ToggleButton>(name).Unchecked += delegate
            {
                Save();
                if (name == "chk_reports")
                {
                    continuity.Pending.RemoveAll(delegate(RecoveryNotice notice) { return notice.Event == "Down"; });
                    SaveContinuity();
                }
            };
        }
        // One handler serves check and uncheck; it writes the sign-in entry for ActiveExe and
        // shows the result or the error in the notice line.
        RoutedEventHandler startup = delegate
        {
            if (isolated) return;
            try { SignInStartup.Set(IsOn("chk_startup"), ActiveExe()); Save(); Notice(IsOn("chk_startup") ? "Will start at sign-in." : "Will not start at sign-in."); }
            catch (Exception ex) { Notice("Could not change sign-in startup: " + ex.Message); }
        };
        Find<ToggleButton>("chk_startup").Checked += startup;
        Find<ToggleButton>("chk_startup").Unchecked += startup;
        // Every 10 seconds: sync with the background monitor, refresh the continuity timestamp
        // while watching, then try delivery, which itself waits 30 s between rounds.
        deliveryTimer.Interval = TimeSpan.FromSeconds(10);
        deliveryTimer.Tick += async delegate
        {
            RefreshBackgroundState();
            if (watching) SaveContinuity();
            await DeliverPendingAsync();
        };
        player.MediaFailed += delegate { Notice("The sound could not be played."); };
    }
    /// <summary>
    /// Always false in test mode; otherwise any status other than "Not installed" counts as
    /// installed.
    /// </summary>
    private bool InstalledMonitor()
    {
        return !isolated && BackgroundMonitor.Status() != "Not installed";
    }
    private string ActiveExe()
    {
        return InstalledMonitor() ? BackgroundMonitor.InstalledExe : typeof(Watcher).Assembly.Location;
    }
    /// <summary>
    /// With the service installed, local watching is stopped, sound and flash are disabled, and the
    /// status line reports from the service's own continuity file in BackgroundMonitor.Folder.
    /// </summary>
    private void RefreshBackgroundState()
    {
        bool installed = InstalledMonitor();
        Find<ToggleButton>("chk_sound").IsEnabled = !installed;
        Find<ToggleButton>("chk_flash").IsEnabled = !installed;
        if (!installed) return;
        if (watching) Stop();
        string installedStatus = BackgroundMonitor.Status();
        ContinuityState installedState = Continuity.Load(BackgroundMonitor.Folder);
        // A running service with no LastSeenUtc has made no check yet, otherwise Observed picks
        // the text; any other status, e.g. "Stopped", becomes "Service is stopped".
        string installedRecord = installedStatus == "Running"
            ? string.IsNullOrEmpty(installedState.LastSeenUtc) ? "No process observation has occurred yet."
                : installedState.Observed ? "The background monitor sees the process." : "The background monitor is watching."
            : "Service is " + installedStatus.ToLowerInvariant();
        // The status is rewritten only when its text changes, because Status restarts the pulse
        // animation and this runs on every 10-second tick.
        if (Find<TextBlock>("lb_state").Text != installedRecord)
            Status(installedRecord, installedStatus == "Running" ? "2BAF62" : "FF4A43", installedStatus == "Running");
        Find<Button>("btn_start").Content = "Refresh background state";
        if (!string.IsNullOrEmpty(installedState.LastReason)) Notice(installedState.LastReason);
    }
    private void ShowBackgroundDialog()
    {
        if (!Window.IsEnabled) return;
        bool installed = InstalledMonitor();
        Window dialog = new Window { Title = "Background monitor", Owner = Window, Width = 560, Height = 520,
            MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 30), ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Window.Background, Foreground = Window.Foreground,
            FontFamily = Window.FontFamily, FontSize = 13, Resources = Window.Resources };
        StackPanel panel = new StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(new TextBlock { Text = "Run in the background", FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) });
        TextBlock serviceState = new TextBlock { Text = "Status: " + BackgroundMonitor.Status(), Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(serviceState);
        panel.Children.Add(new TextBlock { Text = "The background monitor runs as a Windows service and keeps watching while this window is closed.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
        panel.Children.Add(new TextBlock { Text = "Process: " + Find<ComboBox>("cb_process").Text + ". Webhook: " + (IsOn("chk_hook") ? "on" : "off"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        ToggleButton signIn = new ToggleButton { Content = "Start at sign-in", IsChecked = true, Margin = new Thickness(0, 0, 0, 16) };
        panel.Children.Add(signIn);
        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
        Button applyButton = new Button { Content = installed ? "Save background settings" : "Apply and install", Margin = new Thickness(0, 0, 8, 0) };
        Button returnButton = new Button { Content = "Return to foreground monitoring", IsEnabled = installed };
        buttons.Children.Add(applyButton);
        buttons.Children.Add(returnButton);
        panel.Children.Add(buttons);
        TextBlock result = new TextBlock { Text = "Administrator approval is required.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) };
        panel.Children.Add(result);
        dialog.Content = panel;
        // Shared by both buttons: false installs or updates the service, true hands monitoring
        // back to this window. It saves, writes settings and queue to a uniquely named JSON file
        // under handoff, runs this executable elevated with that path and waits; a nonzero exit
        // code is failure.
        Func<bool, Task> submit = async delegate(bool immediate)
        {
            applyButton.IsEnabled = false; returnButton.IsEnabled = false; string config = null; bool wasWatching = watching;
            try
            {
                Save();
                // The queue is copied first so that, on success, exactly the notices handed to the
                // service are removed by Id, even if new ones arrived meanwhile.
                RecoveryNotice[] queued = continuity.Pending.ToArray();
                // When returning to the foreground, the service's state is read before the
                // elevated run, so its pending notices can be merged back afterwards.
                ContinuityState priorState = immediate ? Continuity.Load(BackgroundMonitor.Folder) : null;
                BackgroundConfig installedConfig = new BackgroundConfig {
                    Process = Path.GetFileName(Find<ComboBox>("cb_process").Text.Trim()),
                    Hook = IsOn("chk_hook"), HookUrl = Box("cb_url").Text.Trim(), HookBody = Box("cb_body").Text,
                    Poll = (int)Knob("sl_poll").Value, ReportInterruptions = IsOn("chk_reports"),
                    OwnerSid = WindowsIdentity.GetCurrent().User.Value, Pending = new List<RecoveryNotice>(queued) };
                if (!immediate)
                {
                    // Install turns "app" into "app.exe"; Validate runs before anything is written
                    // or elevated.
                    if (!installedConfig.Process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) installedConfig.Process += ".exe";
                    BackgroundMonitor.Validate(installedConfig);
                    if (!installedConfig.Hook) throw new Exception("Saving requires at least one action.");
                }
                string configFolder = Path.Combine(folder, "handoff"); Directory.CreateDirectory(configFolder);
                config = Path.Combine(configFolder, Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(config, new JavaScriptSerializer().Serialize(installedConfig));
                bool resume = watching;
                // RefreshHaAsync runs before local watching stops.
                if (!immediate) { await RefreshHaAsync(); if (watching) Stop(); }
                ProcessStartInfo start = new ProcessStartInfo(); start.FileName = typeof(Watcher).Assembly.Location;
                start.Arguments = (immediate ? "--backgroundapply " : "--background ") + BackgroundMonitor.Quote(config);
                // The "runas" verb needs UseShellExecute and asks the user for elevation; a
                // refusal throws and ends in the catch below.
                start.UseShellExecute = true; start.Verb = "runas"; start.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process elevated = Process.Start(start))
                {
                    // WaitForExit runs on a pool thread so the dialog stays responsive during
                    // elevation.
                    await Task.Run(delegate { elevated.WaitForExit(); });
                    if (elevated.ExitCode != 0)
                    {
                        // resume was read before the local Stop, so a failed install restores
                        // local watching.
                        if (resume && !InstalledMonitor()) Start();
                        throw new Exception("The background settings were not applied.");
                    }
                }
                if (!immediate)
                {
                    Stop();
                    continuity.Pending.RemoveAll(delegate(RecoveryNotice notice) { return queued.Any(delegate(RecoveryNotice sent) { return sent.Id == notice.Id; }); });
                    // The sign-in entry is switched to the installed exe, so the service's
                    // program, not this window, starts at sign-in.
                    SaveContinuity(); Find<ToggleButton>("chk_startup").IsChecked = signIn.IsChecked == true; SignInStartup.Set(signIn.IsChecked == true, BackgroundMonitor.InstalledExe); Save(); RefreshBackgroundState();
                }
                else
                {
                    // Merged by Id so notices already queued here are not duplicated.
                    if (priorState != null) foreach (RecoveryNotice notice in priorState.Pending)
                            if (!continuity.Pending.Any(delegate(RecoveryNotice current) { return current.Id == notice.Id; })) continuity.Pending.Add(notice);
                    SaveContinuity();
                    // Sign-in startup points back at this executable when chk_startup is on, and
                    // chk_autostart resumes local watching at once.
                    if (IsOn("chk_startup")) SignInStartup.Set(true, typeof(Watcher).Assembly.Location);
                    Find<Button>("btn_start").Content = "Begin monitoring"; Status("Monitoring stopped", "E5484D"); RefreshBackgroundState();
                    if (IsOn("chk_autostart")) Start();
                }
                serviceState.Text = "Status: " + BackgroundMonitor.Status();
                result.Text = immediate ? "Alert settings saved." : "Background monitoring active.";
            }
            catch (Exception ex) { if (wasWatching && !InstalledMonitor() && !watching) Start(); result.Text = ex.Message; }
            finally
            {
                // The handoff file holds the webhook URL and the queue and is deleted whatever the
                // outcome; a failed delete is ignored.
                if (config != null) { try { File.Delete(config); } catch { } }
                applyButton.IsEnabled = true; returnButton.IsEnabled = InstalledMonitor(); applyButton.Content = InstalledMonitor() ? "Save background settings" : "Apply and install";
            }
        };
        applyButton.Click += async delegate { await submit(false); };
        returnButton.Click += async delegate { await submit(true); };
        dialog.ShowDialog();
    }
    /// <summary>
    /// Only one tray menu exists at a time: an open one is closed before a new one is made, and
    /// Closed clears the field.
    /// </summary>
    private void ShowTrayMenu()
    {
        if (trayMenu != null) { trayMenu.Close(); trayMenu = null; }
        // Actions in order: restore, start or stop (mirroring btn_start), guided setup, theme
        // toggle, about and exit; exit sets exiting so Closing closes instead of hiding.
        trayMenu = ProcessAlertTrayMenu.Open(Window, settings.Light, watching || InstalledMonitor(), watchedProcess, delegate { RestoreFromTray(); }, delegate
        {
            if (InstalledMonitor()) { RestoreFromTray(); ShowBackgroundDialog(); }
            else if (watching) Stop();
            else { RestoreFromTray(); Start(); }
        }, delegate { RestoreFromTray(); Find<Button>("btn_ha").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); },
        delegate { Find<ToggleButton>("chk_light").IsChecked = !settings.Light; }, delegate { RestoreFromTray(); Find<Button>("btn_about").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); },
        delegate { exiting = true; Window.Close(); }, true, InstalledMonitor());
        trayMenu.Closed += delegate { trayMenu = null; };
    }
    /// <summary>
    /// The label depends only on whether the wizard has saved an automation id.
    /// </summary>
    private void UpdateHaButton()
    {
        bool configured = !string.IsNullOrEmpty(settings.HaAutomationId);
        Find<Button>("btn_ha").Content = configured ? "Edit setup" : "Guided setup";
        Find<Button>("btn_ha").ToolTip = configured ? "Edit Home Assistant details or repair the automation" : "Guided Home Assistant automation setup";
    }
    /// <summary>
    /// Replaces the brush stored under each ThemeKeys entry in Window.Resources and updates the
    /// toggle caption; the title-bar call waits until a handle exists.
    /// </summary>
    private void ApplyTheme()
    {
        string[] active = settings.Light ? LightPalette : DarkPalette;
        for (int i = 0; i < ThemeKeys.Length; i++) Window.Resources[ThemeKeys[i]] = BrushFromHex(active[i]);
        Find<ToggleButton>("chk_light").Content = settings.Light ? "LIGHT" : "DARK";
        IntPtr handle = new System.Windows.Interop.WindowInteropHelper(Window).Handle;
        if (handle != IntPtr.Zero) { int dark = settings.Light ? 0 : 1; DwmSetWindowAttribute(handle, 20, ref dark, 4); }
    }
    /// <summary>
    /// Prefixes '#' and parses with ColorConverter, which throws on malformed text; PreviewColor
    /// and Flash catch that.
    /// </summary>
    private static SolidColorBrush BrushFromHex(string hex)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex));
    }
    /// <summary>
    /// Show alone would leave a minimized window minimized, so the state is reset and the window
    /// activated.
    /// </summary>
    private void RestoreFromTray()
    {
        Window.Show(); Window.WindowState = WindowState.Normal; Window.Activate();
    }
    private void Notice(string text)
    {
        Find<TextBlock>("lb_notice").Text = text;
    }
    /// <summary>
    /// Any failure to read or parse the XML, including a missing file on first run, falls back to
    /// defaults and, outside tests, to an import from the INI file.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            using (FileStream stream = File.OpenRead(Path.Combine(folder, Brand.Folder + ".settings.xml")))
                settings = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
        }
        catch
        {
            settings = new Settings();
            if (!isolated) ImportIni();
        }
    }
    /// <summary>
    /// Reads the Config section of a text file under the desktop folder; each key falls back to its
    /// default when absent.
    /// </summary>
    private void ImportIni()
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), @"Application Data\Processbelluster.txt");
        if (!File.Exists(file)) return;
        Func<string, string, string> read = delegate(string name, string fallback)
        {
            StringBuilder result = new StringBuilder(4096);
            GetPrivateProfileString("Config", name, fallback, result, 4096, file);
            return result.ToString();
        };
        // Non-numeric text gives the fallback, e.g. a Volume of "loud" gives 80.
        Func<string, int, int> number = delegate(string name, int fallback)
        {
            int value;
            return int.TryParse(read(name, fallback.ToString()), out value) ? value : fallback;
        };
        settings.Process = read("Proc", "");
        settings.Audio = read("Audio", "");
        settings.WinSound = read("WinSnd", "");
        settings.Url = read("Url", "");
        settings.Body = read("Body", settings.Body);
        settings.Color = read("Color", "0088FF");
        // Maps the stored name to its index; an unknown name gives -1, which ApplySettings clamps
        // to 0.
        settings.Mode = Array.IndexOf(new[] { "Both", "Clock", "Audio", "Windows" }, read("My", "Both"));
        settings.Volume = number("Volume", 80);
        settings.Frequency = number("Frequency", 2);
        settings.Count = number("Num", 5);
        settings.Opacity = number("Opacity", 60);
        settings.Poll = number("KillCheck", 1);
        settings.Sound = read("Use_Sound", "Yes") == "Yes";
        settings.Flash = read("Use_FullScreen", "Yes") == "Yes";
        settings.Hook = read("Use_Hook", "No") == "Yes";
        settings.Keep = read("Etc_Keep", "Yes") == "Yes";
    }
    /// <summary>
    /// Runs before the constructor attaches the Checked and ValueChanged handlers, so filling the
    /// controls triggers no Save or sign-in change.
    /// </summary>
    private void ApplySettings()
    {
        Find<ComboBox>("cb_process").Text = settings.Process; Box("cb_file").Text = settings.Audio; Box("cb_url").Text = settings.Url;
        Box("cb_body").Text = settings.Body; Box("cb_color").Text = settings.Color; Find<ComboBox>("cb_mode").SelectedIndex = Math.Max(0, Math.Min(3, settings.Mode));
        // Lists the .wav names in Windows' Media folder without extension, sorted; the saved name
        // is reselected, or the first entry if it is absent.
        string[] sounds = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media"), "*.wav").Select(Path.GetFileNameWithoutExtension).OrderBy(delegate(string value) { return value; }).ToArray();
        Find<ComboBox>("cb_winsound").ItemsSource = sounds; Find<ComboBox>("cb_winsound").SelectedItem = settings.WinSound;
        if (Find<ComboBox>("cb_winsound").SelectedIndex < 0 && sounds.Length > 0) Find<ComboBox>("cb_winsound").SelectedIndex = 0;
        Knob("sl_vol").Value = settings.Volume; Knob("sl_freq").Value = settings.Frequency; Knob("sl_rep").Value = settings.Count;
        Knob("sl_op").Value = settings.Opacity; Knob("sl_poll").Value = settings.Poll; Find<ToggleButton>("chk_sound").IsChecked = settings.Sound;
        Find<ToggleButton>("chk_flash").IsChecked = settings.Flash; Find<ToggleButton>("chk_hook").IsChecked = settings.Hook; Find<ToggleButton>("chk_keep").IsChecked = settings.Keep;
        Find<ToggleButton>("chk_startup").IsChecked = settings.RunAtSignIn;
        Find<ToggleButton>("chk_autostart").IsChecked = settings.ResumeMonitoring;
        Find<ToggleButton>("chk_reports").IsChecked = settings.ReportInterruptions;
        PreviewColor();
    }
    /// <summary>
    /// Reads every control back into settings and writes the XML to a ".writing" file first, then
    /// swaps it in.
    /// </summary>
    private void Save()
    {
        try
        {
            settings.Process = Find<ComboBox>("cb_process").Text; settings.Audio = Box("cb_file").Text; settings.Url = Box("cb_url").Text;
            settings.Body = Box("cb_body").Text; settings.Color = Box("cb_color").Text; settings.Mode = Find<ComboBox>("cb_mode").SelectedIndex;
            settings.WinSound = (Find<ComboBox>("cb_winsound").SelectedItem as string) ?? "";
            settings.Volume = (int)Knob("sl_vol").Value; settings.Frequency = (int)Knob("sl_freq").Value;
            settings.Count = (int)Knob("sl_rep").Value; settings.Opacity = (int)Knob("sl_op").Value; settings.Poll = (int)Knob("sl_poll").Value;
            settings.Sound = IsOn("chk_sound"); settings.Flash = IsOn("chk_flash"); settings.Hook = IsOn("chk_hook"); settings.Keep = IsOn("chk_keep");
            settings.RunAtSignIn = IsOn("chk_startup");
            settings.ResumeMonitoring = IsOn("chk_autostart");
            settings.ReportInterruptions = IsOn("chk_reports");
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, Brand.Folder + ".settings.xml");
            // A complete replacement hides no interruption behind a partially written settings file.
            using (FileStream stream = File.Create(target + ".writing"))
                new XmlSerializer(typeof(Settings)).Serialize(stream, settings);
            // File.Replace needs an existing target, so the first save moves the file instead.
            if (File.Exists(target)) File.Replace(target + ".writing", target, null);
            else File.Move(target + ".writing", target);
        }
        catch (Exception ex) { Notice("Settings could not be saved: " + ex.Message); }
    }
    /// <summary>
    /// Rebuilds the list as unique "name.exe" entries, sorted case-insensitively, e.g. two notepad
    /// instances give one "notepad.exe"; the typed text is restored after ItemsSource changes.
    /// </summary>
    private void RefreshProcesses()
    {
        string current = Find<ComboBox>("cb_process").Text; SortedSet<string> names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // ProcessName can throw for a process that has already exited; such entries are skipped,
        // and every Process is disposed.
        foreach (Process process in Process.GetProcesses()) { using (process) { try { names.Add(process.ProcessName + ".exe"); } catch { } } }
        Find<ComboBox>("cb_process").ItemsSource = names; Find<ComboBox>("cb_process").Text = current;
    }
    /// <summary>
    /// Shows lb_file for modes 0 and 1, the Windows sound list for 2 and url_panel for 3.
    /// </summary>
    private void ApplyMode()
    {
        int mode = Find<ComboBox>("cb_mode").SelectedIndex;
        Find<TextBlock>("lb_file").Visibility = mode < 2 ? Visibility.Visible : Visibility.Collapsed;
        Find<ComboBox>("cb_winsound").Visibility = mode == 2 ? Visibility.Visible : Visibility.Collapsed;
        Find<Grid>("url_panel").Visibility = mode == 3 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// The running animation must be cleared before Opacity is set, because an animation overrides
    /// the local value; the tray text is cut to 63 characters, the most NotifyIcon.Text accepts.
    /// </summary>
    private void Status(string text, string hex, bool pulse = false)
    {
        Find<TextBlock>("lb_state").Text = text; System.Windows.Shapes.Ellipse dot = Find<System.Windows.Shapes.Ellipse>("dot"); dot.Fill = BrushFromHex(hex); dot.BeginAnimation(UIElement.OpacityProperty, null); dot.Opacity = 1;
        if (pulse) dot.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.35, 1, TimeSpan.FromSeconds(1.25)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        tray.Text = ("Processbelluster " + text).Substring(0, Math.Min(63, ("Processbelluster " + text).Length));
    }
    /// <summary>
    /// GetProcessesByName takes the name without ".exe", e.g. "notepad.exe" becomes "notepad"; any
    /// match counts, and the objects are disposed because only the count is needed.
    /// </summary>
    private bool IsRunning()
    {
        Process[] found = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(watchedProcess));
        bool running = found.Length > 0;
        foreach (Process process in found) process.Dispose();
        return running;
    }
    /// <summary>
    /// Reduces the typed target to a file name ending in .exe, e.g. "C:\Tools\app" becomes
    /// "app.exe", and records whether it already runs so only a later disappearance alerts.
    /// </summary>
    private void Start()
    {
        string target = Find<ComboBox>("cb_process").Text.Trim();
        if (string.IsNullOrWhiteSpace(target)) { Notice("Choose a process first."); return; }
        watchedProcess = Path.GetFileName(target); if (!watchedProcess.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) watchedProcess += ".exe";
        present = IsRunning(); watching = true; pollTimer.Interval = TimeSpan.FromSeconds(Knob("sl_poll").Value); pollTimer.Start();
        Find<Button>("btn_start").Content = "Stop";
        Status(present ? "Already running" : "Watching", present ? "2BAF62" : "FF4A43", true);
        Save();
        // Clearing CleanExit marks the session as unfinished in the record until Closing or
        // WindowsEnding sets it back.
        continuity.CleanExit = false; continuity.EndKind = ""; SaveContinuity(); Notice("Monitoring " + watchedProcess + ". Unchanged checks remain silent.");
    }
    /// <summary>
    /// Saves with watching false, so the record shows monitoring off.
    /// </summary>
    private void Stop()
    {
        watching = false; SaveContinuity(); pollTimer.Stop(); Find<Button>("btn_start").Content = "Begin monitoring";
        Status("Monitoring stopped", "E5484D");
    }
    /// <summary>
    /// Alerts only when a found process goes missing: checks that find, find, miss, miss alert once
    /// at the third; with chk_keep off watching stops there, otherwise a later reappearance rearms
    /// it.
    /// </summary>
    private void Poll()
    {
        if (windowsEnding) { return; }
        try
        {
            bool runningNow = IsRunning();
            if (present && !runningNow) { present = false; Notice(watchedProcess + " is no longer running at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "."); Status("The recovery condition was met.", "F0A33A");
                    if (IsOn("chk_sound")) PlaySound(); if (IsOn("chk_flash")) Flash();
                    // The notice is queued and saved before delivery starts, so it survives a
                    // failed post or a restart.
                    if (IsOn("chk_hook")) { continuity.Pending.Add(new RecoveryNotice { Process = watchedProcess, Reason = "No monitored process was found on the interval between checks.",
                        Event = "Downgrade" }); SaveContinuity(); DeliverPendingAsync(); }
                    if (!IsOn("chk_keep")) { Stop(); Status("The recovery condition was met.", "F0A33A"); } else { Status("Still not running", "FF4A43", true); } }
            else if (!present) { if (runningNow) { present = true; Status("Already running", "2BAF62", true); } }
            // Continuity is written at most every 5 seconds, whatever the poll interval.
            if (DateTime.UtcNow >= nextSave) { SaveContinuity(); nextSave = DateTime.UtcNow.AddSeconds(5); }
        }
        catch (Exception ex) { Stop(); Notice("The monitor could not continue: " + ex.Message); }
    }
    /// <summary>
    /// Only a complete six-digit value is previewed; partial or invalid text leaves the last
    /// preview.
    /// </summary>
    private void PreviewColor()
    {
        try
        {
            if (Box("cb_color").Text.Length == 6) Find<Border>("color_preview").Background = BrushFromHex(Box("cb_color").Text);
        }
        catch { }
    }
    /// <summary>
    /// Modes 0 and 1 regenerate clock.wav or alarm.wav in the app folder on every play; mode 2 uses
    /// the chosen Windows Media file and mode 3 the path in cb_file.
    /// </summary>
    private void PlaySound()
    {
        try
        {
            player.Stop();
            player.Close();
            int mode = Find<ComboBox>("cb_mode").SelectedIndex;
            string path;
            if (mode < 2)
            {
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, mode == 0 ? "clock.wav" : "alarm.wav");
                MakeWave(path, mode == 1);
            }
            else if (mode == 2)
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", ((Find<ComboBox>("cb_winsound").SelectedItem as string) ?? "") + ".wav");
            else
                path = Box("cb_file").Text;
            if (!File.Exists(path)) { Notice("The sound file was not found."); return; }
            // The percentage slider maps to MediaPlayer's 0–1 volume, e.g. 80 gives 0.8.
            player.Volume = Knob("sl_vol").Value / 100;
            // MediaPlayer needs an absolute URI, hence GetFullPath for a relative cb_file entry.
            player.Open(new Uri(Path.GetFullPath(path)));
            player.Play();
        }
        catch (Exception ex) { Notice("The sound could not be played: " + ex.Message); }
    }
    /// <summary>
    /// Writes 16-bit mono PCM at 22050 Hz: the alarm is 2 s (44100 samples) of sine beeps switching
    /// between 960 and 720 Hz every 0.2 s; the clock is 1.68 s (37044 samples), three 0.42 s bursts
    /// of a 130 Hz square wave starting every 0.56 s.
    /// </summary>
    private static void MakeWave(string path, bool alarm)
    {
        int rate = 22050;
        int samples = (int)(rate * (alarm ? 2 : 1.68));
        using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
        {
            // The 44-byte header: RIFF size is 36 plus the data bytes, then the fmt chunk (PCM,
            // one channel, rate, byte rate rate*2, block align 2, 16 bits) and a data size of two
            // bytes per sample.
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + samples * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(rate);
            writer.Write(rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(samples * 2);
            for (int i = 0; i < samples; i++)
            {
                double time = (double)i / rate;
                double pitch = alarm ? ((int)(time / 0.2) % 2 == 0 ? 960 : 720) : 130;
                double phase = time % (alarm ? 0.2 : 0.56);
                double length = alarm ? 0.2 : 0.42;
                // Ramps over 5 ms at each end of a burst and is zero in the gap; e.g. phase 0.0025
                // s gives 0.5, and mid-burst gives 1.
                double envelope = phase >= length ? 0 : Math.Min(1, Math.Min(phase / 0.005, (length - phase) / 0.005));
                double wave = alarm ? Math.Sin(2 * Math.PI * pitch * time) : (Math.Sin(2 * Math.PI * pitch * time) > 0 ? 1 : -1);
                // 14000 keeps peaks inside the 16-bit range of ±32767.
                writer.Write((short)(wave * envelope * 14000));
            }
        }
    }
    private async Task SendTestAlert(string process)
    {
        await SendAlertAsync(new RecoveryNotice { Process = process, Reason = "This is a test alert.", Event = "Test" });
    }
    /// <summary>
    /// Rejects a URL that is not absolute http or https, builds the body from the cb_body template
    /// and posts it as UTF-8 JSON; it returns true only for a success status, and any exception,
    /// the 10 s timeout included, gives false.
    /// </summary>
    private async Task<bool> SendAlertAsync(RecoveryNotice notice)
    {
        Find<TextBlock>("ha_state").Text = "Sending...";
        try
        {
            // Only a saved raw HTTP(S) target may be called. The alert never manufactures one.
            Uri target; if (!Uri.TryCreate(Box("cb_url").Text.Trim(), UriKind.Absolute, out target) ||
                (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)) throw new Exception("Save a raw webhook URL first.");
            string body = AlertPayload.Build(Box("cb_body").Text, notice, Environment.MachineName);
            using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await client.PostAsync(target, content))
            {
                Find<TextBlock>("ha_state").Text = "HTTP " + (int)response.StatusCode + (response.IsSuccessStatusCode ? " accepted" : " returned an error");
                return response.IsSuccessStatusCode;
            }
        }
        catch (Exception ex) { Find<TextBlock>("ha_state").Text = "Not accepted: " + ex.Message; }
        return false;
    }
    /// <summary>
    /// At sign-in start the window stays hidden; Resume is queued on the dispatcher, so it runs
    /// after the caller's current work.
    /// </summary>
    public void Launch(bool startup)
    {
        if (!startup) Window.Show();
        Window.Dispatcher.BeginInvoke(new Action(Resume));
    }
    /// <summary>
    /// Records the end as "Windows" and saves at once; the flag also stops Poll and delivery and
    /// lets Closing close instead of hiding.
    /// </summary>
    public void WindowsEnding()
    {
        windowsEnding = true;
        continuity.CleanExit = true;
        continuity.EndKind = "Windows";
        SaveContinuity();
    }
    /// <summary>
    /// Stamps the live watch state and a round-trip ("o") UTC time onto the record before writing;
    /// failures are shown, never thrown.
    /// </summary>
    private void SaveContinuity()
    {
        try
        {
            continuity.Monitoring = watching;
            continuity.Observed = present;
            continuity.Process = watchedProcess;
            continuity.LastSeenUtc = DateTime.UtcNow.ToString("o");
            Continuity.Save(folder, continuity);
        }
        catch (Exception ex) { Notice("Continuity could not be saved: " + ex.Message); }
    }
    /// <summary>
    /// async void wrapper, so the dispatcher can run InitializeContinuity from a plain Action.
    /// </summary>
    private async void Resume()
    {
        await InitializeContinuity();
    }
    /// <summary>
    /// Resumes watching at launch when the service is not installed, ResumeMonitoring is on and a
    /// process is saved; injected evidence lets tests skip Continuity.ReadEvidence.
    /// </summary>
    public async Task InitializeContinuity(BootEvidence injected = null)
    {
        // previous is the same object as continuity, and Start overwrites its Process and exit
        // flags through SaveContinuity, so the stored name is captured and the reason computed
        // before Start runs.
        ContinuityState previous = continuity; string stored = previous.Process; string reason = "";
        if (!InstalledMonitor() && settings.ResumeMonitoring && !string.IsNullOrWhiteSpace(settings.Process))
        {
            // A missing or unreadable LastSeenUtc makes now the start of the evidence window.
            DateTime since; if (!DateTime.TryParse(previous.LastSeenUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out since)) since = DateTime.UtcNow;
            // Collecting the evidence may block for seconds; keep it off the UI thread.
            BootEvidence ended = injected ?? (isolated ? new BootEvidence() : await Task.Run(delegate { return Continuity.ReadEvidence(since); }));
            reason = settings.ReportInterruptions ? Continuity.Reason(previous, ended) : "";
            Start();
            if (!string.IsNullOrEmpty(reason))
            {
                // The notice uses the stored process name, falling back to the one just started.
                Notice(reason); if (IsOn("chk_hook")) continuity.Pending.Add(new RecoveryNotice { Process = string.IsNullOrEmpty(stored) ? watchedProcess : stored, Reason = reason, Event = "Down" });
                if (!isolated) tray.ShowBalloonTip(5000, Brand.DisplayName, reason, System.Windows.Forms.ToolTipIcon.Info);
            }
        }
        // With reporting off, any "Down" notices left from earlier runs are purged.
        if (!settings.ReportInterruptions) continuity.Pending.RemoveAll(delegate(RecoveryNotice notice) { return notice.Event == "Down"; });
        // From here the session counts as live again until a clean exit is recorded.
        continuity.CleanExit = false; continuity.EndKind = ""; SaveContinuity();
        if (isolated) return;
        RefreshBackgroundState(); deliveryTimer.Start(); await DeliverPendingAsync();
    }
    /// <summary>
    /// Returns at once in tests, during shutdown, while a round is running, with the webhook off,
    /// within 30 s of the last round, or when nothing is queued.
    /// </summary>
    private async Task DeliverPendingAsync()
    {
        if (isolated || windowsEnding || delivering || !IsOn("chk_hook") || DateTime.UtcNow < nextDelivery || continuity.Pending.Count == 0) return;
        delivering = true;
        try
        {
            // Set before any await, so a failing endpoint is retried at most every 30 seconds even
            // though the timer ticks every 10.
            nextDelivery = DateTime.UtcNow.AddSeconds(30);
            await RefreshHaAsync();
            // Queue handling is left to Continuity.DeliverQueued, given DeliverIfEnabled as the
            // sender and SaveContinuity as the save step.
            await Continuity.DeliverQueued(continuity, DeliverIfEnabled, SaveContinuity);
        }
        finally { delivering = false; }
    }
    /// <summary>
    /// Re-checks the switch and shutdown for each notice, because either can change while a round
    /// is awaiting.
    /// </summary>
    private Task<bool> DeliverIfEnabled(RecoveryNotice notice)
    {
        if (!IsOn("chk_hook") || windowsEnding) return Task.FromResult(false);
        return SendAlertAsync(notice);
    }
    /// <summary>
    /// Proceeds only when HASecretStore holds a record for the saved automation id and the current
    /// URL equals its address without trailing '/' plus "/api/webhook/" plus its hook.
    /// </summary>
    private async Task RefreshHaAsync()
    {
        if (haRefreshed || string.IsNullOrEmpty(settings.HaAutomationId)) return;
        RememberedHA remembered = null;
        try
        {
            remembered = HASecretStore.Load();
            if (remembered == null || remembered.AutomationId != settings.HaAutomationId ||
                Box("cb_url").Text.Trim() != remembered.Address.TrimEnd('/') + "/api/webhook/" + remembered.Hook) return;
            using (HaConnection connection = new HaConnection(remembered.Address, remembered.Token))
            {
                if (string.IsNullOrEmpty(remembered.PreviousAutomation))
                {
                    string original = await connection.ReadAutomation(remembered.AutomationId);
                    if (original.Contains(remembered.Hook))
                    {
                        // Retain the original exactly once for reversibility in this device's protected store.
                        remembered.PreviousAutomation = original;
                        HASecretStore.Save(remembered);
                    }
                }
                await connection.UpgradeReasonMessage(remembered.AutomationId, remembered.Hook);
            }
            // Reached only after the remote calls succeed; any exception leaves the flag false, so
            // the next delivery round tries again.
            haRefreshed = true;
        }
        catch { Find<TextBlock>("ha_state").Text = "Home Assistant cannot be checked now. The alert remains queued locally."; }
    }
    /// <summary>
    /// The wizard is modeless; its callback writes the webhook URL, the default body and the
    /// automation id, turns the webhook on and saves.
    /// </summary>
    private void OpenHaWizard()
    {
        HaWizard wizard = new HaWizard(Window, settings.Light, delegate(string address, string automationId)
        {
            Box("cb_url").Text = address; Box("cb_body").Text = AlertPayload.Default;
            settings.HaAutomationId = automationId; UpdateHaButton(); Find<ToggleButton>("chk_hook").IsChecked = true;
            Save(); Find<TextBlock>("ha_state").Text = "Home Assistant configured.";
        }, !string.IsNullOrEmpty(settings.HaAutomationId), Box("cb_url").Text, settings.HaAutomationId);
        wizard.Show();
    }
    /// <summary>
    /// Colours come straight from the palettes (index 0 background, 1 text, 3 muted) because this
    /// window does not share Window.Resources.
    /// </summary>
    private void ShowHelp()
    {
        Window help = new Window { Title = "Help", Owner = Window, Width = 530, Height = 570,
            Background = BrushFromHex(settings.Light ? LightPalette[0] : DarkPalette[0]),
            Foreground = BrushFromHex(settings.Light ? LightPalette[1] : DarkPalette[1]),
            FontFamily = new FontFamily("Segoe UI"), FontSize = 13, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        StackPanel panel = new StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(new TextBlock { Text = "How it works", FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 18) });
        string[] paragraphs = {
            "Choose the process to watch and press Begin monitoring. The check interval sets how often the process is looked for.",
            "When the process stops, the chosen alerts run: a sound, a coloured screen flash and a webhook call.",
            "With keep alerting on, monitoring continues after an alert until you stop it.",
            "Webhook alerts that could not be delivered are kept and sent again later, also after a restart.",
            "The background monitor runs as a service and keeps watching while this window is closed.",
            "Settings are saved for the current user." };
        foreach (string paragraph in paragraphs)
        {
            panel.Children.Add(new TextBlock { Text = paragraph, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16),
                Foreground = BrushFromHex(settings.Light ? LightPalette[3] : "B8C2CF") });
        }
        help.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        help.Show();
    }
    /// <summary>
    /// Shows a borderless, topmost, non-activating overlay in the chosen colour over the whole
    /// virtual screen, spanning all monitors, and toggles it repeat times.
    /// </summary>
    private async Task Flash()
    {
        if (flashing) return;
        SolidColorBrush brushColor;
        try { brushColor = BrushFromHex(Box("cb_color").Text); } catch { Notice("The display colour is invalid."); return; }
        flashing = true;
        Window window = new Window { WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true, Background = brushColor, Opacity = Knob("sl_op").Value / 100, Topmost = true, ShowInTaskbar = false, ShowActivated = false, Left = SystemParameters.VirtualScreenLeft, Top = SystemParameters.VirtualScreenTop, Width = SystemParameters.VirtualScreenWidth, Height = SystemParameters.VirtualScreenHeight };
        // Extra style bits are OR-ed into the existing extended style once the handle exists,
        // before the first Show.
        window.SourceInitialized += delegate { IntPtr handle = new System.Windows.Interop.WindowInteropHelper(window).Handle; SetWindowLong(handle, -20, GetWindowLong(handle, -20) | 32 | 0x08000000); };
        // Each half-cycle lasts 500 / frequency ms, so frequency counts flashes per second; e.g. 2
        // Hz gives 250 ms on and 250 ms off, and 5 repeats take 2.5 s.
        int repeat = (int)Knob("sl_rep").Value, interval = (int)(500 / Knob("sl_freq").Value);
        try
        {
            for (int i = 0; i < repeat; i++)
            {
                window.Show();
                await Task.Delay(interval);
                window.Hide();
                await Task.Delay(interval);
            }
        }
        finally { window.Close(); flashing = false; }
    }
}
