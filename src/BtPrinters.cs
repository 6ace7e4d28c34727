/*
 * Finds nearby Bluetooth devices through the Windows Bluetooth API, pairs with a chosen one and
 * returns the serial COM port Windows gives it. Scan turns one inquiry into BtDevice records.
 * Connect tries a list of PINs, turns on the serial port service and then polls ComFor. ComFor
 * reads the port name from the registry and checks through Cfg that the device node is present.
 * Each step writes to Log, and failures the user must act on are thrown as exceptions with
 * readable messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LorlaTro.Setup
{
    public class BtDevice
    {
        /// <summary>
        /// The 48-bit radio address sits in the low six bytes. Mac and Hex both format it, and
        /// ComFor matches registry key names against its 12-digit hex form.
        /// </summary>
        public ulong Address;
        public string Name; // as the printer announced itself, if it did
        public uint Cod;    // class of device
        public bool Paired;

        // windows writes bluetooth MACs least-significant-byte first
        public string Mac { get { return string.Join(":", Enumerable.Range(0, 6).Select(i => (Address >> (8 * (5 - i)) & 0xFF).ToString("X2"))); } }
        public string Hex { get { return Address.ToString("X12"); } }

        // major class imaging (0x06) with the printer minor class bit (0x80)
        public bool IsPrinter { get { return ((Cod >> 8) & 0x1F) == 0x06 && (Cod & 0x80) != 0; } }
    }

    // finds a printer over bluetooth, pairs with it using its pin, then waits
    // for windows to bring up the com port the printer will sit behind
    public static class BtPrinters
    {
        /// <summary>
        /// Service class id of the serial port profile. It is passed to BluetoothSetServiceState so
        /// Windows creates the virtual COM port, and ComFor looks for its prefix under BTHENUM.
        /// </summary>
        static Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");

        /// <summary>
        /// Field order and types mirror the native search record, which is passed by reference, and
        /// dwSize must hold its marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SearchParams
        {
            public uint dwSize;
            public int fReturnAuthenticated, fReturnRemembered, fReturnUnknown, fReturnConnected, fIssueInquiry;
            public byte cTimeoutMultiplier;
            public IntPtr hRadio;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SystemTime { public ushort Year, Month, Day, Hour, Minute, Second, Milliseconds, Reserved; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DeviceInfo
        {
            public uint dwSize;
            public ulong Address;
            public uint Cod;
            public int fConnected, fRemembered, fAuthenticated;
            public SystemTime stLastSeen, stLastUsed;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
            public string Name;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RadioParams { public uint dwSize; }

        [DllImport("bthprops.cpl", SetLastError = true)]
        static extern IntPtr BluetoothFindFirstDevice(ref SearchParams p, ref DeviceInfo d);
        [DllImport("bthprops.cpl", SetLastError = true)]
        static extern bool BluetoothFindNextDevice(IntPtr h, ref DeviceInfo d);
        [DllImport("bthprops.cpl")]
        static extern bool BluetoothFindDeviceClose(IntPtr h);
        [DllImport("bthprops.cpl", SetLastError = true)]
        static extern IntPtr BluetoothFindFirstRadio(ref RadioParams p, out IntPtr radio);
        [DllImport("bthprops.cpl")]
        static extern bool BluetoothFindRadioClose(IntPtr h);
        [DllImport("bthprops.cpl", CharSet = CharSet.Unicode)]
        static extern uint BluetoothAuthenticateDevice(IntPtr hwnd, IntPtr radio, ref DeviceInfo d, string pin, uint pinLen);
        [DllImport("bthprops.cpl")]
        static extern uint BluetoothSetServiceState(IntPtr radio, ref DeviceInfo d, ref Guid service, uint flags);
        [DllImport("bthprops.cpl")]
        static extern uint BluetoothRemoveDevice(ref ulong address);
        [DllImport("kernel32")]
        static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// True when the first radio lookup returns a handle. The radio handle and the search
        /// handle are both closed first. Any exception, such as the Bluetooth library failing to
        /// load, counts as no radio.
        /// </summary>
        public static bool HasRadio
        {
            get
            {
                try
                {
                    var p = new RadioParams { dwSize = (uint)Marshal.SizeOf(typeof(RadioParams)) };
                    IntPtr radio;
                    var h = BluetoothFindFirstRadio(ref p, out radio);
                    if (h == IntPtr.Zero) return false;
                    CloseHandle(radio);
                    BluetoothFindRadioClose(h);
                    return true;
                }
                catch { return false; }
            }
        }

        public static List<BtDevice> Scan(int seconds)
        {
            var list = new List<BtDevice>();
            // The search waits in units of 1.28 seconds, so seconds*100/128 converts the request,
            // clamped to 1..48 units. For example, 10 seconds gives 7 units, about 9 seconds, and
            // 0 seconds still gives 1 unit.
            var p = new SearchParams
            {
                dwSize = (uint)Marshal.SizeOf(typeof(SearchParams)),
                fReturnAuthenticated = 1, fReturnRemembered = 1, fReturnUnknown = 1,
                fReturnConnected = 1, fIssueInquiry = 1,
                cTimeoutMultiplier = (byte)Math.Max(1, Math.Min(48, seconds * 100 / 128))
            };
            var d = new DeviceInfo { dwSize = (uint)Marshal.SizeOf(typeof(DeviceInfo)) };
            var h = BluetoothFindFirstDevice(ref p, ref d);
            // No handle means nothing was found or the search failed; the Win32 error is logged
            // and the empty list is returned.
            if (h == IntPtr.Zero)
            {
                Log.Write("bluetooth scan: nothing ({0})", Marshal.GetLastWin32Error());
                return list;
            }
            do
            {
                // One device can be reported more than once, so only the first record for an
                // address is kept.
                if (!list.Any(x => x.Address == d.Address))
                    list.Add(new BtDevice
                    {
                        Address = d.Address,
                        Name = (d.Name ?? "").Trim(),
                        Cod = d.Cod,
                        Paired = d.fAuthenticated != 0
                    });
                // The next call writes into the same record, so its size field is set again before
                // every call.
                d.dwSize = (uint)Marshal.SizeOf(typeof(DeviceInfo));
            } while (BluetoothFindNextDevice(h, ref d));
            BluetoothFindDeviceClose(h);
            foreach (var x in list)
                Log.Write("bluetooth {0} cod {1:X6} '{2}'{3}", x.Mac, x.Cod, x.Name, x.Paired ? " paired" : "");
            // OrderByDescending on a bool puts true first: printers by class of device come first,
            // then each part is ordered by name, with a missing name sorting as an empty string.
            return list.OrderByDescending(x => x.IsPrinter).ThenBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Only the address and name are filled in; this is the record the pairing and service
        /// calls receive.
        /// </summary>
        static DeviceInfo Info(BtDevice b)
        {
            return new DeviceInfo { dwSize = (uint)Marshal.SizeOf(typeof(DeviceInfo)), Address = b.Address, Name = b.Name ?? "" };
        }

        // returns the com port the printer can be reached on
        public static string Connect(BtDevice b, string pin, Action<string> status, bool onlyThisPin = false)
        {
            var d = Info(b);
            var existing = ComFor(b.Address);
            // An already paired device that already has a present COM port is returned at once,
            // with no pairing or service change.
            if (b.Paired && existing != null)
            {
                Log.Write("bluetooth {0} already paired on {1}", b.Mac, existing);
                return existing;
            }
            // A paired device without a port skips pairing and only has its serial service turned
            // on and polled below.
            if (!b.Paired)
            {
                if (status != null) status("Pairing with the printer …");
                // PIN order is the given PIN first, then 1234 and 0000 unless onlyThisPin is set,
                // with no repeats. With onlyThisPin and no PIN the list is empty, so the loop
                // never runs. The starting value of e is neither 0 nor 183, so the check below
                // throws.
                var pins = new List<string>();
                if (!string.IsNullOrEmpty(pin)) pins.Add(pin);
                if (!onlyThisPin)
                    foreach (var t in new[] { "1234", "0000" })
                        if (!pins.Contains(t)) pins.Add(t);
                uint e = 0x57;
                foreach (var t in pins)
                {
                    e = BluetoothAuthenticateDevice(IntPtr.Zero, IntPtr.Zero, ref d, t, (uint)t.Length);
                    Log.Write("bluetooth pair {0}: result {1}", b.Mac, e);
                    if (e == 0 || e == 183) break; // paired, or already paired
                }
                if (e != 0 && e != 183)
                    throw new Exception("Pairing failed. Check the printer's Bluetooth PIN (factory: 1234) and that the printer is switched on and close to this computer.");
            }
            if (status != null) status("Creating the printer's COM port …");
            // The result is only logged. The polling below decides whether Connect succeeds.
            var r = BluetoothSetServiceState(IntPtr.Zero, ref d, ref SerialPort, 1);
            Log.Write("bluetooth {0}: serial port service {1}", b.Mac, r);
            // Polls once a second for up to 40 seconds, about 40 lookups, and returns as soon as
            // ComFor finds a present port.
            var deadline = DateTime.Now.AddSeconds(40);
            while (DateTime.Now < deadline)
            {
                var c = ComFor(b.Address);
                if (c != null)
                {
                    Log.Write("bluetooth {0} -> {1}", b.Mac, c);
                    return c;
                }
                System.Threading.Thread.Sleep(1000);
            }
            throw new Exception("Windows did not create a COM port for the Bluetooth printer. Switch the printer off and on, then try again.");
        }

        // the serial profile device lives under
        //   SYSTEM\CurrentControlSet\Enum\BTHENUM\{00001101-…}\<name holding the address>
        // with PortName under Device Parameters once windows has arranged a port
        public static string ComFor(ulong address)
        {
            // Key names are searched for the upper-cased twelve-digit address. For example,
            // address 0x0011223344AA is looked for as 0011223344AA anywhere in a device key name.
            var hex = address.ToString("X12");
            try
            {
                using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM"))
                {
                    if (root == null) return null;
                    // Only profile keys whose name starts with the serial port service id are
                    // searched, and the first present match with a port name wins.
                    foreach (var prof in root.GetSubKeyNames().Where(n => n.StartsWith("{00001101-", StringComparison.OrdinalIgnoreCase)))
                        using (var p = root.OpenSubKey(prof))
                        {
                            foreach (var dev in p.GetSubKeyNames().Where(n => n.ToUpperInvariant().Contains(hex)))
                                using (var k = p.OpenSubKey(dev + @"\Device Parameters"))
                                {
                                    var port = k != null ? k.GetValue("PortName") as string : null;
                                    // A stale node of an earlier pairing is passed over.
                                    if (string.IsNullOrEmpty(port) || !Cfg.IsPresent(@"BTHENUM\" + prof + @"\" + dev)) continue;
                                    return port;
                                }
                        }
                }
            }
            catch (Exception ex) { Log.Write("bluetooth com lookup: " + ex.Message); }
            return null;
        }
    }
}
