/*
 * Runs the WPF window of the ALVONIX tool and also has a command-line self-test that writes a
 * report without showing the UI. The window is loaded from embedded XAML, and its named controls
 * are wired to handlers that read one shared Snapshot. Scan fills that Snapshot in two background
 * phases, first Engine.Capture and then Engine.CaptureDma. After each phase, Refresh redraws the
 * summary and Filter rebuilds the device grid from the current search text and state filter.
 * Export, details and copy all read whatever Snapshot the last scan produced.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Alvonix
{
    /// <summary>
    /// Holds the loaded window and the scan state, which all handlers share on the UI thread.
    /// </summary>
    public class DesktopApp
    {
        /// <summary>
        /// Called only once, from SourceInitialized, to set DWM attribute 20 to 0 on the window
        /// handle.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        Window window;
        Snapshot snapshot;
        /// <summary>
        /// busy stops a second scan or an export while a scan runs; closed lets Scan stop touching
        /// controls once the window is gone.
        /// </summary>
        bool busy, closed;
        /// <summary>
        /// query is the trimmed search text, and mode is the StateFilter index; Filter reads both.
        /// </summary>
        string query = "";
        int mode;

        /// <summary>
        /// Looks up a named element in the loaded XAML; a name that is not found yields null, and a
        /// wrong type throws InvalidCastException.
        /// </summary>
        T Find<T>(string n) where T : FrameworkElement
        {
            return (T)window.FindName(n);
        }

        /// <summary>
        /// WPF needs a single-threaded apartment. Returns 0 on success and 1 after a startup
        /// exception; self-test can also return 2.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try {
                // The self-test runs both capture phases in order on this thread and writes the
                // text report, by default to work\self-test.txt beside the executable.
                if (args.Length > 0 && args[0] == "--self-test") {
                    var s = Engine.Capture(); Engine.CaptureDma(s);
                    string path = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "work", "self-test.txt");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, s.Report(), new UTF8Encoding(true));
                    // Passes only when at least one device was found and exactly 8 checks exist,
                    // the count that Refresh splits into groups of 3, 3 and the rest.
                    return s.Devices.Count > 0 && s.Checks.Count == 8 ? 0 : 2;
                }
                var app = new Application();
                // Marks UI exceptions as handled after warning the user, so one failed action does
                // not end the process.
                app.DispatcherUnhandledException += (o, e) => { MessageBox.Show("操作未完成：" + e.Exception.Message, "ALVONIX", MessageBoxButton.OK, MessageBoxImage.Warning); e.Handled = true; };
                new DesktopApp().Run(app);
                return 0;
            } catch (Exception ex) { MessageBox.Show(ex.ToString(), "ALVONIX 启动失败"); return 1; }
        }

        /// <summary>
        /// Wires every control before app.Run, because Run blocks until the window closes.
        /// </summary>
        void Run(Application app)
        {
            using (Stream xs = Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml"))
                window = (Window)XamlReader.Load(xs);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png")) {
                // OnLoad caching decodes the image before the using block disposes the stream;
                // Freeze makes the bitmap read-only.
                var bmp = new BitmapImage(); bmp.BeginInit(); bmp.StreamSource = s; bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.EndInit(); bmp.Freeze();
                // Shows a 505×505 square cut from the logo, starting at pixel (110, 105); the same
                // crop becomes the window icon.
                Find<Image>("BrandImage").Source = new CroppedBitmap(bmp, new Int32Rect(110, 105, 505, 505));
                window.Icon = BitmapFrame.Create((BitmapSource)Find<Image>("BrandImage").Source);
            }
            Find<Button>("DevicesNav").Click += (o, e) => { Find<TextBox>("SearchBox").Focus(); };
            Find<Button>("EnvironmentNav").Click += (o, e) => { Find<ItemsControl>("CpuChecks").Focus(); MessageBox.Show(window, string.Join("\n\n", snapshot == null ? new[] { "正在检测" } : snapshot.Checks.Select(c => c.Name + "：" + c.Value)), "环境概览"); };
            Find<Button>("ReportNav").Click += (o, e) => Export();
            Find<Button>("SystemNav").Click += (o, e) => LaunchSystem();
            Find<Button>("ScanButton").Click += (o, e) => Scan();
            Find<TextBox>("SearchBox").TextChanged += (o, e) => { query = Find<TextBox>("SearchBox").Text.Trim(); Filter(); };
            Find<ComboBox>("StateFilter").SelectionChanged += (o, e) => { mode = Find<ComboBox>("StateFilter").SelectedIndex; Filter(); };
            // Clearing the box and resetting the combo raise TextChanged and SelectionChanged, and
            // those handlers refilter, so no explicit Filter call is needed here.
            Find<Button>("ClearButton").Click += (o, e) => { Find<TextBox>("SearchBox").Clear(); Find<ComboBox>("StateFilter").SelectedIndex = 0; };
            Find<DataGrid>("DeviceGrid").SelectionChanged += (o, e) => Details();
            Find<Button>("ExportButton").Click += (o, e) => Export();
            Find<Button>("CopyButton").Click += (o, e) => CopyDetails();
            Find<Button>("SystemButton").Click += (o, e) => LaunchSystem();
            Find<Button>("AdminButton").Click += (o, e) => Elevate();
            Find<Button>("OriginalButton").Click += (o, e) => LaunchOriginal();
            Find<Button>("AboutButton").Click += (o, e) => MessageBox.Show(window, "ALVONIX 环境检测工具 · 重设计版 2.2\n\n按已观察到的原版功能独立重建，非原厂发布。\n仅执行只读查询，不修改令牌、策略或安全设置。\n未知字段不推断为关闭或故障。\n\n运行环境：Windows 10/11 x64，.NET Framework 4.8\n原版程序随包保留，可通过“原版工具”对照。", "关于", MessageBoxButton.OK, MessageBoxImage.Information);
            // A single bubbling handler serves every button whose Tag is a Check, including those
            // generated inside the check ItemsControls, and shows that check's value and evidence.
            window.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((o, e) => { var b = e.OriginalSource as Button; if (b != null && b.Tag is Check) { var c = (Check)b.Tag; MessageBox.Show(window, c.Value + "\n\n检测依据\n" + c.Evidence, c.Name, MessageBoxButton.OK, MessageBoxImage.Information); } }));
            // Any failure here, such as a missing dwmapi.dll, is swallowed, so the window opens
            // either way.
            window.SourceInitialized += (o, e) => { try { int on = 0; DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 20, ref on, 4); } catch { } };
            window.Closed += (o, e) => closed = true;
            // The first scan starts once the window has loaded, so its controls already exist.
            window.Loaded += (o, e) => Scan();
            app.Run(window);
        }

        /// <summary>
        /// async void keeps control on the UI thread between awaits. After each await, closed is
        /// checked, because the user may shut the window while a phase is still running.
        /// </summary>
        async void Scan()
        {
            if (busy) return;
            busy = true;
            Find<Button>("ScanButton").IsEnabled = false;
            Find<Button>("ExportButton").IsEnabled = false;
            Find<TextBlock>("StatusText").Text = "正在查询本机设备与环境…";
            Find<ProgressBar>("ScanProgress").IsIndeterminate = true;
            try {
                snapshot = await Task.Run(() => Engine.Capture());
                if (closed) return;
                Refresh();
                Find<TextBlock>("StatusText").Text = "设备查询完成 · 正在获取内核 DMA 保护状态（最多 45 秒）";
                // The DMA phase adds to the same snapshot, so the second Refresh shows both
                // phases.
                await Task.Run(() => Engine.CaptureDma(snapshot));
                if (closed) return;
                Refresh();
                Find<TextBlock>("StatusText").Text = snapshot.Errors.Count == 0 ? "检测完成 · 所有查询仅用于读取" : "检测完成 · " + snapshot.Errors.Count + " 项查询未完整完成，详情见报告";
            } catch (Exception ex) { if (!closed) Find<TextBlock>("StatusText").Text = "检测失败：" + ex.Message; }
            finally { busy = false; if (!closed) { Find<Button>("ScanButton").IsEnabled = true; Find<Button>("ExportButton").IsEnabled = snapshot != null; Find<ProgressBar>("ScanProgress").IsIndeterminate = false; } }
        }

        /// <summary>
        /// Assumes snapshot is not null. Checks are grouped by position: items 0–2 go to CPU, 3–5
        /// to protection, and 6 onward to memory.
        /// </summary>
        void Refresh()
        {
            Find<TextBlock>("CpuText").Text = snapshot.Cpu;
            Find<TextBlock>("OsText").Text = snapshot.Os + " · " + (snapshot.Admin ? "管理员模式" : "标准用户模式");
            Find<TextBlock>("UpdatedText").Text = "更新于 " + snapshot.Captured;
            Find<TextBlock>("DeviceTotal").Text = snapshot.Devices.Count.ToString();
            Find<TextBlock>("ProblemTotal").Text = snapshot.Devices.Count(d => d.Problem != 0).ToString();
            // Counts checks whose value contains any of three marker phrases, taken to be
            // unconfirmed or still pending.
            Find<TextBlock>("UnknownTotal").Text = snapshot.Checks.Count(c => c.Value.Contains("确认") || c.Value.Contains("未报告") || c.Value.Contains("检测中")).ToString();
            Find<ItemsControl>("CpuChecks").ItemsSource = snapshot.Checks.Take(3).ToList();
            Find<ItemsControl>("ProtectionChecks").ItemsSource = snapshot.Checks.Skip(3).Take(3).ToList();
            Find<ItemsControl>("MemoryChecks").ItemsSource = snapshot.Checks.Skip(6).ToList();
            Find<Button>("AdminButton").Content = snapshot.Admin ? "已是管理员" : "管理员检测";
            Find<Button>("AdminButton").IsEnabled = !snapshot.Admin;
            Filter();
        }

        /// <summary>
        /// Does nothing before the first capture.
        /// </summary>
        void Filter()
        {
            if (snapshot == null) return;
            var grid = Find<DataGrid>("DeviceGrid");
            var old = grid.SelectedItem as Device;
            // Mode 0 keeps all rows, mode 1 keeps the started state, mode 2 keeps a nonzero
            // Problem, and mode 3 keeps the enumerated state. For example, query "usb" with mode 2
            // keeps rows whose SearchText contains usb in any case and whose Problem is not 0.
            var rows = snapshot.Devices.Where(d => (query.Length == 0 || d.SearchText.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) && (mode == 0 || (mode == 1 && d.State == "已启动") || (mode == 2 && d.Problem != 0) || (mode == 3 && d.State == "已枚举"))).ToList();
            grid.ItemsSource = rows;
            Find<TextBlock>("VisibleCount").Text = rows.Count + " / " + snapshot.Devices.Count;
            Find<TextBlock>("EmptyText").Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The previous selection is kept only if it survives the filter. Otherwise the first
            // row with ALVONIX in its name is chosen, or else the first row. With no rows,
            // nothing changes the selection, so details are refreshed directly.
            if (old != null && rows.Contains(old)) grid.SelectedItem = old;
            else if (rows.Count > 0) grid.SelectedItem = rows.FirstOrDefault(d => d.Name.IndexOf("ALVONIX", StringComparison.OrdinalIgnoreCase) >= 0) ?? rows[0];
            else Details();
            // Scrolling is queued at Loaded priority, so it runs after the grid has laid out the
            // new rows.
            grid.Dispatcher.BeginInvoke(new Action(() => { grid.UpdateLayout(); if (grid.SelectedItem != null) grid.ScrollIntoView(grid.SelectedItem); }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        string DetailText(Device d)
        {
            // Status is printed as 8 hex digits; for example, 0x1802400A shows as "DevNode
            // 0x1802400A".
            return d == null ? "在设备列表中选择一行，查看标识、链路与物理位置" : d.Name + "\n\n设备状态\n" + d.State + "\n\n总线:设备.功能\n" + d.Bdf + "\n\n当前链路\n" + d.Current + "\n\n最大链路\n" + d.Maximum + "\n\n设备实例 ID\n" + d.InstanceId + "\n\n硬件 ID\n" + d.HardwareIds + "\n\n物理位置\n" + d.Location + "\n\n位置路径\n" + d.Paths + "\n\n上级设备\n" + d.Parent + "\n\n底层状态\nDevNode 0x" + d.Status.ToString("X8") + " / 问题代码 " + d.Problem;
        }
        /// <summary>
        /// Runs on every grid selection change, and is also called directly by Filter when no rows
        /// remain.
        /// </summary>
        void Details()
        {
            Device d = Find<DataGrid>("DeviceGrid").SelectedItem as Device;
            Find<TextBox>("DetailsText").Text = DetailText(d);
            Find<Button>("CopyButton").IsEnabled = d != null;
        }
        void CopyDetails()
        {
            try { Clipboard.SetText(Find<TextBox>("DetailsText").Text); Find<TextBlock>("StatusText").Text = "所选设备详情已复制"; }
            catch (Exception ex) { MessageBox.Show(window, "复制失败：" + ex.Message); }
        }

        /// <summary>
        /// Does nothing while scanning, so a half-filled snapshot is never exported.
        /// </summary>
        void Export()
        {
            if (snapshot == null || busy) return;
            var d = new SaveFileDialog { Title = "导出完整检测报告", FileName = "ALVONIX-检测报告-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), Filter = "文本报告 (*.txt)|*.txt|结构化数据 (*.json)|*.json", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AddExtension = true };
            if (d.ShowDialog(window) != true) return;
            try {
                // FilterIndex is 1-based, so 2 means the JSON entry. The JSON length limit is
                // 16777216 characters.
                string text = d.FilterIndex == 2 ? new JavaScriptSerializer { MaxJsonLength = 16777216 }.Serialize(snapshot) : snapshot.Report();
                // Writes UTF-8 with a byte-order mark, as the self-test does.
                File.WriteAllText(d.FileName, text, new UTF8Encoding(true));
                Find<TextBlock>("StatusText").Text = "报告已保存：" + d.FileName;
            } catch (Exception ex) { MessageBox.Show(window, "报告保存失败：" + ex.Message, "导出失败"); }
        }
        void LaunchSystem()
        {
            try { Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msinfo32.exe")) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(window, ex.Message, "系统信息打开失败"); }
        }
        /// <summary>
        /// Starts a new elevated copy of this executable through the runas verb; the current window
        /// stays open.
        /// </summary>
        void Elevate()
        {
            if (Engine.IsAdmin()) return;
            // Error 1223 is shown as the user cancelling the elevation prompt; any other Win32
            // failure shows its message.
            try { Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location) { UseShellExecute = true, Verb = "runas", WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }); Find<TextBlock>("StatusText").Text = "已请求在新窗口以管理员身份检测"; }
            catch (Win32Exception ex) { Find<TextBlock>("StatusText").Text = ex.NativeErrorCode == 1223 ? "已取消管理员检测，当前窗口可继续使用" : "管理员检测启动失败：" + ex.Message; }
        }
        void LaunchOriginal()
        {
            // The bundled executable is looked for in the original folder under the application
            // directory and started with that folder as its working directory.
            string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "original", "ALVONIX-原版.exe");
            if (!File.Exists(p)) { MessageBox.Show(window, "未找到 original\\ALVONIX-原版.exe，请从完整压缩包解压后运行。", "原版工具"); return; }
            try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(p) }); }
            catch (Exception ex) { MessageBox.Show(window, ex.Message, "原版打开失败"); }
        }
    }
}
