/*
 * Serves as a base window whose static helpers build themed WPF controls from hex colour strings.
 * Paint hands out one shared brush per colour key, and ThemeColor swaps in a dark replacement when
 * dark mode is on. ApplyTheme recolours every brush already handed out, so controls change theme
 * without being rebuilt. Bitmaps are decoded once per name and cached.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Privenex {
public class StudioWindow : Window {
  static readonly Dictionary<string, BitmapImage> Images = new Dictionary<string, BitmapImage>();
  /// <summary>
  /// Keyed by the light-theme colour string; a key missing here keeps its light value in dark mode,
  /// and the transparent hero overlay becomes a mostly opaque dark tint.
  /// </summary>
  static readonly Dictionary<string, string> DarkColors = new Dictionary<string, string> {
    {Bg,"#18181D"},{Panel,"#222227"},{Edge,"#45434A"},
    {TextColor,"#F4F0EB"},{Soft,"#C1BBC0"},{Red,"#FF8398"},
    {PrimaryFill,"#AC2441"},{OnRed,"#FFFFFF"},{"#FCE9EB","#412831"},
    {"#FCEAEC","#402730"},{"#A91D31","#FFA1AD"},{"#5D3D42","#DED2D5"},
    {HeroOverlay,"#E2211B22"}
  };
  protected const string Bg="#F8F7F6", Panel="#FFFFFF", Edge="#E3DEDD", TextColor="#262226", Soft="#645F61", Red="#B92337", OnRed="#FFFEFF", PrimaryFill="#B32239", HeroOverlay="#00000000";
  /// <summary>
  /// Static, so one theme choice is shared by every window built from this class.
  /// </summary>
  static bool dark;
  static readonly Dictionary<string, SolidColorBrush> BrushesByColor = new Dictionary<string, SolidColorBrush>();
  /// <summary>
  /// Parsed once for all buttons; its hover and focus border colours are literals rather than
  /// cached brushes, so ApplyTheme leaves them unchanged.
  /// </summary>
  static readonly ControlTemplate ButtonSkin = (ControlTemplate)XamlReader.Parse(
    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border x:Name='shell' CornerRadius='6' BorderThickness='{TemplateBinding BorderThickness}' BorderBrush='{TemplateBinding BorderBrush}' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='shell' Property='Opacity' Value='0.83'/><Setter TargetName='shell' Property='BorderBrush' Value='" + Red + "'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='shell' Property='BorderBrush' Value='#902036'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='shell' Property='Opacity' Value='0.65'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
  static Color ThemeColor(string key) {
    string value;
    // For example, in dark mode the Panel key #FFFFFF yields #222227, while an unlisted key such
    // as #123456 is converted as is.
    return (Color)ColorConverter.ConvertFromString(dark && DarkColors.TryGetValue(key, out value) ? value : key);
  }
  protected static void ApplyTheme(bool darkMode) {
    dark = darkMode;
    // Changes each cached brush in place; controls hold these same brush objects, so they repaint
    // with the new colour.
    foreach (var pair in BrushesByColor) pair.Value.Color = ThemeColor(pair.Key);
  }
  protected static Brush Paint(string color) {
    SolidColorBrush brush;
    // Lookup is by the exact string, so only keys written as in DarkColors get a dark replacement;
    // brushes stay unfrozen so ApplyTheme can recolour them.
    if (!BrushesByColor.TryGetValue(color, out brush)) {
      brush = new SolidColorBrush(ThemeColor(color));
      BrushesByColor.Add(color, brush);
    }
    return brush;
  }
  protected static Thickness Pad(double left, double top, double right, double bottom) { return new Thickness(left, top, right, bottom); }
  protected static TextBlock Label(string value, double size, string color = TextColor, bool bold = false) {
    return new TextBlock { Text = value, FontSize = size, Foreground = Paint(color), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
  }
  protected static TextBlock Display(string value, double size) { var text = Label(value, size, TextColor, true); text.FontFamily = new FontFamily("Bahnschrift, Segoe UI"); return text; }
  protected static BitmapImage Bitmap(string name) {
    BitmapImage image;
    if (Images.TryGetValue(name, out image)) return image;
    using (var input = Transfer.Asset(name)) {
      image = new BitmapImage();
      // OnLoad decodes the whole stream during EndInit, so the image no longer needs it once the
      // using block disposes it; freezing makes it read-only and shareable across threads.
      image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = input; image.EndInit(); image.Freeze();
    }
    Images[name] = image; return image;
  }
  protected static Border Box(string fill, double radius, Thickness padding, string outline = null) {
    // A null outline means no border brush and zero thickness.
    return new Border { Background = Paint(fill), CornerRadius = new CornerRadius(radius), Padding = padding, BorderBrush = outline == null ? null : Paint(outline), BorderThickness = new Thickness(outline == null ? 0 : 1) };
  }
  protected static Grid Pair(FrameworkElement left, FrameworkElement right) {
    // The left element fills the remaining width in a star column, while the right one sizes to
    // its content.
    var grid = new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    Grid.SetColumn(right, 1);
    grid.Children.Add(left); grid.Children.Add(right); return grid;
  }
  protected static StackPanel Row() { return new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center }; }
  protected static TextBlock Glyph(string value, double size, string color) {
    var text = Label(value, size, color);
    text.FontFamily = new FontFamily("Segoe MDL2 Assets"); return text;
  }
  protected static Button Btn(string title, Action action, string bg = Panel, string fg = TextColor, string icon = null, bool outline = true) {
    var row = Row();
    // The gap after the icon is kept only when a title follows; title must be non-null since its
    // Length is read.
    if (icon != null) { var glyph = Glyph(icon, 14, fg); glyph.Margin = Pad(0, 0, title.Length > 0 ? 8 : 0, 0); row.Children.Add(glyph); }
    if (title.Length > 0) row.Children.Add(Label(title, 13, fg, true));
    var button = new Button {
      Content = row, Template = ButtonSkin, Background = Paint(bg), Foreground = Paint(fg), BorderBrush = Paint(outline ? Edge : bg),
      BorderThickness = new Thickness(1), Padding = Pad(13, 7, 13, 7), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center
    };
    // Screen readers get the title as the button name, which is empty for icon-only buttons.
    button.Click += delegate { action(); }; AutomationProperties.SetName(button, title); return button;
  }
  protected static TextBox Input(string text, string name) {
    var box = new TextBox {
      Text = text, FontSize = 14, Foreground = Paint(TextColor), Background = Paint(Bg), CaretBrush = Paint(Red), BorderBrush = Paint(Edge),
      Padding = Pad(10, 7, 10, 7),
      VerticalContentAlignment = VerticalAlignment.Center
    };
    AutomationProperties.SetName(box, name); return box;
  }
  protected static void Gap(FrameworkElement el, double l, double t, double r, double b) { el.Margin = Pad(l, t, r, b); }
  public StudioWindow() {
    // Every derived window starts with the themed background and text brushes, the shared fonts
    // and the cached desktop icon.
    Background = Paint(Bg);
    Foreground = Paint(TextColor);
    FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI");
    TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
    UseLayoutRounding = true;
    Icon = Bitmap("desktop-icon.png");
  }
}}
