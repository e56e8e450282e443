/*
 * Builds the plugin window: a catalog from Plugin.Catalog, a download-folder box, a progress bar
 * with a cancel button, and a list of past downloads. Every view, theme or folder change is
 * written back through library.Save at once. A catalog card or the update row calls Download,
 * which runs one Transfer.Run at a time and forwards its progress to the bar. On success the
 * record is put first in library.Records, saved, and the record list is rebuilt.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Privenex {
/// <summary>
/// The catalog, the download folder, one download at a time with progress and cancel, the
/// download record, and the view and theme switches, all kept in the library.
/// </summary>
public class MainWindow : StudioWindow {
  /// <summary>
  /// Shared settings and download history; every change the window makes is followed by Save.
  /// </summary>
  readonly Library library;
  readonly Border catalog = new Border();
  /// <summary>
  /// The update row stays collapsed unless the update check returns a newer version.
  /// </summary>
  readonly StackPanel records = new StackPanel(), update = Row();
  /// <summary>
  /// Maximum is 1, so Value is the fraction done/total: 50000 of 200000 bytes gives 0.25.
  /// </summary>
  readonly ProgressBar bar = new ProgressBar { Height = 6, Maximum = 1, Foreground = Paint(Red), Background = Paint(Edge), BorderThickness = new Thickness(0) };
  readonly TextBlock status = Label("选择一个插件开始下载。", 13, Soft);
  readonly Button stop;
  /// <summary>
  /// Acts as the busy flag: set while a download runs and cleared in Download's finally block.
  /// </summary>
  CancellationTokenSource cancel;
  public MainWindow(Library library) {
    this.library = library;
    Title = "PRIVENEX Audio"; Width = 960; Height = 720;
    ApplyTheme(library.DarkMode);
    var tools = Row();
    // Lay rebuilds the entire catalog panel in the new layout rather than restyling the existing
    // cards.
    tools.Children.Add(Btn("切换视图", () => { library.ListView = !library.ListView; library.Save(); Lay(); }, icon: "\uE8FD"));
    var theme = Btn("深色模式", () => { library.DarkMode = !library.DarkMode; ApplyTheme(library.DarkMode); library.Save(); }, icon: "\uE793");
    Gap(theme, 8, 0, 0, 0); tools.Children.Add(theme);
    var folder = Input(library.Folder, "下载文件夹");
    // Saves on every keystroke; Download reads library.Folder at the moment it starts.
    folder.TextChanged += delegate { library.Folder = folder.Text; library.Save(); };
    // The button is enabled only between Download setting cancel and its finally block, so cancel
    // is set whenever it can be clicked.
    stop = Btn("取消", () => cancel.Cancel(), icon: "\uE711");
    stop.IsEnabled = false; Gap(stop, 12, 0, 0, 0);
    var page = new StackPanel { Margin = Pad(28, 24, 28, 24) };
    page.Children.Add(Pair(Display("PRIVENEX Audio", 26), tools));
    update.Visibility = Visibility.Collapsed; Gap(update, 0, 14, 0, 0); page.Children.Add(update);
    page.Children.Add(Heading("下载文件夹")); page.Children.Add(folder);
    Gap(bar, 0, 14, 0, 8); page.Children.Add(bar);
    page.Children.Add(Pair(status, stop));
    page.Children.Add(Heading("插件")); page.Children.Add(catalog);
    page.Children.Add(Heading("下载记录")); page.Children.Add(records);
    Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    // Builds the initial catalog and record list from the loaded library.
    Lay(); ListRecords();
    // 更新检查在后台进行；离线或失败时保持安静。
    Loaded += async delegate {
      Plugin next;
      try { next = await Plugin.CheckUpdate(); } catch (Exception) { return; }
      // A null result means the feed offers nothing newer, so the row stays hidden.
      if (next == null) return;
      // The update goes through Download like a plugin, so it shares the one-at-a-time rule and
      // gets a record.
      var get = Btn("下载更新", () => Download(next), PrimaryFill, OnRed, "\uE896", false);
      Gap(get, 12, 0, 0, 0);
      update.Children.Add(Label("PRIVENEX Audio " + next.Version + " 已发布", 14, Red, true)); update.Children.Add(get);
      update.Visibility = Visibility.Visible;
    };
  }
  static TextBlock Heading(string value) { var text = Label(value, 17, TextColor, true); Gap(text, 0, 22, 0, 10); return text; }
  /// <summary>
  /// ListView lays the catalog out one row per plugin; otherwise as fixed-width cards that wrap.
  /// </summary>
  void Lay() {
    // The cast gives both branches the common type Panel.
    var panel = library.ListView ? (Panel)new StackPanel() : new WrapPanel();
    foreach (var plugin in Plugin.Catalog()) {
      var info = new StackPanel();
      info.Children.Add(Label(plugin.Name, 16, TextColor, true));
      info.Children.Add(Label(plugin.Kind + " · " + plugin.Format + " · v" + plugin.Version + " · " + plugin.Author, 12, Soft));
      var about = Label(plugin.Description, 13, Soft); about.TextWrapping = TextWrapping.Wrap; Gap(about, 0, 6, 0, 0);
      info.Children.Add(about);
      var get = Btn("下载", () => Download(plugin), PrimaryFill, OnRed, "\uE896", false);
      var card = Box(Panel, 8, Pad(16, 14, 16, 14), Edge);
      // In list mode the button sits beside the text; in card mode it sits below the description,
      // and the card is a fixed 280 wide so the WrapPanel can wrap it.
      if (library.ListView) { Gap(get, 16, 0, 0, 0); card.Child = Pair(info, get); Gap(card, 0, 0, 0, 10); }
      else { Gap(get, 0, 12, 0, 0); get.HorizontalAlignment = HorizontalAlignment.Left; info.Children.Add(get); card.Child = info; card.Width = 280; Gap(card, 0, 0, 10, 10); }
      panel.Children.Add(card);
    }
    catalog.Child = panel;
  }
  void ListRecords() {
    records.Children.Clear();
    // The placeholder shows only for an empty history; the loop then adds nothing.
    if (library.Records.Count == 0) records.Children.Add(Label("还没有下载记录。", 13, Soft));
    foreach (var record in library.Records) {
      // Rows follow the stored order, and Download inserts at index 0, so the newest download is
      // listed first.
      var line = Pair(Label(record.Plugin.Name + " " + record.Plugin.Version + "  ·  " + record.Path, 13), Label(record.Time.ToString("yyyy-MM-dd HH:mm"), 12, Soft));
      Gap(line, 0, 0, 0, 6); records.Children.Add(line);
    }
  }
  /// <summary>
  /// Progress and mode arrive off the UI thread, so they are passed through the Dispatcher; mode 0
  /// means the length is unknown and the bar turns indeterminate.
  /// </summary>
  async void Download(Plugin plugin) {
    // A click while a download is running is ignored, not queued.
    if (cancel != null) return;
    cancel = new CancellationTokenSource();
    // Clears the bar state left over from any previous download.
    bar.IsIndeterminate = false; bar.Value = 0; stop.IsEnabled = true;
    status.Text = "正在下载 " + plugin.Name + "…";
    try {
      // A total of 0 shows 0 instead of dividing by zero. The await returns on the UI thread, so
      // the code after it touches controls directly.
      string dest = await Transfer.Run(plugin, library.Folder, cancel.Token,
        (done, total) => Dispatcher.BeginInvoke((Action)(() => bar.Value = total > 0 ? (double)done / total : 0)),
        mode => Dispatcher.BeginInvoke((Action)(() => bar.IsIndeterminate = mode == 0)));
      // Saving before ListRecords keeps the stored and displayed history the same.
      library.Records.Insert(0, new Record { Plugin = plugin, Path = dest, Time = DateTime.Now });
      library.Save(); ListRecords();
      status.Text = "已保存到 " + dest;
    } catch (Exception ex) {
      // Cancellation is detected from the token source, not from the exception type. Any other
      // failure shows the innermost exception's message.
      status.Text = cancel.IsCancellationRequested ? "下载已取消。" : ex.GetBaseException().Message;
    } finally {
      // Clearing cancel re-enables Download, and resetting IsIndeterminate stops an unknown-length
      // bar from animating after the download ends.
      cancel = null; stop.IsEnabled = false; bar.IsIndeterminate = false;
    }
  }
}}
