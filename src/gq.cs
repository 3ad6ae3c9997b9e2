/*
 * Keeps per-user home-automation settings encrypted with DPAPI, builds the themed tray popup menu,
 * records monitoring continuity in an XML file, classifies why monitoring ended using system event
 * log records, manages the per-user sign-in startup registry value and builds JSON alert bodies.
 * On the continuity path, Continuity.Load returns the previous state, ReadEvidence collects boot
 * and crash records since the last-seen time, and Reason combines the two into a reason string.
 * Notices waiting in ContinuityState.Pending are sent in order by DeliverQueued, and
 * AlertPayload.Build turns each one into a request body. HASecretStore.Save and Continuity.Save
 * both write a side file first and then swap it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Diagnostics.Eventing.Reader;
using fa;



/// <summary>
/// Public fields are what JavaScriptSerializer reads and writes, so renaming one changes the stored
/// JSON and leaves older files with that field unset.
/// </summary>
public sealed class RememberedHA
{
    public string Address;
    public string Token;
    public string AutomationId;
    public string Hook;
    public string Action;
    public string Target;
    public string PreviousAutomation;
}

public static class HASecretStore
{
    /// <summary>
    /// Lives under the user's local application data, so each Windows account has its own file; the
    /// field is public and assignable.
    /// </summary>
    public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), gq.f(), gq.Di());
    /// <summary>
    /// The same bytes must be passed to both Protect and Unprotect, so changing this value makes
    /// every existing file undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(gq.DI());

    /// <summary>
    /// Returns null only when the file is absent; a file that fails to decrypt or parse throws to
    /// the caller, and the decrypted byte buffer is zeroed either way.
    /// </summary>
    public static RememberedHA Load()
    {
        if (!File.Exists(FilePath)) return null;
        byte[] raw = null;
        try
        {
            raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            return new JavaScriptSerializer().Deserialize<RememberedHA>(Encoding.UTF8.GetString(raw));
        }
        finally { if (raw != null) Array.Clear(raw, 0, raw.Length); }
    }

    /// <summary>
    /// The plaintext bytes are zeroed in finally even when Protect or a file write throws.
    /// </summary>
    public static void Save(RememberedHA value)
    {
        byte[] raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
        try
        {
            byte[] protectedBytes = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Writing to a side file and then swapping means an interrupted write leaves the
            // previous file intact; File.Replace needs an existing destination, hence the Move
            // branch for the first save.
            string candidate = FilePath + gq.bG();
            File.WriteAllBytes(candidate, protectedBytes);
            if (File.Exists(FilePath)) File.Replace(candidate, FilePath, null);
            else File.Move(candidate, FilePath);
        }
        finally { Array.Clear(raw, 0, raw.Length); }
    }

    /// <summary>
    /// Does nothing when the file is already gone.
    /// </summary>
    public static void Forget()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}

public static class ProcessAlertTrayMenu
{
    /// <summary>
    /// Builds a borderless, topmost, taskbar-less window whose items each close the menu and then
    /// post their action to main's dispatcher; with show false the built window is returned without
    /// being positioned or shown, and background switches several labels.
    /// </summary>
    public static Window Open(Window main, bool light, bool watching, string process, Action open, Action toggleWatch, Action editAlert, Action toggleTheme, Action about, Action exit, bool show = true, bool background = false)
    {
        // Prefixes the value with gq.aA() before parsing, so an unparseable result makes
        // ColorConverter throw while the menu is being built.
        Func<string, Brush> brush = value => new SolidColorBrush((Color)ColorConverter.ConvertFromString(gq.aA() + value));
        var foreground = brush(light ? gq.Dj() : gq.DJ());
        var secondary = brush(light ? gq.Dk() : gq.DK());
        var border = brush(light ? gq.Dl() : gq.DL());
        var highlight = brush(light ? gq.Dm() : gq.DM());

        var menu = new Window
        {
            Title = gq.DN(),
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            Topmost = true,
            SizeToContent = SizeToContent.WidthAndHeight,
            FontFamily = new FontFamily(gq.bY()),
            FontSize = 14,
            Foreground = foreground
        };
        var panel = new StackPanel { Width = 286, Margin = new Thickness(8) };
        var frame = new Border
        {
            Child = panel,
            CornerRadius = new CornerRadius(16),
            Background = brush(light ? gq.DO() : gq.Dn()),
            BorderBrush = brush(light ? gq.DP() : gq.Do()),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(12),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 20,
                ShadowDepth = 4,
                Opacity = light ? 0.18 : 0.38
            }
        };
        menu.Content = frame;

        var header = new StackPanel { Margin = new Thickness(13, 10, 13, 12) };
        header.Children.Add(new TextBlock { Text = gq.f(), FontSize = 16, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new Image
        {
            Source = BrandPresentation.Logo(light),
            Width = 112,
            Height = 29,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 5, 0, 0)
        });
        var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 7, 0, 0) };
        // The dot colour and the status text both depend on watching, but background takes
        // precedence in the text and in the watch item's label.
        status.Children.Add(new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = brush(watching ? gq.DQ() : gq.Dp()), Margin = new Thickness(0, 0, 7, 0) });
        status.Children.Add(new TextBlock { Text = background ? gq.Dr() : watching ? gq.DR() + process : gq.Dq(), FontSize = 12, Foreground = secondary, MaxWidth = 240, TextTrimming = TextTrimming.CharacterEllipsis });
        header.Children.Add(status);
        panel.Children.Add(header);

        // Adds a one-pixel rule between item groups; groups appear in the order the calls below
        // run.
        Action separator = () => panel.Children.Add(new Border
        {
            Height = 1,
            Background = border,
            Margin = new Thickness(5, 7, 5, 7)
        });
        Action<string, Action, bool> item = (text, action, bold) =>
        {
            var button = new Button
            {
                Content = text,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(13, 10, 13, 10),
                Margin = new Thickness(0, 1, 0, 1),
                Background = Brushes.Transparent,
                Foreground = foreground,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                FontSize = 14,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
            };
            // The custom template replaces the default button chrome; the Border is named so the
            // hover and keyboard-focus setters can target it by the same name.
            var template = new ControlTemplate(typeof(Button));
            var chrome = new FrameworkElementFactory(typeof(Border)) { Name = gq.FT() };
            chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            chrome.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            chrome.AppendChild(content);
            template.VisualTree = chrome;
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, highlight, gq.FT()));
            template.Triggers.Add(hover);
            var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BackgroundProperty, highlight, gq.FT()));
            template.Triggers.Add(focus);
            button.Template = template;
            // Closing first and using BeginInvoke lets the click handler finish before the action
            // runs on main's dispatcher, even if the action opens another window.
            button.Click += (sender, args) => { menu.Close(); main.Dispatcher.BeginInvoke(action); };
            panel.Children.Add(button);
        };
        separator();
        item(gq.DS(), open, true);
        item(background ? gq.Ds() : watching ? gq.bK() : gq.bm(), toggleWatch, false);
        item(gq.DT(), editAlert, false);
        separator();
        item(light ? gq.DU() : gq.Dt(), toggleTheme, false);
        item(gq.Du(), about, false);
        separator();
        item(background ? gq.Dv() : gq.DV(), exit, false);
        // Losing activation, such as clicking elsewhere, dismisses the menu, as does Escape below.
        menu.Deactivated += (sender, args) => menu.Close();
        menu.PreviewKeyDown += (sender, args) => { if (args.Key == Key.Escape) { menu.Close(); args.Handled = true; } };

        if (!show) return menu;

        // The cursor and working area are in device pixels; they are converted to WPF units
        // through main's composition target, falling back to an identity transform when main has
        // no presentation source.
        var position = System.Windows.Forms.Cursor.Position;
        var working = System.Windows.Forms.Screen.FromPoint(position).WorkingArea;
        var source = PresentationSource.FromVisual(main);
        var fromDevice = source != null && source.CompositionTarget != null
            ? source.CompositionTarget.TransformFromDevice
            : Matrix.Identity;
        var cursor = fromDevice.Transform(new Point(position.X, position.Y));
        var workPoint = fromDevice.Transform(new Point(working.Left, working.Top));
        var workOpposite = fromDevice.Transform(new Point(working.Right, working.Bottom));
        // A provisional position so the window can be shown and measured before its real placement
        // is computed.
        menu.Left = cursor.X - 290;
        menu.Top = cursor.Y - 430;
        menu.Show();
        // Forces layout so ActualWidth and ActualHeight reflect the content before clamping.
        menu.UpdateLayout();
        // Puts the menu's right edge 18 units past the cursor, clamped inside the working area;
        // with a content width of about 328, cursor x 100 and a left edge of 0, 100 - 328 + 18 =
        // -210, so Max pins the menu to 0.
        menu.Left = Math.Max(workPoint.X, Math.Min(cursor.X - menu.ActualWidth + 18, workOpposite.X - menu.ActualWidth));
        menu.Top = Math.Max(workPoint.Y, Math.Min(cursor.Y - menu.ActualHeight + 18, workOpposite.Y - menu.ActualHeight));
        menu.Activate();
        return menu;
    }
}

public sealed class RecoveryNotice
{
    /// <summary>
    /// Each notice gets a fresh GUID, and its time is stamped when the object is constructed, not
    /// when it is delivered.
    /// </summary>
    public string Id = Guid.NewGuid().ToString(gq.DW());
    public string Process = gq.A();
    public string Reason = gq.A();
    public string Event = gq.A();
    public string TimeUtc = DateTime.UtcNow.ToString(gq.bs());
}
/// <summary>
/// Serialized whole by XmlSerializer; Pending is a queue whose first element is always the next to
/// be delivered.
/// </summary>
public sealed class ContinuityState
{
    public bool Monitoring;
    public bool Observed;
    public bool CleanExit;
    public string Process = gq.A();
    public string LastSeenUtc = gq.A();
    public string EndKind = gq.A();
    public string LastReason = gq.A();
    public List<RecoveryNotice> Pending = new List<RecoveryNotice>();
}
public sealed class BootEvidence
{
    public bool NewBoot;
    public bool Unexpected;
    public bool Bugcheck;
    public bool Planned;
    public string Error = gq.A();
}
public static class Continuity
{
    /// <summary>
    /// Sends from the head of the queue and stops at the first false result, leaving that notice
    /// and later ones queued; after each success the notice is removed and checkpoint runs, so a
    /// crash between delivery and checkpoint re-sends only that one notice, and exceptions from
    /// deliver propagate.
    /// </summary>
    public static async Task DeliverQueued(ContinuityState state, Func<RecoveryNotice, Task<bool>> deliver, Action checkpoint)
    {
        while (state.Pending.Count > 0)
        {
            var next = state.Pending[0];
            if (!await deliver(next)) break;
            state.Pending.Remove(next);
            checkpoint();
        }
    }
    /// <summary>
    /// A missing file yields a default state with Monitoring false; an unreadable or corrupt file
    /// yields a default state with EndKind set to gq.DX(), which still has Monitoring false. The
    /// read share flags keep this open handle from blocking a concurrent write or replace.
    /// </summary>
    public static ContinuityState Load(string folder)
    {
        var path = Path.Combine(folder, gq.Dw());
        if (!File.Exists(path)) return new ContinuityState();
        try { using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) return (ContinuityState)new System.Xml.Serialization.XmlSerializer(typeof(ContinuityState)).Deserialize(stream); }
        catch { return new ContinuityState { EndKind = gq.DX() }; }
    }
    public static void Save(string folder, ContinuityState state)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, gq.Dw());
        using (var stream = new FileStream(path + gq.bG(), FileMode.Create, FileAccess.Write, FileShare.None))
        {
            new System.Xml.Serialization.XmlSerializer(typeof(ContinuityState)).Serialize(stream, state);
            // Flush(true) pushes the bytes to disk before the side file replaces the real one.
            stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(path + gq.bG(), path, null);
        else File.Move(path + gq.bG(), path);
    }
    /// <summary>
    /// Checks are ordered: no monitoring means gq.A(); a new boot, unless EndKind is gq.Cf(), is
    /// ranked bugcheck, then unexpected, then planned; otherwise an unclean exit wins. For example,
    /// NewBoot, Unexpected and Planned all true with Bugcheck false returns gq.DY().
    /// </summary>
    public static string Reason(ContinuityState previous, BootEvidence evidence)
    {
        if (!previous.Monitoring) return gq.A();
        if (evidence.NewBoot && previous.EndKind != gq.Cf()) return evidence.Bugcheck ? gq.Dx() : evidence.Unexpected ? gq.DY() : evidence.Planned ? gq.DZ() : gq.Dy();
        if (!previous.CleanExit) return gq.Dz();
        return previous.EndKind == gq.bS() ? gq.dA() : gq.A();
    }
    public static BootEvidence ReadEvidence(DateTime lastSeen)
    {
        var result = new BootEvidence();
        try
        {
            // The query reaches five minutes before lastSeen, but the boot and crash flags below
            // still require records strictly after lastSeen; the planned flag has no time check,
            // so a matching record anywhere in that window counts. A lastSeen of Unspecified kind
            // is treated as local time by ToUniversalTime.
            var bounded = lastSeen.AddMinutes(-5);
            var timestamp = bounded.ToUniversalTime().ToString(gq.da());
            var query = gq.dB() + timestamp + gq.db();
            var log = new EventLogQuery(gq.dC(), PathType.LogName, query) { ReverseDirection = true };
            using (var reader = new EventLogReader(log))
                for (int i = 0; i < 256; i++) { using (var record = reader.ReadEvent()) {
                    if (record == null) break;
                    // A record without a timestamp becomes MinValue and so never passes the
                    // after-lastSeen checks.
                    var at = record.TimeCreated == null ? DateTime.MinValue : record.TimeCreated.Value.ToUniversalTime();
                    var provider = record.ProviderName ?? gq.A();
                    if (record.Id == 12 && provider == gq.dc() && at > lastSeen.ToUniversalTime()) result.NewBoot = true;
                    if (at > lastSeen.ToUniversalTime() && ((record.Id == 41 && provider == gq.dD()) || (record.Id == 6008 && provider == gq.dd())))
                    {
                        // Either crash record also implies a new boot, even without the id 12
                        // record.
                        result.Unexpected = true; result.NewBoot = true;
                        if (record.Id == 41)
                        {
                            var document = new System.Xml.XmlDocument();
                            document.LoadXml(record.ToXml());
                            var code = document.SelectSingleNode(gq.dE());
                            long value;
                            // Bugcheck is set only when the node exists and its text parses as a
                            // nonzero long.
                            if (code != null && long.TryParse(code.InnerText, out value) && value != 0) result.Bugcheck = true;
                        }
                    }
                    if (record.Id == 1074 && provider.Equals(gq.de(), StringComparison.OrdinalIgnoreCase)) result.Planned = true;
                } }
        }
        catch { result.Error = gq.dF(); }
        return result;
    }
}
public static class SignInStartup
{
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    /// <summary>
    /// Rejects blank paths and paths containing gq.bu(), then wraps the full path between gq.bu()
    /// and gq.dG(); a relative path resolves against the current directory.
    /// </summary>
    public static string Command(string executable)
    {
        if (string.IsNullOrWhiteSpace(executable) || executable.Contains(gq.bu())) throw new ArgumentException(gq.df());
        return gq.bu() + Path.GetFullPath(executable) + gq.dG();
    }
    /// <summary>
    /// Compares case-insensitively against a freshly built command, so an invalid executable throws
    /// here too.
    /// </summary>
    public static bool Matches(string actual, string executable) { return string.Equals(actual, Command(executable), StringComparison.OrdinalIgnoreCase); }
    public static string Read()
    {
        // Returns gq.A() when the key or value is missing or the value is not a string.
        using (var key = Registry.CurrentUser.OpenSubKey(gq.dg())) return key != null ? key.GetValue(gq.dH()) as string ?? gq.A() : gq.A();
    }
    public static void Set(bool enabled, string executable)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(gq.dg()))
        {
            // Command runs before SetValue, so an invalid executable throws without writing;
            // disabling tolerates an absent value.
            if (enabled) key.SetValue(gq.dH(), Command(executable), RegistryValueKind.String);
            else key.DeleteValue(gq.dH(), false);
        }
    }
}
public static class AlertPayload
{
    /// <summary>
    /// The default body template: one JSON string for each placeholder that Build fills.
    /// </summary>
    public static readonly string Default = "{\"process\":\"" + gq.dh() + "\",\"host\":\"" + gq.dI() + "\",\"time\":\"" + gq.di() + "\",\"reason\":\"" + gq.dJ() + "\",\"event\":\"" + gq.dj() + "\"}";
    public static string Build(string template, RecoveryNotice notice, string host)
    {
        // The replacements run in a fixed order on each substituted value; a null notice field or
        // host throws here.
        Func<string, string> Escape = value => value.Replace(gq.bt(), gq.bU()).Replace(gq.bu(), gq.bV()).Replace(gq.bv(), gq.bW()).Replace(gq.bw(), gq.bX()).Replace(gq.dm(), gq.dN());
        var json = template.Replace(gq.dh(), Escape(notice.Process)).Replace(gq.dI(), Escape(host)).Replace(gq.di(), Escape(notice.TimeUtc)).Replace(gq.dJ(), Escape(notice.Reason)).Replace(gq.dj(), Escape(notice.Event));
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Dictionary<string, object> values = serializer.DeserializeObject(json) as Dictionary<string, object>;
        // Malformed JSON throws from DeserializeObject, and valid JSON that is not an object is
        // rejected here.
        if (values == null) throw new ArgumentException(gq.dK());
        // These four keys are overwritten with the raw notice values, so whatever the template put
        // there is discarded and the serializer escapes them itself.
        values[gq.dk()] = notice.Reason; values[gq.dL()] = notice.Event; values[gq.dl()] = notice.Id; values[gq.dM()] = notice.TimeUtc;
        return serializer.Serialize(values);
    }
}
public sealed class BackgroundConfig
{
    /// <summary>
    /// Defaults are polling value 1 and interruption reporting on; Pending holds undelivered
    /// notices in the same order that DeliverQueued uses.
    /// </summary>
    public bool Hook; public string Process = gq.A(), HookUrl = gq.A(), HookBody = gq.A(), OwnerSid = gq.A(); public bool ReportInterruptions = true; public int Poll = 1; public List<RecoveryNotice> Pending = new List<RecoveryNotice>();
}

namespace fa
{
    /// <summary>
    /// Stand-in for the hidden string table: a member that is only shown or only names something
    /// returns its own key; a member whose value another part, a format or a protocol fixes returns
    /// that value.
    /// </summary>
    public static class gq
    {
        public static string @as() { return "textBrush"; }
        public static string A() { return ""; }
        public static string B() { return "0088FF"; }
        public static string C() { return nameof(C); }
        public static string CK() { return "http"; }
        public static string CP() { return Strings.Main.PhoneAction; }
        public static string CU() { return nameof(CU); }
        public static string CV() { return nameof(CV); }
        public static string CW() { return nameof(CW); }
        public static string CX() { return nameof(CX); }
        public static string CY() { return nameof(CY); }
        public static string CZ() { return nameof(CZ); }
        public static string Cf() { return "User"; }
        public static string Cj() { return "/"; }
        public static string Ck() { return "https"; }
        public static string Cn() { return Strings.Main.PersistentAction; }
        public static string Cu() { return nameof(Cu); }
        public static string Cv() { return nameof(Cv); }
        public static string Cw() { return nameof(Cw); }
        public static string Cx() { return nameof(Cx); }
        public static string Cy() { return nameof(Cy); }
        public static string Cz() { return nameof(Cz); }
        public static string D() { return "--backgroundapply"; }
        public static string DA() { return "port"; }
        public static string DB() { return "0.0.0.0"; }
        public static string DC() { return "[::]"; }
        public static string DD() { return "localhost"; }
        public static string DE() { return nameof(DE); }
        public static string DF() { return nameof(DF); }
        public static string DG() { return nameof(DG); }
        public static string DH() { return nameof(DH); }
        public static string DI() { return nameof(DI); }
        public static string DJ() { return "EEF3F7"; }
        public static string DK() { return "8995A7"; }
        public static string DL() { return "303A47"; }
        public static string DM() { return "243040"; }
        public static string DN() { return nameof(DN); }
        public static string DO() { return "FAFCFE"; }
        public static string DP() { return "BDCAD8"; }
        public static string DQ() { return "2BAF62"; }
        public static string DR() { return nameof(DR); }
        public static string DS() { return nameof(DS); }
        public static string DT() { return nameof(DT); }
        public static string DU() { return nameof(DU); }
        public static string DV() { return nameof(DV); }
        public static string DW() { return "N"; }
        public static string DX() { return nameof(DX); }
        public static string DY() { return nameof(DY); }
        public static string DZ() { return nameof(DZ); }
        public static string Da() { return "http://"; }
        public static string Db() { return "::"; }
        public static string Dc() { return "127.0.0.1"; }
        public static string Dd() { return ":"; }
        public static string De() { return "profile/security"; }
        public static string Df() { return nameof(Df); }
        public static string Dg() { return nameof(Dg); }
        public static string Dh() { return nameof(Dh); }
        public static string Di() { return nameof(Di); }
        public static string Dj() { return "1D2933"; }
        public static string Dk() { return "607080"; }
        public static string Dl() { return "D7E0EC"; }
        public static string Dm() { return "E4EAF1"; }
        public static string Dn() { return "151B23"; }
        public static string Do() { return "394455"; }
        public static string Dp() { return "E5484D"; }
        public static string Dq() { return nameof(Dq); }
        public static string Dr() { return nameof(Dr); }
        public static string Ds() { return nameof(Ds); }
        public static string Dt() { return nameof(Dt); }
        public static string Du() { return nameof(Du); }
        public static string Dv() { return nameof(Dv); }
        public static string Dw() { return nameof(Dw); }
        public static string Dx() { return nameof(Dx); }
        public static string Dy() { return nameof(Dy); }
        public static string Dz() { return nameof(Dz); }
        public static string E() { return nameof(E); }
        public static string F() { return nameof(F); }
        public static string FD() { return nameof(FD); }
        public static string FE() { return nameof(FE); }
        public static string FF() { return nameof(FF); }
        public static string FG() { return nameof(FG); }
        public static string FH() { return nameof(FH); }
        public static string FI() { return nameof(FI); }
        public static string FJ() { return nameof(FJ); }
        public static string FK() { return "webhook/"; }
        public static string FL() { return nameof(FL); }
        public static string FM() { return nameof(FM); }
        public static string FN() { return nameof(FN); }
        public static string FO() { return nameof(FO); }
        public static string FP() { return nameof(FP); }
        public static string FQ() { return nameof(FQ); }
        public static string FR() { return nameof(FR); }
        public static string FS() { return nameof(FS); }
        public static string FT() { return nameof(FT); }
        public static string Fd() { return nameof(Fd); }
        public static string Fe() { return nameof(Fe); }
        public static string Ff() { return nameof(Ff); }
        public static string Fg() { return nameof(Fg); }
        public static string Fh() { return nameof(Fh); }
        public static string Fi() { return nameof(Fi); }
        public static string Fj() { return nameof(Fj); }
        public static string Fk() { return nameof(Fk); }
        public static string Fl() { return nameof(Fl); }
        public static string Fm() { return nameof(Fm); }
        public static string Fn() { return nameof(Fn); }
        public static string Fo() { return nameof(Fo); }
        public static string Fp() { return nameof(Fp); }
        public static string Fq() { return nameof(Fq); }
        public static string Fr() { return nameof(Fr); }
        public static string Fs() { return nameof(Fs); }
        public static string I() { return "brandMark"; }
        public static string a() { return nameof(a); }
        public static string aA() { return "#"; }
        public static string aQ() { return nameof(aQ); }
        public static string aS() { return "bgBrush"; }
        public static string aU() { return "inputBrush"; }
        public static string aV() { return "edgeBrush"; }
        public static string aX() { return "accentText"; }
        public static string au() { return "panelBrush"; }
        public static string av() { return "mutedBrush"; }
        public static string aw() { return "accentBrush"; }
        public static string b() { return AlertPayload.Default; }
        public static string bG() { return ".writing"; }
        public static string bK() { return nameof(bK); }
        public static string bM() { return "."; }
        public static string bS() { return "Windows"; }
        public static string bU() { return "\\\\"; }
        public static string bV() { return "\\\""; }
        public static string bW() { return "\\n"; }
        public static string bX() { return "\\r"; }
        public static string bY() { return "Segoe UI"; }
        public static string bm() { return nameof(bm); }
        public static string bs() { return "o"; }
        public static string bt() { return "\\"; }
        public static string bu() { return "\""; }
        public static string bv() { return "\n"; }
        public static string bw() { return "\r"; }
        public static string c() { return "--background"; }
        public static string cA() { return nameof(cA); }
        public static string cB() { return nameof(cB); }
        public static string cC() { return nameof(cC); }
        public static string cD() { return nameof(cD); }
        public static string cE() { return nameof(cE); }
        public static string cF() { return nameof(cF); }
        public static string cG() { return nameof(cG); }
        public static string cH() { return nameof(cH); }
        public static string cI() { return nameof(cI); }
        public static string cJ() { return eX() + bM(); }
        public static string cK() { return nameof(cK); }
        public static string cL() { return nameof(cL); }
        public static string cM() { return nameof(cM); }
        public static string cN() { return nameof(cN); }
        public static string cO() { return nameof(cO); }
        public static string cP() { return nameof(cP); }
        public static string cQ() { return nameof(cQ); }
        public static string cR() { return nameof(cR); }
        public static string cS() { return nameof(cS); }
        public static string cT() { return nameof(cT); }
        public static string cU() { return "docker"; }
        public static string cV() { return nameof(cV); }
        public static string cW() { return nameof(cW); }
        public static string cX() { return nameof(cX); }
        public static string cY() { return "homeassistant"; }
        public static string cZ() { return @"(?<ip>[^\s,]+?):(?<port>\d+)->8123/tcp"; }
        public static string ca() { return nameof(ca); }
        public static string cb() { return nameof(cb); }
        public static string cc() { return nameof(cc); }
        public static string cd() { return nameof(cd); }
        public static string ce() { return nameof(ce); }
        public static string cf() { return nameof(cf); }
        public static string cg() { return "/api/webhook/"; }
        public static string ch() { return nameof(ch); }
        public static string ci() { return Strings.HomeAssistant.NotifyServicePrefix + Strings.HomeAssistant.MobileNotificationPrefix; }
        public static string cj() { return ew() + bM(); }
        public static string ck() { return nameof(ck); }
        public static string cl() { return nameof(cl); }
        public static string cm() { return nameof(cm); }
        public static string cn() { return nameof(cn); }
        public static string co() { return "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"PasswordBox\"><Border Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\" Padding=\"{TemplateBinding Padding}\"><ScrollViewer x:Name=\"PART_ContentHost\"/></Border></ControlTemplate>"; }
        public static string cp() { return nameof(cp); }
        public static string cq() { return nameof(cq); }
        public static string cr() { return nameof(cr); }
        public static string cs() { return nameof(cs); }
        public static string ct() { return nameof(ct); }
        public static string cu() { return nameof(cu); }
        public static string cv() { return nameof(cv); }
        public static string cw() { return "ps --format \"{{.Names}}|{{.Ports}}\""; }
        public static string cx() { return nameof(cx); }
        public static string cy() { return "home-assistant"; }
        public static string cz() { return "ip"; }
        public static string d() { return nameof(d); }
        public static string dA() { return nameof(dA); }
        public static string dB() { return "*[System[TimeCreated[@SystemTime>='"; }
        public static string dC() { return "System"; }
        public static string dD() { return "Microsoft-Windows-Kernel-Power"; }
        public static string dE() { return "//*[local-name()='BugcheckCode']"; }
        public static string dF() { return nameof(dF); }
        public static string dG() { return "\" " + F(); }
        public static string dH() { return nameof(dH); }
        public static string dI() { return "{host}"; }
        public static string dJ() { return "{reason}"; }
        public static string dK() { return nameof(dK); }
        public static string dL() { return "event"; }
        public static string dM() { return "time"; }
        public static string dN() { return "\\t"; }
        public static string da() { return "yyyy-MM-dd'T'HH:mm:ss.fff'Z'"; }
        public static string db() { return "']]]"; }
        public static string dc() { return "Microsoft-Windows-Kernel-General"; }
        public static string dd() { return "EventLog"; }
        public static string de() { return "User32"; }
        public static string df() { return nameof(df); }
        public static string dg() { return "Software\\Microsoft\\Windows\\CurrentVersion\\Run"; }
        public static string dh() { return "{process}"; }
        public static string di() { return "{time}"; }
        public static string dj() { return "{event}"; }
        public static string dk() { return "reason"; }
        public static string dl() { return "id"; }
        public static string dm() { return "\t"; }
        public static string e() { return nameof(e); }
        public static string eX() { return Strings.Main.ServiceAction; }
        public static string ew() { return Strings.Main.ToggleAction; }
        public static string f() { return Brand.Folder; }
    }
}
