/*
 * Builds and runs a four-page WPF wizard that links the app to a home-automation server. The
 * constructor adds every control to one StackPanel, and BuildLayout then moves those children onto
 * pages by fixed index. Every button's async step goes through RunBusy, which lets only one step
 * run at a time. A typed or discovered address leads to ConnectAsync, which loads entities and
 * phone targets. CreateAsync then writes the automation with a random hook, reports the hook URL
 * and id through onComplete, and TestAsync fires it. The steps share the fields remembered,
 * automationId, hook and connection, and a saved record is replayed on Loaded by raising the
 * Connect button's Click.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

/// <summary>
/// Owns one Window for its whole life. Closing the window clears the token box and disposes the
/// connection, so an instance is not shown again after it closes.
/// </summary>
public sealed class HaWizard
{
    /// <summary>
    /// Called from SourceInitialized to set a window attribute from the owner's background
    /// brightness.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    readonly Window window; readonly StackPanel body; readonly TextBlock status; readonly TextBox addressBox; readonly PasswordBox tokenBox; readonly ComboBox actionBox, targetBox; readonly Button connectButton, createButton, testButton; readonly Action<string, string> onComplete;
    /// <summary>
    /// page is the visible page index, 0 to 3. remembered holds the loaded or last saved record, or
    /// null. restored stays true from RestoreRemembered until the next ConnectAsync finishes, and
    /// it picks that step's status message.
    /// </summary>
    StackPanel[] pages; TextBlock[] stepLabels; Button nextButton, backButton, finishButton; int page; readonly bool editing; StackPanel tokenPanel; RememberedHA remembered; System.Windows.Controls.Primitives.ToggleButton rememberToggle; Button forgetButton; bool restored;
    /// <summary>
    /// chosenAction and chosenTarget hold what CreateAsync actually sent, and TestAsync and
    /// SaveRemembered reuse them. ConnectAsync replaces targets as a whole.
    /// </summary>
    List<string> targets = new List<string>(); string chosenAction = fa.gq.A(), chosenTarget = fa.gq.A(); HaConnection connection; string automationId, hook, createResult, hookUrl; bool created, busy;
    /// <summary>
    /// CreateAsync creates this folder on first use and writes one log file per automation id into
    /// it.
    /// </summary>
    readonly string logDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), fa.gq.f(), fa.gq.CU());
    public HaWizard(Window owner, bool light, Action<string, string> onComplete, bool editExisting = false, string existingUrl = "", string existingId = "")
    {
        // The owner is set only if it is already loaded. The height is capped at the work area
        // minus 24 so the window fits on short screens.
        editing = editExisting; this.onComplete = onComplete; window = new Window { Owner = owner.IsLoaded ? owner : null, Title = fa.gq.Cu(), Width = 610,
            Height = Math.Min(760, SystemParameters.WorkArea.Height - 24), MinWidth = 540, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (Brush)owner.Resources[fa.gq.aS()], Foreground = (Brush)owner.Resources[fa.gq.@as()], FontFamily = new FontFamily(fa.gq.bY()), FontSize = 13 };
        // Copying the owner's resources lets lookups such as window.Resources in ShowPage find the
        // same brush keys.
        foreach (object key in owner.Resources.Keys) window.Resources[key] = owner.Resources[key];
        // The order of children added to body matters. BuildLayout picks them by index: 2 to 5
        // form page 0, 6 to 9 form page 1 and 11 to 14 form page 2. Indexes 0 and 1 are dropped.
        // connectButton (10), createButton (15) and testButton (16) are placed on no page; the
        // Next button raises their Click instead.
        body = new StackPanel { Margin = new Thickness(26) }; window.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AddText(fa.gq.aQ(), 24, true);
        AddText(fa.gq.CV(), 13, false); AddText(fa.gq.Cv(), 16, true); addressBox = new TextBox { Text = fa.gq.CW(), Margin = new Thickness(0, 7, 0, 8) };
        body.Children.Add(addressBox); Button discoverButton = AddButton(fa.gq.Cw());
        // Discovery runs through RunBusy, so its exceptions become status text.
        discoverButton.Click += async (_, __) => await RunBusy(DiscoverAsync);
        AddText(fa.gq.CX(), 12, false); AddText(fa.gq.Cx(), 16, true); AddText(fa.gq.CY(), 12, false); tokenBox = new PasswordBox { Margin = new Thickness(0, 8, 0, 8), Padding = new Thickness(10),
            Background = (Brush)owner.Resources[fa.gq.aU()], Foreground = (Brush)owner.Resources[fa.gq.@as()] }; body.Children.Add(tokenBox);
        Button tokenButton = AddButton(fa.gq.Cy()); tokenButton.Click += OpenTokenPage; connectButton = AddButton(fa.gq.CZ()); connectButton.Click += async (_, __) => await RunBusy(ConnectAsync);
        AddText(fa.gq.Cz(), 16, true);
        actionBox = new ComboBox { Margin = new Thickness(0, 8, 0, 8), ItemsSource = new[] { fa.gq.cA(), fa.gq.ca(), fa.gq.cB(), fa.gq.cb() }, SelectedIndex = 0 }; body.Children.Add(actionBox);
        targetBox = new ComboBox { Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed }; body.Children.Add(targetBox);
        actionBox.SelectionChanged += (_, __) => RefreshTargets(); AddText(fa.gq.cC(), 12, false);
        createButton = AddButton(fa.gq.cc()); createButton.IsEnabled = false; createButton.Click += async (_, __) => await RunBusy(CreateAsync);
        testButton = AddButton(fa.gq.cD()); testButton.IsEnabled = false; testButton.Click += async (_, __) => await RunBusy(TestAsync);
        status = new TextBlock { Text = fa.gq.cd(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 12) }; body.Children.Add(status);
        Button closeButton = AddButton(fa.gq.cE()); closeButton.Click += (_, __) => window.Close(); window.Closing += (_, e) => { if (busy) { e.Cancel = true; status.Text = fa.gq.Df(); } };
        window.Closed += (_, __) => { tokenBox.Clear(); if (connection != null) connection.Dispose(); }; BuildLayout(owner, closeButton, discoverButton, tokenButton);
        rememberToggle = new System.Windows.Controls.Primitives.ToggleButton { Content = fa.gq.ce(), IsChecked = true, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 8), Padding = new Thickness(10, 7, 10, 7) };
        // Page 1 then holds header, text, tokenBox and tokenButton. Inserting at 3 puts the toggle
        // right after tokenBox and pushes tokenButton to index 4.
        pages[1].Children.Insert(3, rememberToggle);
        ((TextBlock)pages[1].Children[1]).Text = fa.gq.cF();
        forgetButton = new Button { Content = fa.gq.cf(), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(10, 7, 10, 7) }; pages[2].Children.Add(forgetButton);
        forgetButton.Click += Forget;
        // This second forget button on page 0 only raises forgetButton's Click, so both buttons go
        // through Forget.
        Button forget = new Button { Content = fa.gq.cf(), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(10, 7, 10, 7) };
        pages[0].Children.Add(forget);
        // When the address no longer matches the remembered one, ignoring case and trailing
        // slashes, the token, automation id, hook and record are dropped. A remembered login or
        // automation is then never used against a different address.
        forget.Click += (_, __) => forgetButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); addressBox.TextChanged += (_, __) => { if (remembered != null && !string.Equals(remembered.Address.TrimEnd('/'), addressBox.Text.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) { tokenBox.Clear(); automationId = null; hook = null; remembered = null; } };
        if (editing)
        {
            // The existing URL is split at the marker. The address is the authority plus the path
            // before the marker, and the hook is the unescaped path after the marker. If the marker
            // starts the path, the address is just scheme, host and port.
            window.Title = fa.gq.cG(); if (Uri.TryCreate(existingUrl, UriKind.Absolute, out Uri uri) && uri.AbsolutePath.Contains(fa.gq.cg()))
            { int index = uri.AbsolutePath.IndexOf(fa.gq.cg()); addressBox.Text = uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.Substring(0, index); hook = Uri.UnescapeDataString(uri.AbsolutePath.Substring(index + fa.gq.cg().Length)); automationId = existingId; }
            // In edit mode the token box, toggle and buttons move into one panel at index 1 of
            // page 2. Connecting and editing then happen on a single page.
            tokenPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            tokenPanel.Children.Add(new TextBlock { Text = fa.gq.cH(), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            pages[1].Children.Remove(tokenBox); pages[1].Children.Remove(rememberToggle); pages[1].Children.Remove(tokenButton);
            tokenPanel.Children.Add(tokenBox); tokenPanel.Children.Add(rememberToggle);
            var tokenButtons = new StackPanel { Orientation = Orientation.Horizontal }; tokenButton.Margin = new Thickness(0, 0, 8, 0); connectButton.Content = fa.gq.ch(); connectButton.Margin = new Thickness(0);
            tokenButtons.Children.Add(tokenButton); tokenButtons.Children.Add(connectButton);
            tokenPanel.Children.Add(tokenButtons); pages[2].Children.Insert(1, tokenPanel);
            actionBox.Visibility = Visibility.Collapsed; targetBox.Visibility = Visibility.Collapsed;
            // Every page-2 text but the first stays hidden until ConnectAsync shows them all
            // again.
            foreach (var t in pages[2].Children.OfType<TextBlock>().Skip(1)) t.Visibility = Visibility.Collapsed;
            // Next stays disabled until a connect succeeds.
            nextButton.IsEnabled = false; ShowPage(2); status.Text = fa.gq.cI();
        }
        // Saved settings are restored only after the window has loaded.
        window.Loaded += RestoreRemembered;
    }

    async Task DiscoverAsync()
    {
        // DiscoverDocker can block for up to 8 seconds, so it runs on the thread pool and keeps
        // the UI responsive.
        var found = await Task.Run(() => DiscoverDocker());
        if (found.Count == 0) throw new Exception(fa.gq.FD());
        // A single result is filled straight into the address box. Several results add a picker to
        // page 0 that writes its choice into the address box; a picker from an earlier run is
        // removed first.
        foreach (ComboBox earlier in pages[0].Children.OfType<ComboBox>().ToList()) pages[0].Children.Remove(earlier);
        if (found.Count == 1)
        {
            addressBox.Text = found[0];
            status.Text = fa.gq.Fd() + found[0];
        }
        else
        {
            ComboBox url = new ComboBox { ItemsSource = found, SelectedIndex = 0, Margin = new Thickness(0, 7, 0, 7) };
            url.SelectionChanged += (_, __) => addressBox.Text = url.SelectedItem.ToString();
            pages[0].Children.Add(url);
            addressBox.Text = found[0];
            status.Text = fa.gq.FE();
        }
    }
    void RefreshTargets()
    {
        // Index 0 needs no target, so the target box is hidden for it. Index 2 and index 1 each
        // have their own prefix, and indexes 0 and 3 share the third one.
        int selected = actionBox.SelectedIndex; targetBox.Visibility = selected == 0 ? Visibility.Collapsed : Visibility.Visible;
        string prefix = selected == 2 ? fa.gq.cJ() : (selected == 1 ? fa.gq.cj() : fa.gq.ci());
        // Only targets with the prefix are offered, and the first one is selected. With no match
        // the selection is cleared (-1), and CreateAsync then rejects any action except index 0.
        var matches = targets.Where(t => t.StartsWith(prefix)).ToList(); targetBox.ItemsSource = matches; targetBox.SelectedIndex = matches.Count > 0 ? 0 : -1;
        // The null check covers a selection change that arrives before status has been created.
        if (selected == 3 && matches.Count == 0 && status != null) status.Text = fa.gq.cK();
    }
    void BuildLayout(Window owner, Button close, Button discover, Button token)
    {
        // Children are snapshotted and cleared first, because a WPF element can have only one
        // parent at a time.
        UIElement[] items = body.Children.Cast<UIElement>().ToArray(); body.Children.Clear();
        pages = new[] { new StackPanel(), new StackPanel(), new StackPanel(), new StackPanel() }; foreach (int index in new[] { 2, 3, 4, 5 }) pages[0].Children.Add(items[index]);
        foreach (int index in new[] { 6, 7, 8, 9 }) pages[1].Children.Add(items[index]); foreach (int index in new[] { 11, 12, 13, 14 }) pages[2].Children.Add(items[index]);
        var hero = new TextBlock { Text = fa.gq.ck(), FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 16) };
        pages[3].Children.Add(hero);
        var heroHint = new TextBlock { Text = fa.gq.cL(), TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 22 };
        pages[3].Children.Add(heroHint);
        foreach (StackPanel panel in pages) foreach (TextBlock t in panel.Children.OfType<TextBlock>())
        {
            t.Margin = new Thickness(0, 0, 0, 14);
            // Section headers are recognised by their font size of 16 from AddText, and are
            // enlarged to 21 semibold.
            if (t.FontSize == 16) { t.FontSize = 21; t.FontWeight = FontWeights.SemiBold; }
        }
        ((TextBlock)items[2]).Text = fa.gq.cl(); ((TextBlock)items[5]).Text = fa.gq.cM(); ((TextBlock)items[6]).Text = fa.gq.cm(); ((TextBlock)items[7]).Text = fa.gq.cN(); ((TextBlock)items[11]).Text = fa.gq.cn(); ((TextBlock)items[14]).Text = fa.gq.cO();
        tokenBox.BorderThickness = new Thickness(0);
        // The template is parsed from a XAML string at runtime, so a parse error throws out of the
        // constructor.
        tokenBox.Template = (ControlTemplate)XamlReader.Parse(fa.gq.co());
        tokenBox.Margin = new Thickness(0, 4, 0, 16);
        // The layout uses a fixed design size that the Viewbox below scales. Edit mode is taller
        // to fit the token panel.
        var root = new Grid { Width = 560, Height = editing ? 570 : 520, Margin = new Thickness(22) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Rows from top to bottom: header, step labels, page card (fills the space), status,
        // navigation.
        root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 22) };
        // The icon is copied only if the owner has a Rectangle with that name; otherwise the
        // header shows titles only.
        var glyph = owner.FindName(fa.gq.I()) as Rectangle;
        if (glyph != null)
            header.Children.Add(new Rectangle { Width = 48, Height = 48, Fill = glyph.Fill, Margin = new Thickness(0, 0, 12, 0) });
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = fa.gq.f(), FontSize = 22, FontWeight = FontWeights.SemiBold });
        titles.Children.Add(new TextBlock { Text = editing ? fa.gq.cp() : fa.gq.cP(), FontSize = 10, Foreground = (Brush)owner.Resources[fa.gq.av()], Margin = new Thickness(0, 4, 0, 0) });
        header.Children.Add(titles);
        root.Children.Add(header);
        var steps = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 20) };
        stepLabels = new TextBlock[4];
        foreach (int step in new[] { 0, 1, 2, 3 })
        {
            stepLabels[step] = new TextBlock { Text = new[] { fa.gq.cQ(), fa.gq.cq(), fa.gq.cR(), fa.gq.cr() }[step], FontSize = 12 };
            steps.Children.Add(stepLabels[step]);
        }
        Grid.SetRow(steps, 1); if (editing) steps.Visibility = Visibility.Collapsed; root.Children.Add(steps);
        var card = new Border { CornerRadius = new CornerRadius(20), Background = (Brush)owner.Resources[fa.gq.au()], BorderBrush = (Brush)owner.Resources[fa.gq.aV()],
            BorderThickness = new Thickness(1), Padding = new Thickness(22) };
        // All pages share one grid cell, and ShowPage shows one at a time by collapsing the
        // others.
        var content = new Grid(); foreach (StackPanel panel in pages) content.Children.Add(panel);
        card.Child = content; Grid.SetRow(card, 2); root.Children.Add(card);
        status.Margin = new Thickness(2, 12, 2, 14); status.FontSize = 12; status.Foreground = (Brush)owner.Resources[fa.gq.av()];
        status.MinHeight = 36; status.MaxHeight = 62; Grid.SetRow(status, 3); root.Children.Add(status);
        var nav = new Grid();
        // Going back from page 1 or 2 unlocks the token and address that ConnectAsync locked.
        backButton = new Button { Content = fa.gq.cS(), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 86 }; backButton.Click += (_, __) => { if (!busy) { if (page > 0) { tokenBox.IsEnabled = true; addressBox.IsReadOnly = false; } ShowPage(Math.Max(0, page - 1)); } }; nav.Children.Add(backButton);
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        finishButton = close; finishButton.Margin = new Thickness(0, 0, 10, 0); right.Children.Add(finishButton);
        // On page 0, Next only checks the address by creating a HaConnection with a fixed token
        // and disposing it at once. A constructor exception becomes the status text. Pages 1, 2
        // and 3 raise the Click of connect, create or test, so they share the RunBusy path.
        nextButton = new Button { Content = fa.gq.cs(), MinWidth = 142, Background = (Brush)owner.Resources[fa.gq.aw()], Foreground = (Brush)owner.Resources[fa.gq.aX()] }; nextButton.Click += (_,__)=>{if(busy)return;if(page==0){try{using(new HaConnection(addressBox.Text,fa.gq.DH())){}ShowPage(1);status.Text=fa.gq.Dh();}catch(Exception ex){status.Text=ex.Message;}}else if(page==1)connectButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));else if(page==2)createButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));else testButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));}; right.Children.Add(nextButton);
        nav.Children.Add(right); Grid.SetRow(nav, 4); root.Children.Add(nav);
        ((ScrollViewer)window.Content).Content = null; var compact = new Viewbox { Child = root, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
        window.Content = compact;
        window.Width = 620; window.Height = Math.Min(editing ? 710 : 660, SystemParameters.WorkArea.Height - 24); window.MinWidth = 500; window.MinHeight = 450;
        // dark is 1 when the owner's background red channel is below 100, and 0 otherwise.
        window.Icon = owner.Icon; window.SourceInitialized += (_, __) => { int dark = ((SolidColorBrush)owner.Resources[fa.gq.aS()]).Color.R < 100?1:0; DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(window).Handle, 20, ref dark, 4); };
        ShowPage(editing ? 2 : 0);
    }
    void ShowPage(int index) { page = index;
        for (int i = 0; i < 4; i++) { pages[i].Visibility = i == page ? Visibility.Visible : Visibility.Collapsed; stepLabels[i].Foreground = (Brush)window.Resources[i == page ? fa.gq.aw() : fa.gq.av()]; stepLabels[i].FontWeight = i == page ? FontWeights.SemiBold : FontWeights.Normal; }
        // Back never appears in edit mode, on page 0 or on page 3. Finish appears only on the last
        // page.
        backButton.Visibility = !editing && page > 0 && page < 3 ? Visibility.Visible : Visibility.Hidden; finishButton.Visibility = page == 3 ? Visibility.Visible : Visibility.Collapsed;
        // On page 2 Next uses a separate label when an automation id already exists, because
        // create would reuse that id.
        nextButton.Content = page == 2 && !string.IsNullOrEmpty(automationId) ? fa.gq.ct() : new[] { fa.gq.cs(), fa.gq.cT(), fa.gq.cc(), fa.gq.cD() }[page]; }
    void AddText(string text, int size, bool bold)
    {
        body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, bold ? 16 : 7, 0, 4) });
    }
    Button AddButton(string text) { var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 6) }; body.Children.Add(button); return button; }
    /// <summary>
    /// The busy flag turns away overlapping clicks, and the whole window is disabled while work
    /// runs. The finally block always restores both, even when the work fails.
    /// </summary>
    async Task RunBusy(Func<Task> work)
    {
        if (busy) return; busy = true; window.IsEnabled = false; status.Text = fa.gq.FS();
        try { await work(); }
        catch (Exception ex)
        { if (editing && !created && tokenPanel != null) { tokenPanel.Visibility = Visibility.Visible; tokenBox.IsEnabled = true; }
          // HTTP and timeout failures get one shared message; any other exception shows its own
          // message.
          status.Text = ex is HttpRequestException || ex is TaskCanceledException ? fa.gq.Fs() : ex.Message; }
        finally { busy = false; window.IsEnabled = true; }
    }
    public void Show() { window.Show(); }
    /// <summary>
    /// Uses the executable at the LocalApplicationData path if that file exists, and otherwise
    /// starts the bare tool name.
    /// </summary>
    public static List<string> DiscoverDocker()
    {
        string tool = fa.gq.cU();
        string userInstall = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), fa.gq.cu(), fa.gq.cV(), fa.gq.cv(), fa.gq.cW(), fa.gq.cU());
        if (File.Exists(userInstall)) tool = userInstall;
        var psi = new ProcessStartInfo(tool, fa.gq.cw()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(psi))
        {
            Task<string> outTask = process.StandardOutput.ReadToEndAsync();
            // Standard error is drained and its text discarded. A full error pipe therefore cannot
            // stall the child while the code waits for it to exit.
            process.StandardError.ReadToEndAsync();
            // After 8 seconds the process is killed if possible and discovery fails. A nonzero
            // exit code fails too.
            if (!process.WaitForExit(8000))
            {
                try { process.Kill(); } catch { }
                throw new Exception(fa.gq.cX());
            }
            if (process.ExitCode != 0) throw new Exception(fa.gq.cx());
            return ParseDockerPorts(outTask.Result);
        }
    }
    /// <summary>
    /// Each output line is split on '|'. Lines whose first column contains neither keyword,
    /// compared case-insensitively, are skipped. Every regex match in the second column gives an ip
    /// group and a port group. Four listed ip values map to one fixed host, and any other ip is
    /// used as is. Duplicate URLs are dropped and first-seen order is kept, so empty output gives
    /// an empty list.
    /// </summary>
    public static List<string> ParseDockerPorts(string output)
    {
        var urls = new List<string>();
        foreach (string line in output.Split('\n'))
        {
            var columns = line.Split('|');
            if (columns.Length < 2) continue;
            if (columns[0].IndexOf(fa.gq.cY(), StringComparison.OrdinalIgnoreCase) < 0 &&
                columns[0].IndexOf(fa.gq.cy(), StringComparison.OrdinalIgnoreCase) < 0) continue;
            foreach (Match m in Regex.Matches(columns[1], fa.gq.cZ()))
            {
                string ip = m.Groups[fa.gq.cz()].Value;
                string port = m.Groups[fa.gq.DA()].Value;
                string host = fa.gq.Da() + (ip == fa.gq.DB() || ip == fa.gq.Db() || ip == fa.gq.DC() || ip == fa.gq.Dc() ? fa.gq.DD() : ip) + fa.gq.Dd() + port;
                if (!urls.Contains(host)) urls.Add(host);
            }
        }
        return urls;
    }
    void OpenTokenPage(object sender, RoutedEventArgs e)
    {
        try
        {
            string raw = addressBox.Text.Trim();
            // The address must give an absolute URI whose scheme is one of the two allowed.
            // Anything else throws into the catch below.
            if (!Uri.TryCreate(raw.TrimEnd('/') + fa.gq.Cj(), UriKind.Absolute, out Uri uri) ||
                (uri.Scheme != fa.gq.CK() && uri.Scheme != fa.gq.Ck()))
                throw new Exception(fa.gq.DE());
            // The page is opened with the system's default handler for the URL.
            Process.Start(new Uri(uri, fa.gq.De()).AbsoluteUri);
        }
        catch { status.Text = fa.gq.DF(); }
    }
    async Task ConnectAsync()
    {
        // After a successful create, reconnecting is refused, so the live automation keeps its
        // connection.
        if (created) throw new Exception(fa.gq.Fe());
        if (string.IsNullOrWhiteSpace(tokenBox.Password)) throw new Exception(fa.gq.FF());
        // Only one connection is kept; a reconnect disposes the previous one.
        if (connection != null) connection.Dispose();
        connection = new HaConnection(addressBox.Text, tokenBox.Password);
        var found = await connection.Entities(); found.AddRange(await connection.PhoneTargets()); targets = found;
        // Action index 3 is chosen by default when any target has the third prefix, and index 0
        // otherwise.
        actionBox.SelectedIndex = targets.Any(t => t.StartsWith(fa.gq.ci())) ? 3 : 0; RefreshTargets();
        // The address and token are locked so create and test use the server that was just
        // checked. Back and Forget unlock them.
        createButton.IsEnabled = true; addressBox.IsReadOnly = true;
        tokenBox.IsEnabled = false;
        // Restore the previous setup; its automation must still carry the hook.
        if (remembered != null && string.Equals(remembered.Address.TrimEnd('/'), addressBox.Text.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrEmpty(remembered.AutomationId) && !string.IsNullOrEmpty(remembered.Hook))
        {
            string cfg = await connection.ReadAutomation(remembered.AutomationId);
            if (!cfg.Contains(remembered.Hook)) throw new Exception(fa.gq.Ff());
            automationId = remembered.AutomationId; hook = remembered.Hook;
            // Maps the saved action string back to an index. Any string that is not recognised
            // falls to index 0.
            actionBox.SelectedIndex = remembered.Action == fa.gq.CP() ? 3 : (remembered.Action == fa.gq.ew() ? 1 : (remembered.Action == fa.gq.eX() ? 2 : 0));
            RefreshTargets();
            // The saved target is selected only if the server still offers it.
            if (!string.IsNullOrEmpty(remembered.Target) && targets.Contains(remembered.Target)) targetBox.SelectedItem = remembered.Target;
        }
        // Saving stores the token. With the toggle off, any stored record is deleted.
        if (rememberToggle.IsChecked == true) SaveRemembered(); else HASecretStore.Forget();
        if (tokenPanel != null) tokenPanel.Visibility = Visibility.Collapsed;
        actionBox.Visibility = Visibility.Visible;
        RefreshTargets();
        foreach (TextBlock t in pages[2].Children.OfType<TextBlock>()) t.Visibility = Visibility.Visible;
        // restored picks the restored-login message once and is then cleared.
        nextButton.IsEnabled = true; ShowPage(2); status.Text = restored ? fa.gq.Fg() : fa.gq.FG(); restored = false;
    }
    async Task CreateAsync()
    {
        // Repeat clicks do nothing after a create, except in edit mode, where created is reset
        // below.
        if (created) return;
        if (connection == null) throw new Exception(fa.gq.FH());
        string act = actionBox.SelectedIndex == 0 ? fa.gq.Cn() : (actionBox.SelectedIndex == 1 ? fa.gq.ew() : (actionBox.SelectedIndex == 2 ? fa.gq.eX() : fa.gq.CP()));
        string tgt = targetBox.SelectedItem as string ?? fa.gq.A();
        // Any action except index 0 needs a target. It must start with the third prefix for index
        // 3, and with the action name plus a separator otherwise.
        if (act != fa.gq.Cn() && !tgt.StartsWith(act == fa.gq.CP() ? fa.gq.ci() : act + fa.gq.bM())) throw new Exception(act == fa.gq.CP() ? fa.gq.Fi() : fa.gq.Fh() + act + fa.gq.FI());
        chosenAction = act; chosenTarget = tgt;
        // A new id and hook are made only when none exist. Restored or edit sessions therefore
        // overwrite the same automation and hook URL.
        if (automationId == null) { automationId = fa.gq.FJ() + Guid.NewGuid().ToString(fa.gq.DW()); hook = fa.gq.Fj() + Guid.NewGuid().ToString(fa.gq.DW()) + Guid.NewGuid().ToString(fa.gq.DW()); }
        Directory.CreateDirectory(logDirectory); hookUrl = new Uri(connection.BaseUri,fa.gq.FK()+hook).AbsoluteUri;
        string logPath = System.IO.Path.Combine(logDirectory, automationId + fa.gq.Fk());
        // The log is written before the create call, and the result is appended after it succeeds.
        // A failed create leaves only the header.
        File.WriteAllText(logPath,fa.gq.FL()+automationId+fa.gq.Fl()+connection.BaseUri+fa.gq.FM()+DateTime.UtcNow.ToString(fa.gq.bs())+fa.gq.Fm());
        // Remember the automation's prior state.
        if (remembered != null && remembered.AutomationId == automationId) { string cfg = await connection.ReadAutomation(automationId); if (!cfg.Contains(hook)) throw new Exception(fa.gq.FN()); remembered.PreviousAutomation = cfg; if (rememberToggle.IsChecked == true) HASecretStore.Save(remembered); }
        // onComplete receives the hook URL and id before the login is saved and the log is
        // finished.
        createResult = await connection.Create(automationId, hook, act, tgt); created = true; onComplete(hookUrl, automationId);
        if (rememberToggle.IsChecked == true) SaveRemembered();
        File.AppendAllText(logPath,fa.gq.Fn()+createResult); createButton.IsEnabled = false; connectButton.IsEnabled = false; actionBox.IsEnabled = false; targetBox.IsEnabled = false; testButton.IsEnabled = true;
        if (editing)
        {
            // Edit mode clears created and re-enables the controls, so the same automation can be
            // changed again.
            created = false; createButton.IsEnabled = true; connectButton.IsEnabled = true; actionBox.IsEnabled = true; targetBox.IsEnabled = true;
            ShowPage(2); status.Text = fa.gq.FO();
        }
        else { ShowPage(3); status.Text = fa.gq.Fo(); }
    }
    async Task TestAsync()
    {
        // Uses the values from the last create, not the current selection.
        bool ok = await connection.Test(hookUrl, createResult, chosenAction, chosenTarget);
        status.Text = ok ? fa.gq.Fp() + (chosenAction == fa.gq.CP() ? fa.gq.FR() : (chosenAction == fa.gq.Cn() ? fa.gq.Fq() : fa.gq.FQ())) : fa.gq.FP();
    }
    void SaveRemembered()
    {
        // The PreviousAutomation snapshot is carried over from the prior record.
        RememberedHA record = new RememberedHA
        {
            Address = addressBox.Text.Trim(),
            Token = tokenBox.Password,
            AutomationId = automationId,
            Hook = hook,
            Action = chosenAction,
            Target = chosenTarget,
            PreviousAutomation = remembered == null ? null : remembered.PreviousAutomation
        };
        // When Action is null or empty, the previous record's action and target are kept.
        if (string.IsNullOrEmpty(record.Action) && remembered != null)
        {
            record.Action = remembered.Action;
            record.Target = remembered.Target;
        }
        HASecretStore.Save(record);
        remembered = record;
    }
    /// <summary>
    /// Clears the stored record and all connection state, then returns to the first usable page.
    /// Any failure is shown rather than thrown.
    /// </summary>
    void Forget(object sender, RoutedEventArgs e)
    {
        try
        {
            HASecretStore.Forget();
            remembered = null; automationId = null; hook = null; restored = false;
            tokenBox.Clear(); tokenBox.IsEnabled = true; addressBox.IsReadOnly = false;
            created = false;
            rememberToggle.IsChecked = false;
            if (connection != null) { connection.Dispose(); connection = null; }
            ShowPage(editing ? 2 : 0);
            if (editing && tokenPanel != null) { tokenPanel.Visibility = Visibility.Visible; nextButton.IsEnabled = false; }
            status.Text = fa.gq.DG();
        }
        catch (Exception ex) { status.Text = fa.gq.Dg() + ex.Message; }
    }
    /// <summary>
    /// async void because it is an event handler. A load failure only sets the status.
    /// </summary>
    async void RestoreRemembered(object sender, RoutedEventArgs e)
    {
        try { remembered = HASecretStore.Load(); }
        catch { status.Text = fa.gq.Fr(); return; }
        if (remembered == null) return;
        if (tokenPanel != null) tokenPanel.Visibility = Visibility.Collapsed;
        addressBox.Text = remembered.Address;
        tokenBox.Password = remembered.Token;
        rememberToggle.IsChecked = true;
        // After a 50 ms wait, raising Connect's Click replays the saved login through RunBusy and
        // ConnectAsync.
        restored = true;
        await Task.Delay(50);
        connectButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
}
