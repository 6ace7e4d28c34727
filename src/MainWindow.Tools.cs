/*
 * Builds the Printer Tools page and two of its sub-pages, serial port settings and print density,
 * as WPF controls created in code. Each page scans installed printers (entries of the form
 * name|port|driver), USB printers and COM ports. Each scan is guarded, so a failed scan leaves an
 * empty list, and the results fill combo boxes from which the user picks a target. Buttons build
 * command bytes through EscPos and hand them to Engine.SendTo inside Safe, so errors become
 * message boxes instead of exceptions. Slow serial reads and writes run on worker threads and
 * return to the UI through the Dispatcher. Both sub-pages lead back to ShowTools, which rebuilds
 * the tools page from a fresh scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LorlaTro.Setup
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the tools page: a Send to box above a grid of tool cards on the left, and the
        /// installed-printer list with Remove buttons in a fixed right column.
        /// </summary>
        void ShowTools()
        {
            var installed = new List<string>();
            // A failed listing is logged and the page still opens. The same list later feeds the
            // box, the ModelForTarget lookups and the first fill of the installed panel.
            try { installed = Engine.InstalledLorlaTroPrinters(); } catch (Exception ex) { Log.Write("list printers: " + ex.Message); }

            // Every test below goes to the printer chosen in "Send to", so the
            // same box drives USB, WiFi, LAN and serial cable printers alike.
            var printerNames = new ComboBox { FontSize = 14, Padding = new Thickness(8, 6, 8, 6), MinWidth = 250, IsEditable = true };
            // Only the name part before the first | goes in the box; the port and driver parts
            // stay in the installed list.
            foreach (var p in installed)
                printerNames.Items.Add(p.Split('|')[0]);
            // With nothing installed, the editable box starts with a sample network address as its
            // text, ready to be overwritten with the printer's real IP.
            printerNames.Text = installed.Count > 0 ? installed[0].Split('|')[0] : "192.168.1.100";
            // COM ports are searched on a worker thread so the page shows at once; a failed search
            // yields no ports.
            Task.Run(() =>
            {
                try { return Engine.FindComPorts(); } catch { return new List<Engine.ComInfo>(); }
            }).ContinueWith(t =>
            {
                // The continuation runs on the UI thread through the captured synchronization
                // context, which is needed to touch the combo box. Serial entries are appended
                // after the installed names and carry the port first, then the name.
                foreach (var c in t.Result)
                    printerNames.Items.Add(c.Port + "  –  " + c.Name + "  (serial cable)");
            }, TaskScheduler.FromCurrentSynchronizationContext());
            // Read at each click rather than once, so whatever is selected or typed at that moment
            // is used; a null text becomes empty.
            Func<string> tgt = () => (printerNames.Text ?? "").Trim();

            // Shared by the three direct tool cards: doc is the job name passed to Engine.SendTo,
            // and ok is the success message that Safe shows.
            Action<byte[], string, string> send = (data, doc, ok) =>
            {
                var target = tgt();
                Safe(() => Engine.SendTo(target, data, doc), ok);
            };

            var cards = new WrapPanel { Margin = new Thickness(-7, 0, -7, 0) };
            // The test receipt gets no model, and the target text serves for both name arguments.
            cards.Children.Add(ToolCard("\uE749", "Test receipt", "Print the LorlaTro test receipt.",
                () => send(EscPos.TestReceipt(null, tgt(), tgt()), "Test", "Test receipt sent.")));
            // The self-test bytes depend on the model that ModelForTarget resolves from the
            // installed driver or the target text; that model may be null.
            cards.Children.Add(ToolCard("\uE8A5", "Self-test page", "Prints settings and IP.",
                () => send(EscPos.SelfTest(ModelForTarget(tgt(), installed)), "Self-test", "Self-test command sent.")));
            cards.Children.Add(ToolCard("\uE7B8", "Open cash drawer", "Send the drawer kick pulse.",
                () => send(EscPos.OpenDrawer(), "Drawer", "Drawer signal sent.")));
            cards.Children.Add(ToolCard("\uE70F", "Change printer IP", "IP, gateway and subnet mask.", () => ShowIpChange(tgt(), null)));
            cards.Children.Add(ToolCard("\uE713", "Print density", "Make the print darker or lighter.", () => ShowDensity(tgt())));
            cards.Children.Add(ToolCard("\uE703", "Serial settings", "Change the baud rate of a COM printer.", () => ShowSerialSettings(tgt())));
            // Network search switches the wizard to Lan mode. When no model was chosen yet, it
            // falls back to the BC-85AC catalog entry before opening the connect page.
            cards.Children.Add(ToolCard("\uE721", "Find network printers", "Search the shop network.",
                () => { mode = Mode.Lan; if (model == null) model = Catalog.Find("BC-85AC"); ShowConnect(); }));
            // WiFi setup goes over the USB cable: use a USB printer whose
            // family has a WiFi model.
            Func<UsbPrinter> wifiUsb = () =>
            {
                // Scans USB afresh on each call. Returns the first printer whose group has a WiFi
                // model in its family, or null when none qualifies or the scan fails; printers
                // with no GroupId are skipped.
                var usbs = new List<UsbPrinter>();
                try { usbs = Engine.FindUsbPrinters(); } catch { }
                return usbs.FirstOrDefault(u => u.GroupId != null && Catalog.FamilyModels(u.GroupId).Any(m => m.WiFi));
            };
            cards.Children.Add(ToolCard("\uE701", "WiFi setup", "BC-85AC WiFi: join your WiFi.", () =>
            {
                var u = wifiUsb();
                // Without such a USB printer the setup cannot start, so the user is told to
                // connect it and the wizard state stays unchanged.
                if (u == null) { MessageBox.Show(this, "Connect the BC-85AC WiFi to this computer with the USB cable and switch it on, then try again.", "LorlaTro", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                // Wizard state is set before ShowWifiSetup: the first WiFi model in the catalog,
                // Lan mode, and that model's display name as the printer name.
                model = Catalog.Models.First(m => m.WiFi); mode = Mode.Lan; printerName = model.DisplayName;
                ShowWifiSetup(u);
            }));
            cards.Children.Add(ToolCard("\uE702", "Bluetooth settings", "BCP series: name and PIN over USB.", ShowBtSettings));
            cards.Children.Add(ToolCard("\uEA18", "Restore factory", "BC-85 family / BCP series: factory settings.", () =>
            {
                var usbs = new List<UsbPrinter>();
                try { usbs = Engine.FindUsbPrinters(); } catch { }
                // A connected USB printer in group TypeA is looked for first.
                var u = usbs.FirstOrDefault(x => x.GroupId == "TypeA");
                var target = tgt();
                // Also accept the printer chosen in "Send to".
                var chosen = ModelForTarget(target, installed);
                // The reset is refused only when both routes fail. For example, with no USB
                // printer and a typed IP that resolves to no model, chosen is null and the hint
                // box appears.
                if (u == null && (chosen == null || chosen.GroupId != "TypeA"))
                {
                    MessageBox.Show(this, "Restore factory works on the BC-85 family and the BCP Bluetooth printers. Connect the printer with the USB cable, or choose it under \"Send to\".", "LorlaTro", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The reset goes out only after an explicit Yes; any other answer cancels.
                if (MessageBox.Show(this, "Restore the printer's factory settings?\n\nSpeed, density, cutter, beeper and similar settings go back to factory values. Switch the printer OFF and ON afterwards.", "LorlaTro", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // A USB port wins over the Send to text when both are available.
                Safe(() => Engine.SendTo(u != null ? u.Port : target, EscPos.FactoryReset(), "Factory reset"), "Factory settings restored. Switch the printer OFF and ON.");
            }));
            cards.Children.Add(ToolCard("\uE72C", "Reset WiFi", "BC-85AC WiFi: factory WiFi settings.", () =>
            {
                if (MessageBox.Show(this, "Reset the printer's WiFi to factory settings?\n\nThe printer leaves your WiFi until you run \"WiFi setup\" again.", "LorlaTro", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // The target text is captured before the USB scan. Inside Safe, the scan picks the
                // port of a WiFi-capable USB printer when one is connected, else the Send to
                // target is used.
                var target = tgt();
                Safe(() => { var d = wifiUsb(); Engine.SendTo(d != null ? d.Port : target, EscPos.WifiReset(), "WiFi reset"); }, "WiFi reset sent. Switch the printer OFF and ON.");
            }));
            // Opens the Windows printer settings through its ms-settings URI; a failure shows as a
            // warning through Safe.
            cards.Children.Add(ToolCard("\uE774", "Windows printers", "Open Printers & scanners.", () => Safe(() => Process.Start("ms-settings:printers"))));

            // Installed printers, with removal
            var instList = new StackPanel();
            // Declared before it is assigned so the lambda can pass itself to Safe as the after
            // action of each Remove button.
            Action fill = null;
            // The first fill reuses the list read at page start. Later fills, after a removal, ask
            // Engine again and keep the old list if that call fails.
            bool first = true;
            fill = () =>
            {
                // Clearing first keeps refills from stacking duplicate rows.
                instList.Children.Clear();
                var now = installed;
                if (!first) { try { now = Engine.InstalledLorlaTroPrinters(); } catch { } }
                first = false;
                if (now.Count == 0)
                    instList.Children.Add(T.Text("No LorlaTro printers installed yet.", 13.5, T.Sub, false, System.Windows.TextWrapping.Wrap));
                foreach (var line in now)
                {
                    // Entries split into name, port and driver. The name is captured per row, so
                    // each Remove button removes its own printer.
                    var p = line.Split('|');
                    var name = p[0];
                    var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                    var rm = T.Button("Remove", T.Kind.Danger, "\uE74D");
                    rm.Padding = new Thickness(12, 6, 12, 6); rm.MinWidth = 0;
                    rm.Click += delegate
                    {
                        if (MessageBox.Show(this, "Remove printer \"" + name + "\"?", "LorlaTro", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                        // fill runs only after RemovePrinter succeeded, so the panel re-reads the
                        // installed printers.
                        Safe(() => Engine.RemovePrinter(name), "Printer removed.", fill);
                    };
                    DockPanel.SetDock(rm, Dock.Right);
                    row.Children.Add(rm);
                    // The second line shows port and driver only when all three parts exist; for
                    // example, name|COM3:|driver gives COM3:  •  driver. Shorter entries get an
                    // empty line.
                    row.Children.Add(T.Col(T.Text(name, 14.5, T.Ink, true, System.Windows.TextWrapping.Wrap),
                        T.Text(p.Length > 2 ? p[1] + "  •  " + p[2] : "", 12, T.Sub, false, System.Windows.TextWrapping.Wrap)));
                    instList.Children.Add(row);
                }
            };
            fill();

            // The cast on the next line expects the label to be the row's first child; centring it
            // lines the label up with the taller combo box.
            var sendRow = T.Row(T.Text("Send to:", 13.5, T.Sub, true, System.Windows.TextWrapping.Wrap), T.M(printerNames, 10, 0, 0, 0));
            ((System.Windows.Controls.TextBlock)sendRow.Children[0]).VerticalAlignment = VerticalAlignment.Center;

            var installCard = T.Card(T.Col(
                T.Text("Installed LorlaTro printers", 15, T.Ink, true, System.Windows.TextWrapping.Wrap),
                T.M(instList, 0, 12, 0, 0)), 20);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The right column has a fixed 250 width for the installed card, and the first column
            // takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            var left = T.Col(
                sendRow,
                T.M(T.Text("Choose an installed printer or a COM port, or type a network IP address.", 12.5, T.Faint, false, System.Windows.TextWrapping.Wrap), 0, 6, 0, 14),
                cards);
            grid.Children.Add(T.Scroll(left));
            installCard.Margin = new Thickness(18, 0, 0, 0);
            installCard.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(installCard, 1);
            grid.Children.Add(installCard);
            // Back returns to Welcome and there is no Next button. Page draws the wizard step
            // list, and clearing it right after leaves the sidebar empty on this page, which is
            // outside the step sequence.
            Page(0, "Printer Tools", "Everyday helpers for LorlaTro receipt printers.", grid, () => ShowWelcome());
            stepList.Children.Clear();
        }

        /// <summary>
        /// Lets the user pick a COM port, shows the baud rate read from it, and then writes a new
        /// rate or sends a test receipt. preset is the Send to text handed over from the tools
        /// page.
        /// </summary>
        void ShowSerialSettings(string preset)
        {
            // COM printers from the folder, plus any port on this computer.
            var installed = new List<string>();
            try { installed = Engine.InstalledLorlaTroPrinters(); } catch { }
            var comPorts = new List<Engine.ComInfo>();
            try { comPorts = Engine.FindComPorts(); } catch { }

            var choices = new List<string>();
            foreach (var l in installed)
            {
                var p = l.Split('|');
                // Installed printers on a COM port appear as COMn  –  name, with any trailing
                // colon removed and the port upper-cased; for example, com3: becomes COM3.
                if (p.Length > 1 && p[1].StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                    choices.Add(p[1].TrimEnd(':').ToUpperInvariant() + "  –  " + p[0]);
            }
            // A detected port is added only if no entry already starts with that port followed by
            // a space.
            foreach (var c in comPorts)
                if (!choices.Any(x => x.StartsWith(c.Port + " ", StringComparison.OrdinalIgnoreCase)))
                    choices.Add(c.Port + "  –  " + c.Name);
            // COM1 to COM4 are always offered unless already listed with a name. This keeps the
            // list non-empty, so index 0 below is always valid even when nothing is detected.
            for (int i = 1; i <= 4; i++)
                if (!choices.Any(x => x.StartsWith("COM" + i + " ", StringComparison.OrdinalIgnoreCase)))
                    choices.Add("COM" + i);
            // Sorted by the number after COM. For COM10  –  x, Substring(3) gives 10  –  x and the
            // leading digits read 10, so COM2 sorts before COM10; OrderBy keeps equal numbers in
            // the order they were added.
            choices = choices.OrderBy(x => { int n; int.TryParse(new string(x.Substring(3).TakeWhile(char.IsDigit).ToArray()), out n); return n; }).ToList();

            var portBox = new ComboBox { FontSize = 14, Padding = new Thickness(8, 7, 8, 7) };
            foreach (var c in choices) portBox.Items.Add(c);
            string pre = null;
            // A preset that starts with COM and digits selects that port directly, upper-cased.
            var mm = System.Text.RegularExpressions.Regex.Match(preset ?? "", @"^(COM\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (mm.Success) pre = mm.Groups[1].Value.ToUpperInvariant();
            else
            {
                // Otherwise the preset is looked up as an installed printer name or as an
                // installed port, and that entry's port is used.
                var pi = installed.FirstOrDefault(x => (x.Split('|')[0] == preset) || (x.Split('|').Length > 1 && x.Split('|')[1].TrimEnd(':').Equals(preset, StringComparison.OrdinalIgnoreCase)));
                if (pi != null) pre = pi.Split('|')[1].TrimEnd(':').ToUpperInvariant();
            }
            // An item matches when it equals the port or starts with the port and a space. With no
            // match, the first named item (one containing the dash) is selected, else the first
            // item.
            int sel = pre != null ? choices.FindIndex(x => x.StartsWith(pre + " ") || x == pre) : -1;
            portBox.SelectedIndex = sel >= 0 ? sel : (choices.FindIndex(x => x.Contains("–")) >= 0 ? choices.FindIndex(x => x.Contains("–")) : 0);

            // Pulls COMn out of the selected item or the text; for example, COM3  –  name gives
            // COM3. Text with no COM number is returned unchanged, and Save settings then rejects
            // it.
            Func<string> curPort = () => { var t = (portBox.SelectedItem as string) ?? portBox.Text ?? ""; var m = System.Text.RegularExpressions.Regex.Match(t, @"COM\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase); return m.Success ? m.Value.ToUpperInvariant() : t; };

            // Baud rate the port actually has now
            int nb = 19200;
            var speedHost = new ContentControl { Margin = new Thickness(0, 18, 0, 0) };
            var now = T.Text("", 12.5, T.Sub, false, System.Windows.TextWrapping.Wrap);
            // The baud this computer's port gets on "Save settings"; it shows the rate load reads.
            var nbBox = new ComboBox { FontSize = 14, Padding = new Thickness(8, 7, 8, 7), Width = 125, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // Rates come from EscPos.PrinterBauds with no model. The chosen item is parsed back
            // into nb, which Save settings writes; nb starts at 19200 until a selection or a port
            // read replaces it.
            foreach (var r in EscPos.PrinterBauds(null)) nbBox.Items.Add(r.ToString());
            nbBox.SelectedItem = nb.ToString();
            // nb changes only on a real selection; clearing the selection keeps the last rate.
            nbBox.SelectionChanged += delegate { if (nbBox.SelectedItem != null) nb = int.Parse((string)nbBox.SelectedItem); };
            speedHost.Content = T.Col(T.Text("Baud rate", 12.5, T.Sub, true, System.Windows.TextWrapping.Wrap), T.M(nbBox, 0, 6, 0, 0));

            // The port is taken on the UI thread; the read runs on a worker thread.
            Action load = () => { var cp = curPort(); Task.Run(() =>
            {
                int b;
                // Any read failure counts as 0, which the UI turns into the could-not-read
                // message.
                try { b = Engine.ReadSerial(cp); } catch { b = 0; }
                // Marshalled back to the UI thread because nbBox and the status text belong to it.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A failed read keeps the chosen rate.
                    if (b > 0) { nb = b; nbBox.SelectedItem = b.ToString(); }
                    now.Text = b > 0 ? "This port currently talks at " + b + "." : "Could not read this port now — is the printer on, and the cable connected?";
                }));
            }); };
            // Every port change starts a new read, and one read runs as the page opens.
            portBox.SelectionChanged += delegate { load(); };
            load();

            var apply = T.Button("Save settings", T.Kind.Primary, "\uE73E");
            apply.Click += delegate
            {
                string p = curPort();
                // Only a bare COMn is written. Anything else gets a hint on the status line and no
                // write.
                if (p.Length == 0 || !System.Text.RegularExpressions.Regex.IsMatch(p, @"^COM\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { StatusText.Text = "Enter a port like COM6."; return; }
                // The write runs on a worker thread with the port and the nb rate, and the status
                // and page change go back through the Dispatcher.
                StatusText.Text = "Writing to the printer…";
                // The page returns to ShowTools once the write succeeded; a failure is shown on the
                // status line.
                Task.Run(() => { try { Engine.WriteSerial(p, nb); } catch (Exception ex) { Dispatcher.BeginInvoke((Action)(() => StatusText.Text = ex.Message)); return; }; Dispatcher.BeginInvoke((Action)(() => ShowTools())); });
            };
            var testPrint = T.Button("Test print", T.Kind.Secondary, "\uE749");
            testPrint.Margin = new Thickness(10, 0, 0, 0);
            testPrint.Click += delegate
            {
                string p = curPort();
                // Test print only checks for a non-empty port, so it can try the current rate
                // before saving. The port text is used as both names on the receipt.
                if (p.Length == 0) { StatusText.Text = "Enter a port like COM6."; return; }
                Safe(() => Engine.SendTo(p, EscPos.TestReceipt(null, p, p), "Test"), "Test receipt sent.");
            };

            // PrinterSpeedCard is built from the scans already made, is given ShowDensity to call,
            // and sits above this computer's port card.
            var speedCard = PrinterSpeedCard(installed, comPorts, ShowDensity);
            var leftPanel = T.Col(speedCard,
                T.M(T.Card(T.Col(
                    T.Text("2.  This computer's serial port", 15, T.Ink, true, System.Windows.TextWrapping.Wrap),
                    T.M(T.Text("Windows must use the same baud rate as the printer.", 12.5, T.Sub, false, System.Windows.TextWrapping.Wrap), 0, 2, 0, 14),
                    T.Text("Serial port", 12.5, T.Sub, true, System.Windows.TextWrapping.Wrap),
                    T.M(portBox, 0, 6, 0, 0),
                    T.M(now, 0, 8, 0, 0),
                    speedHost,
                    T.M(T.Row(apply, testPrint), 0, 22, 0, 0)), 22), 0, 14, 0, 0));
            leftPanel.VerticalAlignment = VerticalAlignment.Top;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            var right = T.Col(
                InfoBar("\uE946", "Match the printer", "The baud rate here must be the same as the printer's own baud rate. The printer's self-test page shows it (switch off, hold FEED, switch on).", T.BlueSoft, T.Blue),
                T.M(InfoBar("\uE749", "Gibberish on paper?", "Try another baud rate and press \"Test print\" until the receipt prints clearly. 19200 and 9600 are the most common.", T.OrangeSoft, T.Orange), 0, 10, 0, 0));
            grid.Children.Add(T.Scroll(leftPanel));
            right.Margin = new Thickness(18, 0, 0, 0);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
            // Back returns to the tools page, and the step list is cleared as on the tools page.
            Page(0, "Serial settings", "Change the printer's baud rate, over USB, network or serial cable.", grid, () => ShowTools());
            stepList.Children.Clear();
        }

        /// <summary>
        /// Sets the printer's print density. The user picks a target and a model, the level labels
        /// and factory default come from EscPos.DensityLevels, and the SetDensity bytes go to the
        /// target.
        /// </summary>
        void ShowDensity(string preset)
        {
            var installed = new List<string>();
            try { installed = Engine.InstalledLorlaTroPrinters(); } catch { }
            var usbs = new List<UsbPrinter>();
            try { usbs = Engine.FindUsbPrinters(); } catch { }
            var comPorts = new List<Engine.ComInfo>();
            try { comPorts = Engine.FindComPorts(); } catch { }

            var target = new ComboBox { FontSize = 14, Padding = new Thickness(8, 7, 8, 7), IsEditable = true };
            // USB items start with the port and show the installed name on that port if there is
            // one, else the device description. pickModel relies on that port-plus-space prefix.
            foreach (var u in usbs) target.Items.Add(u.Port + "  –  " + (InstalledOn(u, installed) ?? u.Description) + "  (USB cable)");
            foreach (var p in installed) target.Items.Add(p.Split('|')[0]);
            foreach (var c in comPorts) target.Items.Add(c.Port + "  –  " + c.Name + "  (serial cable)");
            // Default to the folder printer handed over, then the first found.
            if (!string.IsNullOrEmpty(preset) && target.Items.Contains(preset)) target.SelectedItem = preset;
            else if (target.Items.Count > 0) target.SelectedIndex = 0;
            else target.Text = "192.168.1.100";

            var modelBox = new ComboBox { FontSize = 14, Padding = new Thickness(8, 7, 8, 7), Width = 150 };
            // Models are ordered with SortKey, so numbered names sort by value rather than by
            // text.
            foreach (var m in Catalog.Models.OrderBy(x => SortKey(x.Name))) modelBox.Items.Add(m.Name);
            var levelBox = new ComboBox { FontSize = 14, Padding = new Thickness(8, 7, 8, 7), Width = 160 };
            // Printer baud for the serial models; the self-test knows the
            // real value (hold FEED while switching on). 19200 is the factory
            // setting — the printer saves density with its baud rate.
            var baudBox = new ComboBox { FontSize = 14, Padding = new Thickness(8, 7, 8, 7), Width = 125, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // The rates offered are those of the BC-88AC catalog entry.
            foreach (int b in EscPos.PrinterBauds(Catalog.Find("BC-88AC"))) baudBox.Items.Add(b.ToString());
            baudBox.SelectedItem = "19200";
            var baudPanel = T.Col(T.Text("Printer baud rate", 12.5, T.Sub, true, System.Windows.TextWrapping.Wrap), T.M(baudBox, 0, 6, 0, 0));
            baudPanel.Margin = new Thickness(0, 4, 0, 0);
            var baudNote = T.M(T.Text("This printer family saves density together with its serial baud rate. Keep 19200 unless the printer runs on a serial cable at another speed.", 12, T.Faint, false, System.Windows.TextWrapping.Wrap), 0, 10, 0, 0);
            var note = T.M(T.Text("", 12.5, T.Sub, false, System.Windows.TextWrapping.Wrap), 0, 2, 0, 14);
            Action fillLevels = () =>
            {
                // Rebuilds the level list for the selected model; DensityLevels returns the labels
                // and, through def, the index of the factory level.
                var m = Catalog.Find(modelBox.SelectedItem as string);
                int def;
                var labels = EscPos.DensityLevels(m, out def);
                levelBox.Items.Clear();
                foreach (var l in labels) levelBox.Items.Add(l);
                // The last label is preselected, not the factory one.
                levelBox.SelectedIndex = labels.Length - 1;
                // The baud controls are shown only for models in group TypeB.
                var withBaud = m != null && m.GroupId == "TypeB";
                baudPanel.Visibility = withBaud ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                baudNote.Visibility = baudPanel.Visibility;
                // For example, four labels with def 1 give "4 levels for this printer. Factory
                // setting: " followed by the trimmed second label.
                note.Text = labels.Length + " levels for this printer. Factory setting: " + labels[def].Trim() + ".";
            };
            modelBox.SelectionChanged += delegate { fillLevels(); };
            // Keep the model box in step with the chosen printer:
            // use its detected model, else the first model of its group.
            Action pickModel = () =>
            {
                var tx = ((target.SelectedItem as string) ?? target.Text ?? "");
                // A target that starts with a found USB port and a space is treated as that USB
                // printer.
                var usb = usbs.FirstOrDefault(x => tx.StartsWith(x.Port + " "));
                var inst = usb != null ? InstalledOn(usb, installed) : null;
                var m = inst != null ? InstalledModel(inst, installed, usb) : null;
                // Fallback order for a USB target: the model of the installed printer on that
                // port, then the detected model, then the first model of its family.
                if (m == null && usb != null) m = usb.Detected ?? (usb.Family != null ? Catalog.FamilyModels(usb.Family).First() : null);
                // For other targets: a catalog model whose display name equals the text, then
                // ModelForTarget, then the wizard's current model, then BC-85AC.
                if (m == null) m = Catalog.Models.FirstOrDefault(x => x.DisplayName == tx) ?? ModelForTarget(tx, installed) ?? model ?? Catalog.Find("BC-85AC");
                modelBox.SelectedItem = m.Name;
            };
            // Deferred through the Dispatcher so pickModel runs after this selection change has
            // been handled, not inside it.
            target.SelectionChanged += delegate { Dispatcher.BeginInvoke((Action)pickModel); };
            // Setting the model box fires fillLevels through its SelectionChanged handler. The
            // explicit call that follows fills the levels even when the selection did not change.
            pickModel();
            fillLevels();
            Func<string> tgt = () => ((target.SelectedItem as string) ?? target.Text ?? "").Trim();

            var apply = T.Button("Set print density", T.Kind.Primary, "\uE73E");
            apply.Click += delegate
            {
                var t = tgt();
                var m = Catalog.Find(modelBox.SelectedItem as string);
                int lvl = levelBox.SelectedIndex;
                // A missing or non-numeric baud item leaves baud at 0 after TryParse.
                int baud; int.TryParse(baudBox.SelectedItem as string, out baud);
                // Without a model, a level and a target nothing is sent and nothing is shown.
                if (m == null || lvl < 0 || t.Length == 0) return;
                var cmd = EscPos.SetDensity(m, lvl, baud);
                string txt = (levelBox.SelectedItem as string ?? "").Trim();
                Safe(() => Engine.SendTo(t, cmd, "Settings"), "Print density set to " + txt + ". Switch the printer off and on, then print a test receipt.");
            };
            var testPrint = T.Button("Test print", T.Kind.Secondary, "\uE749");
            testPrint.Margin = new Thickness(10, 0, 0, 0);
            // Unlike the tools page, this test receipt is given the chosen model.
            testPrint.Click += delegate { var t = tgt(); var pm = Catalog.Find(modelBox.SelectedItem as string); Safe(() => Engine.SendTo(t, EscPos.TestReceipt(pm, t, t), "Test"), "Test receipt sent."); };

            var left = T.Card(T.Col(
                T.Text("Printer", 12.5, T.Sub, true, System.Windows.TextWrapping.Wrap),
                T.M(target, 0, 6, 0, 14),
                T.Row(
                    T.Col(T.Text("Printer model", 12.5, T.Sub, true, System.Windows.TextWrapping.Wrap), T.M(modelBox, 0, 6, 0, 0)),
                    T.M(T.Col(T.Text("Density", 12.5, T.Sub, true, System.Windows.TextWrapping.Wrap), T.M(levelBox, 0, 6, 0, 0)), 18, 0, 0, 0)),
                note,
                baudPanel,
                baudNote,
                T.M(T.Row(apply, testPrint), 0, 16, 0, 0)), 22);
            left.VerticalAlignment = VerticalAlignment.Top;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            var right = T.Col(
                InfoBar("\uE946", "Darker print", "Higher levels print darker and sharper. Very high levels use the print head harder; choose the lowest level that looks good.", T.BlueSoft, T.Blue),
                T.M(InfoBar("\uE749", "Saved in the printer", "The setting stays in the printer for every program and computer. Restart the printer after changing it.", T.GreenSoft, T.Green), 0, 10, 0, 0));
            grid.Children.Add(T.Scroll(left));
            right.Margin = new Thickness(18, 0, 0, 0);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
            // Back returns to the tools page.
            Page(0, "Print density", "Make the print darker or lighter. Works over USB, network or serial cable.", grid, () => ShowTools());
            stepList.Children.Clear();
        }
    }
}
