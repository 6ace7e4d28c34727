/*
 * Builds the setup window: a left sidebar with the wizard's step list, a footer status line fed by
 * the log, and a host whose content each page replaces. Page methods set the shared wizard state
 * (mode, model, printerName) and call Page to draw the title, content and Back/Next buttons.
 * ShowConnect, called from here, moves the wizard on, and ShowDone reports the InstallResult kept
 * in last. Safe wraps printer actions so failures are logged and shown instead of thrown. Helpers
 * map installed entries of the form name|port|driver to catalog models. With --snapshots on the
 * command line, the window starts RunSnapshots once loaded, and Snapshot saves the rendered window
 * as PNG files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LorlaTro.Setup
{
    // the window's frame, the shared page parts and the wizard's first and last pages
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The connection kind chosen on the welcome page; ShowModels narrows the list to Bluetooth
        /// models when it is Bt.
        /// </summary>
        enum Mode { Usb, Lan, Com, Bt }
        Mode mode;
        /// <summary>
        /// Wizard state kept across page changes: the chosen catalog model and printer name are set
        /// by the welcome and model pages, and last holds the install outcome that ShowDone
        /// reports.
        /// </summary>
        PrinterModel model;
        string printerName, ip, com;
        InstallResult last;
        /// <summary>
        /// Page rebuilds the sidebar step list, and pages outside the wizard clear it after calling
        /// Page.
        /// </summary>
        StackPanel stepList;
        TextBlock StatusText;
        ContentControl pageHost;
        // sample printers for the snapshot run; null means "ask Windows"
        List<UsbPrinter> snapFakeUsb;
        List<string> snapFakeInstalled;
        bool snapWifi;
        /// <summary>
        /// Snapshot PNGs are written to a snapshots folder next to the program.
        /// </summary>
        string SnapDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "snapshots");

        public MainWindow()
        {
            Title = "LorlaTro Setup";
            Width = 1060; Height = 700; MinWidth = 900; MinHeight = 600;
            FontFamily = new FontFamily("Segoe UI");
            stepList = new StackPanel();
            var side = new Border
            {
                Width = 220, Background = T.BlueSoft, Padding = new Thickness(26, 30, 20, 20),
                Child = T.Col(T.Text("LorlaTro", 24, T.Blue, true, TextWrapping.NoWrap),
                    T.M(T.Text("Printer Setup", 13.5, T.Sub, false, TextWrapping.NoWrap), 0, 0, 0, 34), stepList)
            };
            StatusText = T.Text("", 12, T.Faint, false, TextWrapping.NoWrap);
            // Long log lines are cut with an ellipsis because the status line does not wrap.
            StatusText.TextTrimming = TextTrimming.CharacterEllipsis;
            var footer = new Border { Child = StatusText, Padding = new Thickness(30, 8, 30, 8), BorderBrush = T.Line, BorderThickness = new Thickness(0, 1, 0, 0) };
            // Each page swaps this host's content while the sidebar and footer stay.
            pageHost = new ContentControl { Margin = new Thickness(36, 28, 36, 18) };
            var dock = new DockPanel { Background = Brushes.White };
            DockPanel.SetDock(side, Dock.Left);
            DockPanel.SetDock(footer, Dock.Bottom);
            dock.Children.Add(side);
            dock.Children.Add(footer);
            // Added last so it fills the space the sidebar and footer leave, as a DockPanel's last
            // child does.
            dock.Children.Add(pageHost);
            Content = dock;
            // installs log from worker threads, so each line reaches the footer through the Dispatcher
            Log.Line += s => Dispatcher.BeginInvoke((Action)(() => StatusText.Text = s));
            // Snapshot mode waits for Loaded so the window has been laid out before RunSnapshots
            // starts.
            if (Environment.GetCommandLineArgs().Contains("--snapshots")) Loaded += async delegate { await RunSnapshots(); };
            ShowWelcome();
        }

        /// <summary>
        /// step is the index of the current wizard step. Earlier steps show a different glyph in
        /// green, and the current one is blue and bold; for example, step 2 marks Printer and
        /// Connection as passed and Install as current.
        /// </summary>
        void Page(int step, string title, string subtitle, UIElement content, Action back, string nextText = null, Action next = null, bool busy = false)
        {
            stepList.Children.Clear();
            var steps = new[] { "Printer", "Connection", "Install", "Done" };
            for (int i = 0; i < steps.Length; i++)
                stepList.Children.Add(T.M(T.Row(
                    T.M(T.Glyph(i < step ? "\uE73E" : "\uE91F", 13, i < step ? T.Green : i == step ? T.Blue : T.Faint), 0, 0, 10, 0),
                    T.Text(steps[i], 14.5, i == step ? T.Ink : T.Sub, i == step, TextWrapping.NoWrap)), 0, 0, 0, 16));
            var head = T.Col(T.Text(title, 26, T.Ink, true, TextWrapping.Wrap), T.M(T.Text(subtitle ?? "", 14, T.Sub, false, TextWrapping.Wrap), 0, 4, 0, 22));
            var buttons = new DockPanel { Margin = new Thickness(0, 18, 0, 0), LastChildFill = false };
            // Back and Next appear only when their actions are given; busy keeps them visible but
            // disabled.
            if (back != null)
            {
                var b = T.Button("Back", T.Kind.Secondary, "\uE72B");
                b.IsEnabled = !busy;
                b.Click += delegate { back(); };
                buttons.Children.Add(b);
            }
            if (next != null)
            {
                var n = T.Button(nextText ?? "Next", T.Kind.Primary, "\uE72A");
                n.IsEnabled = !busy;
                n.Click += delegate { next(); };
                // Docked right so Next sits at the far edge while Back stays left; with
                // LastChildFill off, neither stretches.
                DockPanel.SetDock(n, Dock.Right);
                buttons.Children.Add(n);
            }
            var body = new DockPanel();
            // Header and buttons are docked before the content is added, so the content, added
            // last, fills the middle.
            DockPanel.SetDock(head, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            body.Children.Add(head);
            body.Children.Add(buttons);
            body.Children.Add(content);
            pageHost.Content = body;
        }

        /// <summary>
        /// Runs a. On success it shows ok on the status line and in a message box, then runs after.
        /// An exception from a or from after is logged with its type name and shown as a warning,
        /// and after is skipped when a fails.
        /// </summary>
        void Safe(Action a, string ok = null, Action after = null)
        {
            try
            {
                a();
                if (ok != null) { StatusText.Text = ok; MessageBox.Show(this, ok, "LorlaTro", MessageBoxButton.OK, MessageBoxImage.Information); }
                if (after != null) after();
            }
            catch (Exception ex)
            {
                Log.Write(ex.GetType().Name + ": " + ex.Message);
                MessageBox.Show(this, ex.Message, "LorlaTro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        FrameworkElement ToolCard(string glyph, string title, string text, Action click)
        {
            // A flat, fixed-width hand-cursor button whose face is a card with glyph, title and
            // text; click runs on every press.
            var b = new Button
            {
                Template = T.Flat, Width = 214, Margin = new Thickness(7), Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = T.Card(T.Col(T.Glyph(glyph, 22, T.Blue), T.M(T.Text(title, 14.5, T.Ink, true, TextWrapping.Wrap), 0, 10, 0, 2),
                    T.Text(text, 12.5, T.Sub, false, TextWrapping.Wrap)), 16)
            };
            b.Click += delegate { click(); };
            return b;
        }

        FrameworkElement InfoBar(string glyph, string title, string text, Brush soft, Brush color)
        {
            // The icon is docked left and aligned to the top, so it stays beside the title when
            // the text wraps.
            var icon = T.M(T.Glyph(glyph, 18, color), 0, 0, 12, 0);
            icon.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(icon, Dock.Left);
            var dock = new DockPanel();
            dock.Children.Add(icon);
            dock.Children.Add(T.Col(T.Text(title, 13.5, color, true, TextWrapping.Wrap), T.M(T.Text(text, 12.5, T.Ink, false, TextWrapping.Wrap), 0, 3, 0, 0)));
            return new Border { Child = dock, Background = soft, CornerRadius = new CornerRadius(8), Padding = new Thickness(14) };
        }

        // installed entries are "name|port|driver"
        PrinterModel ModelForTarget(string target, List<string> installed)
        {
            // An empty target gives null. Otherwise, the installed entry whose name equals the
            // target supplies its driver for Catalog.ModelForDriver. Entries without a driver
            // part, unknown drivers and targets that are not installed fall back to Catalog.Detect
            // on the target text.
            if (string.IsNullOrEmpty(target)) return null;
            var p = installed.Select(x => x.Split('|')).FirstOrDefault(x => x[0] == target);
            var m = p != null && p.Length > 2 ? Catalog.ModelForDriver(p[2]) : null;
            return m ?? Catalog.Detect(target);
        }

        string InstalledOn(UsbPrinter u, List<string> installed)
        {
            // Ports are compared ignoring case and a trailing colon, so an installed port written
            // COM3: matches a USB port com3. The first matching entry's name is returned, or null.
            var p = installed.Select(x => x.Split('|')).FirstOrDefault(x => x.Length > 1 && x[1].TrimEnd(':').Equals(u.Port, StringComparison.OrdinalIgnoreCase));
            return p != null ? p[0] : null;
        }

        PrinterModel InstalledModel(string name, List<string> installed, UsbPrinter usb)
        {
            // its driver, then its name, as for any target; then what the USB port detected
            return ModelForTarget(name, installed) ?? (usb != null ? usb.Detected : null);
        }

        // numbers are padded so BC-99AC sorts before BC-100AC
        static string SortKey(string name) { return Regex.Replace(name, @"\d+", x => x.Value.PadLeft(5, '0')); }

        /// <summary>
        /// Entry page: resets mode to Usb, lists the USB printers that are present with an action
        /// for each, and offers the other connections and the tools.
        /// </summary>
        void ShowWelcome()
        {
            mode = Mode.Usb;
            // Snapshot runs preset these lists. Otherwise each is scanned, and a failed scan is
            // logged and treated as empty.
            var usbs = snapFakeUsb;
            var installed = snapFakeInstalled;
            if (usbs == null) { usbs = new List<UsbPrinter>(); try { usbs = Engine.FindUsbPrinters(); } catch (Exception ex) { Log.Write("usb printers: " + ex.Message); } }
            if (installed == null) { installed = new List<string>(); try { installed = Engine.InstalledLorlaTroPrinters(); } catch (Exception ex) { Log.Write("list printers: " + ex.Message); } }

            var list = T.Col();
            foreach (var u in usbs.Where(x => x.Present))
            {
                var usb = u;
                var name = InstalledOn(u, installed);
                // A printer installed on this port takes its model from the installed entry,
                // falling back to USB detection; an uninstalled one uses detection only.
                var m = name != null ? InstalledModel(name, installed, u) : u.Detected;
                // Without a model the title is generic, and it adds the USB id when VidPid is not
                // empty.
                var title = m != null ? m.DisplayName : "LorlaTro printer" + (u.VidPid.Length > 0 ? "  (USB id " + u.VidPid + ")" : "");
                var badge = T.Text(u.GroupId != null ? Catalog.FamilyLabel(u.GroupId) : "Model not recognised", 12, T.Blue, true, TextWrapping.NoWrap);
                var state = name != null ? T.Text("Installed as \"" + name + "\" – ready to print.", 13, T.Green, false, TextWrapping.Wrap)
                    : T.Text(m != null ? "Connected on " + u.Port + ", not installed yet." : "Connected on " + u.Port + ". Choose its model to install it.", 13, T.Sub, false, TextWrapping.Wrap);
                Button act;
                // There are three actions. An installed printer gets a test receipt by its name; a
                // known model goes to ShowConnect with model and printerName set; an unknown one
                // goes to ShowModels to choose a model.
                if (name != null)
                {
                    act = T.Button("Test receipt", T.Kind.Secondary, "\uE749");
                    act.Click += delegate { Safe(() => Engine.SendTo(name, EscPos.TestReceipt(m, name, usb.Port), "Test"), "Test receipt sent."); };
                }
                else
                {
                    act = T.Button(m != null ? "Install" : "Choose model", T.Kind.Primary, m != null ? "\uE896" : "\uE8FD");
                    act.Click += delegate
                    {
                        if (m == null) { ShowModels(); return; }
                        model = m; printerName = m.DisplayName;
                        ShowConnect();
                    };
                }
                DockPanel.SetDock(act, Dock.Right);
                var row = new DockPanel();
                row.Children.Add(act);
                row.Children.Add(T.Col(T.Row(T.Text(title, 16, T.Ink, true, TextWrapping.NoWrap), T.M(new Border { Child = badge, Background = T.BlueSoft, CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 2, 7, 2) }, 10, 0, 0, 0)),
                    T.M(state, 0, 4, 0, 0)));
                list.Children.Add(T.M(T.Card(row, 18), 0, 0, 0, 12));
            }
            // The hint replaces the list when no USB printer is present.
            if (list.Children.Count == 0)
                list.Children.Add(T.M(InfoBar("\uE946", "No printer on USB", "Connect the printer with its USB cable and switch it on, or choose another connection below.", T.OrangeSoft, T.Orange), 0, 0, 0, 12));

            var other = new WrapPanel { Margin = new Thickness(-7, 0, -7, 0) };
            // Each other connection sets mode before ShowModels, so the model list and later pages
            // follow that route.
            other.Children.Add(ToolCard("\uE774", "Network or WiFi", "The printer has a network cable or joins your WiFi.", () => { mode = Mode.Lan; ShowModels(); }));
            other.Children.Add(ToolCard("\uE703", "Serial cable", "The printer is on a COM port.", () => { mode = Mode.Com; ShowModels(); }));
            other.Children.Add(ToolCard("\uE702", "Bluetooth", "BCP series: pair and install.", () => { mode = Mode.Bt; ShowModels(); }));
            other.Children.Add(ToolCard("\uE90F", "Printer Tools", "Test, settings and help for installed printers.", ShowTools));
            // The Next button sets Usb mode again before the model choice.
            Page(0, "Welcome", "Let's get your LorlaTro receipt printer working.", T.Scroll(T.Col(
                T.M(T.Text("Printers on USB", 15, T.Ink, true, TextWrapping.Wrap), 0, 0, 0, 10), list,
                T.M(T.Text("Other connections", 15, T.Ink, true, TextWrapping.Wrap), 0, 14, 0, 6), other)),
                null, "Choose my printer", () => { mode = Mode.Usb; ShowModels(); });
        }

        void ShowModels()
        {
            var col = T.Col();
            // Bluetooth needs a Bluetooth model; the other connections list the whole catalog
            foreach (var g in Catalog.Models.Where(x => mode != Mode.Bt || x.Bluetooth).OrderBy(x => SortKey(x.Name)).GroupBy(x => x.GroupId))
            {
                var cards = new WrapPanel { Margin = new Thickness(-5, 0, -5, 14) };
                foreach (var m in g)
                {
                    var pick = m;
                    // The model already chosen gets a thicker blue border, so returning to this
                    // page shows the earlier pick.
                    var b = new Button
                    {
                        Template = T.Flat, Width = 168, Margin = new Thickness(5), Padding = new Thickness(14, 10, 14, 10),
                        Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(pick == model ? 2 : 1),
                        BorderBrush = pick == model ? T.Blue : T.Line, Background = Brushes.White,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Content = T.Col(T.Text(m.Name, 15, T.Ink, true, TextWrapping.NoWrap), T.Text(m.Family, 11.5, T.Sub, false, TextWrapping.Wrap))
                    };
                    // Picking sets the model and a default printer name from it, then moves on to
                    // ShowConnect.
                    b.Click += delegate { model = pick; printerName = pick.DisplayName; ShowConnect(); };
                    cards.Children.Add(b);
                }
                col.Children.Add(T.M(T.Text(Catalog.FamilyLabel(g.Key), 13.5, T.Sub, true, TextWrapping.Wrap), 0, 0, 0, 6));
                col.Children.Add(cards);
            }
            Page(0, "Which printer do you have?", "The model name is on the label under the printer.", T.Scroll(col), () => ShowWelcome());
        }

        void ShowDone()
        {
            // A missing result counts as a failure with an empty error text; both Back and Try
            // again return to ShowConnect.
            if (last == null || !last.Ok)
            {
                var error = T.Col(
                    InfoBar("\uE783", "The printer was not installed", last != null ? last.Error : "", T.OrangeSoft, T.Orange),
                    T.M(T.Text("The details are in the log file: " + Log.FilePath, 12.5, T.Sub, false, TextWrapping.Wrap), 0, 14, 0, 0));
                Page(3, "Something went wrong", "Check the cable and that the printer is switched on, then try again.", error, () => ShowConnect(), "Try again", () => ShowConnect());
                return;
            }
            var r = last;
            Func<string, string, FrameworkElement> line = (label, value) => T.M(T.Row(T.Text(label, 13.5, T.Sub, false, TextWrapping.NoWrap), T.Text(value, 13.5, T.Ink, true, TextWrapping.NoWrap)), 0, 0, 0, 6);
            var test = T.Button("Print test receipt", T.Kind.Secondary, "\uE749");
            // The test receipt uses the installed printer's name and port from the result,
            // together with the chosen model.
            test.Click += delegate { Safe(() => Engine.SendTo(r.PrinterName, EscPos.TestReceipt(model, r.PrinterName, r.PortName), "Test"), "Test receipt sent."); };
            var tools = T.M(T.Button("Printer Tools", T.Kind.Secondary, "\uE90F"), 10, 0, 0, 0);
            tools.Click += delegate { ShowTools(); };
            var done = T.Card(T.Col(
                T.Row(T.Glyph("\uE930", 30, T.Green), T.M(T.Text("Your printer is ready", 20, T.Green, true, TextWrapping.NoWrap), 12, 0, 0, 0)),
                T.M(line("Printer:  ", r.PrinterName), 0, 18, 0, 0), line("Port:  ", r.PortName), line("Driver:  ", r.DriverName),
                T.M(T.Text("Windows programs can now print to \"" + r.PrinterName + "\".", 13.5, T.Sub, false, TextWrapping.Wrap), 0, 10, 0, 18),
                T.Row(test, tools)), 24);
            done.VerticalAlignment = VerticalAlignment.Top;
            // The final page has no Back button; Finish closes the window.
            Page(3, "Done", r.PrinterName + " is installed.", done, null, "Finish", Close);
        }

        async Task Snapshot(string name)
        {
            // lets WPF finish layout and drawing before the picture is taken
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            var root = (FrameworkElement)Content;
            // The bitmap is sized from the content's laid-out size at 96 DPI, so one bitmap pixel
            // matches one device-independent unit.
            var bmp = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(root);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites an earlier snapshot of the same name but does not create the
            // snapshots folder, which must already exist.
            using (var f = File.Create(Path.Combine(SnapDir, name + ".png"))) png.Save(f);
        }
    }
}
