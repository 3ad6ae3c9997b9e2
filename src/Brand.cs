/*
 * The product's names, from src/AssemblyInfo.cs, and the two places that show the brand outside
 * the main window: the tray menu's header image and the About window.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public static class Brand
{
    /// <summary>
    /// Names the per-user, per-machine and program folders, and starts the settings file's name.
    /// </summary>
    public const string Folder = "Process Alert";
    /// <summary>
    /// Shown as the title of tray balloons.
    /// </summary>
    public const string DisplayName = "Process Alert Tool";
}

public static class BrandPresentation
{
    /// <summary>
    /// The embedded brand image, the same one the main window shows in brandMark.
    /// </summary>
    public static ImageSource Logo(bool light)
    {
        using (System.IO.Stream icon = typeof(BrandPresentation).Assembly.GetManifestResourceStream("BraneVio.ProcessAlert.Icon.png"))
        {
            BitmapImage source = new BitmapImage();
            source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.StreamSource = icon; source.EndInit(); source.Freeze();
            return source;
        }
    }
    /// <summary>
    /// A small modal window with the logo, the product name and the version; it takes the owner's
    /// themed colours and font.
    /// </summary>
    public static Window About(Window owner, bool light)
    {
        Assembly assembly = typeof(BrandPresentation).Assembly;
        StackPanel panel = new StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(new Image { Source = Logo(light), Width = 112, Height = 29, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left });
        panel.Children.Add(new TextBlock { Text = Brand.DisplayName, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) });
        panel.Children.Add(new TextBlock { Text = "Version " + assembly.GetName().Version });
        return new Window { Title = "About " + Brand.DisplayName, Owner = owner, Content = panel, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = owner.Background,
            Foreground = owner.Foreground, FontFamily = owner.FontFamily, FontSize = 13 };
    }
}
