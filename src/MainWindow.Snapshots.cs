using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LorlaTro.Setup
{
    public partial class MainWindow : Window
    {
        private async Task RunSnapshots()
        {
            Func<string, Task> snap = Snapshot;
            // Creates the snapshot folder up front; the call does nothing if the folder already
            // exists.
            Directory.CreateDirectory(SnapDir);

            // 1. Welcome: only what the shop owner should see
            await snap("1-welcome");

            // 1b. Several USB printers are plugged in, one of them already installed.
            //     Printers carry their family badge (USB 2.0 = TypeA, USB-C = TypeC).
            snapFakeUsb = new List<UsbPrinter> {
                new UsbPrinter { Port = "USB001", Present = true, Detected = Catalog.Find("BC-88AC") },
                new UsbPrinter { Port = "USB002", Present = true, Family = "TypeC" },
                new UsbPrinter { Port = "USB004", Present = true, Family = "TypeC" },
                new UsbPrinter { Port = "USB003", Present = true },
            };
            // Each installed entry is "name|port|driver". Here the installed printer sits on
            // USB002, so the welcome screen shows one installed printer among three that are not.
            snapFakeInstalled = new List<string> { "LorlaTro BC-99AC|USB002|LorlaTro Receipt 80-C" };
            ShowWelcome();
            await snap("1b-welcome-multi");

            // 1c. The printer already works
            snapFakeUsb = new List<UsbPrinter> {
                new UsbPrinter { Port = "USB001", Present = true, Detected = Catalog.Find("BC-88AC") },
            };
            snapFakeInstalled = new List<string> { "LorlaTro BC-88AC|USB001|LorlaTro Receipt 80-B" };
            ShowWelcome();
            await snap("1c-welcome-installed");
            // Cleared after use so that later screens do not keep showing the sample printers.
            snapFakeUsb = null;
            snapFakeInstalled = null;

            // 2. Model choice (USB mode is active after the welcome)
            mode = Mode.Usb;
            ShowModels();
            await snap("2-models");

            // 3-5. Connection choices for each model
            if (model == null) model = Catalog.Find("BC-85AC");
            ShowConnect();
            await snap("3-connect-usb");
            mode = Mode.Lan;
            ShowConnect();
            await snap("4-connect-lan");
            mode = Mode.Com;
            ShowConnect();
            await snap("5-connect-com");

            // 6. Success
            last = new InstallResult { Ok = true, PrinterName = model.DisplayName, PortName = "USB001", DriverName = Catalog.DriverNameFor(model) };
            ShowDone();
            await snap("6-done");

            // 7. Error
            last = new InstallResult { Ok = false, Error = "The printer at 192.168.1.100 is not answering. Check the network cable and that the printer is switched on." };
            ShowDone();
            await snap("7-failed");

            // 8. Service tools
            ShowTools();
            await snap("8-tools");
            ShowIpChange("192.168.1.100", null);
            await snap("9-ipchange");
            ShowSerialSettings("COM1");
            await snap("10-serial");
            ShowDensity(null);
            await snap("11-density");

            // 12. "Setting network printer" with the waiting block
            Page(2, "Network setup", "LorlaTro BC-85AC on USB001 – keep the USB cable and the network cable connected.",
                T.Card(T.Col(WaitForPrinter("192.168.18.201", 75,
                    () => { (System.Windows.Application.Current as App).TelemetryClick("ip not reachable"); },
                    () => { (System.Windows.Application.Current as App).TelemetryClick("wait cancelled"); })),
                26), null, null, null, true);
            // The wait block is built by WaitForPrinter; this delay lets it run for a while before
            // the snapshot, so the picture shows a block already in progress rather than its first
            // frame.
            await Task.Delay(11500);
            await snap("12-wait");

            // web-01: connected but not installed
            snapFakeUsb = new List<UsbPrinter> { new UsbPrinter { Port = "USB001", Present = true, Detected = Catalog.Find("BC-88AC") } };
            // An empty list, not null: no printer is installed, as opposed to clearing the sample
            // data.
            snapFakeInstalled = new List<string>();
            ShowWelcome();
            await snap("web-01-welcome-detected");

            // web-02: connected USB printer without a detected model
            snapFakeUsb = new List<UsbPrinter> { new UsbPrinter { Port = "USB001", Present = true, Family = "TypeA" } };
            ShowWelcome();
            await snap("web-02-welcome-choose-model");

            // web-03: two printers plugged in
            snapFakeUsb = new List<UsbPrinter> {
                new UsbPrinter { Port = "USB001", Present = true, Detected = Catalog.Find("BC-88AC") },
                new UsbPrinter { Port = "USB002", Present = true, Family = "TypeC" },
            };
            ShowWelcome();
            await snap("web-03-welcome-two-printers");
            // Cleared again before the catalog screens, so real detection applies from here on.
            snapFakeUsb = null;
            snapFakeInstalled = null;

            // web-04/05: choose BC-85AC in the catalog, then the installing screen with the install steps
            model = null;
            mode = Mode.Usb;
            ShowModels();
            await snap("web-04-models");
            // Set before SnapSteps because the steps screen and the later done page name this
            // model.
            model = Catalog.Find("BC-85AC");
            SnapSteps("Installing…", "Please wait, this takes less than a minute. Do not unplug the printer.",
                new[] { "Prepare driver files", "Install printer driver", "Use USB port USB001", "Add printer to Windows", "Print test receipt" }, 3, null);
            await snap("web-05-installing");

            // web-06: done with the exact printer name
            last = new InstallResult { Ok = true, PrinterName = "LorlaTro BC-85AC", PortName = "USB001", DriverName = "LorlaTro BC-85AC" };
            ShowDone();
            await snap("web-06-done-usb");

            // web-07: the network screen with an IP prefilled
            mode = Mode.Lan;
            ip = "192.168.1.100";
            ShowConnect();
            await snap("web-07-network");

            // web-08: installing over the network: the step list plus the wait block
            model = Catalog.Find("BC-88AC");
            SnapSteps("Network setup", "LorlaTro BC-88AC on USB001 – keep the USB cable and the network cable connected.",
                new[] { "Find a free IP in your network", "Send network settings over USB", "Wait for the printer on the network", "Install the printer" }, 2,
                WaitForPrinter("192.168.1.200", 75, () => { (Application.Current as App).TelemetryClick("ip not reachable"); }, () => { (Application.Current as App).TelemetryClick("wait cancelled"); }));
            // Same 11.5 s pause as the earlier wait screen, so both network wait snapshots show
            // the block at a comparable point.
            await Task.Delay(11500);
            await snap("web-08-network-one-click");

            // web-09: change IP screen with the 192.168.1.100 suggestion
            ShowIpChange("192.168.1.100", null);
            await snap("web-09-change-ip");

            // web-10: done from network
            last = new InstallResult { Ok = true, PrinterName = "LorlaTro BC-88AC", PortName = "IP_192.168.1.200", DriverName = "LorlaTro BC-88AC" };
            ShowDone();
            await snap("web-10-done-network");

            // web-11: the WiFi setup screen
            model = Catalog.Models.First(m => m.DisplayName.Contains("WiFi"));
            // Kept on only for the two WiFi snapshots and switched off after web-12.
            snapWifi = true;
            ShowWifiSetup(new UsbPrinter { Port = "USB001", Present = true, Family = "TypeA" });
            await snap("web-11-wifi-setup");

            // web-12: after sending, the printer joins the WiFi; the wait block runs at a 90 s budget
            SnapSteps("WiFi setup", "LorlaTro BC-85AC WiFi on USB001 – keep the USB cable connected.", new[] { "Find a free IP in your network", "Send WiFi settings over USB", "Wait for the printer on your WiFi", "Install the printer" }, 2,
                WaitForPrinter("192.168.1.201", 90,
                    () => { (Application.Current as App).TelemetryClick("ip not reachable"); },
                    () => { (Application.Current as App).TelemetryClick("wait cancelled"); }));
            // Shorter pause than the network waits: this snapshot is meant to catch the WiFi join
            // early in its 90 s budget.
            await Task.Delay(3500);
            await snap("web-12-wifi-joining");
            // Reset before the Bluetooth screens so they are not drawn in WiFi mode.
            snapWifi = false;

            // web-13: Bluetooth setup while the new Bluetooth settings are saved over USB
            model = Catalog.Find("BCP80B");
            SnapSteps("Bluetooth setup", "LorlaTro BCP80B on USB001 – keep the USB cable connected for now.",
                new[] { "Set Bluetooth name and PIN over USB", "Find the printer over Bluetooth", "Pair with the new PIN and install" }, 0,
                WaitForSeconds(25, "Saving the Bluetooth settings in the printer …"));
            // Lets the 25 s Bluetooth save countdown from WaitForSeconds advance a few seconds
            // before the snapshot.
            await Task.Delay(4500);
            await snap("web-13-bluetooth-one-click");

            // web-14: Bluetooth "Connect the printer" screen.
            mode = Mode.Bt;
            // Cleared so the connect screen shows no port picked yet.
            com = null;
            ShowConnect();
            await snap("web-14-bluetooth-connect");

            // web-15: done page after a Bluetooth install.
            last = new InstallResult { Ok = true, PrinterName = "LorlaTro BCP80B Bluetooth", PortName = "COM5:", DriverName = "LorlaTro BCP80B" };
            ShowDone();
            await snap("web-15-done-bluetooth");

            // web-16: serial port connect screen.
            mode = Mode.Com;
            // Cleared again so the serial screen starts without a picked port left over from the
            // Bluetooth screen.
            com = null;
            ShowConnect();
            await snap("web-16-serial");

            // web-17: the service tools list.
            ShowTools();
            await snap("web-17-tools");

            // web-18: print quality screen.
            ShowDensity(null);
            await snap("web-18-density");

            // web-19: serial baud setup.
            ShowSerialSettings("COM1");
            await snap("web-19-baud");

            // Closes the window once the last snapshot is saved; this run is meant only to capture
            // the screens.
            Close();
        }
    }
}
