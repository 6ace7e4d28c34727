/*
 * Handles the Windows side of setting up a receipt printer. It finds candidate USB, serial and
 * network connections, installs a Unidrv driver from Drivers.zip, creates the port and printer
 * queue, and sends raw bytes to a printer. Install runs DriverFiles, InstallDriver, MakePort and
 * MakePrinter in that order, then the optional default setting and test print. It reports each
 * stage through its callback and turns any exception into an InstallResult. Discovery reads the
 * registry, checks presence through Cfg and recognises models through Catalog. Failed spooler,
 * port monitor and serial calls become exceptions carrying the Win32 error text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LorlaTro.Setup
{
    /// <summary>
    /// One USB printer port found by FindUsbPrinters; it can belong to a device that is only
    /// remembered and not plugged in.
    /// </summary>
    public class UsbPrinter
    {
        public string Port;         // USB001
        public string Description;  // LorlaTro BC-85AC
        public string DeviceId;     // USB\VID_0416&PID_5011\46D7DEA6600000
        /// <summary>
        /// Registry id text of the USB device and of its print child when there is one, joined with
        /// spaces, as given to Catalog.Detect.
        /// </summary>
        public string Ids;
        public bool Present;        // device node exists (plugged in, not merely remembered)
        public PrinterModel Detected;
        public string Family;       // groupId matched on the instance path alone

        /// <summary>
        /// A detected model's group wins, and the family found on the instance paths is the
        /// fallback; if both are null, the result is null.
        /// </summary>
        public string GroupId { get { return Detected != null ? Detected.GroupId : Family; } }

        public string VidPid
        {
            get
            {
                if (DeviceId == null) return "";
                // For example, USB\VID_0416&PID_5011\46D7DEA6600000 gives 0416:5011; an id without
                // both parts gives an empty string.
                var m = Regex.Match(DeviceId, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                return m.Success ? (m.Groups[1].Value + ":" + m.Groups[2].Value).ToUpperInvariant() : "";
            }
        }

        public override string ToString() { return Port + "  " + Description; }
    }

    public class InstallRequest
    {
        public PrinterModel Model;
        public string UsbPort;      // e.g. USB001
        public string Ip;           // TCP/IP mode
        public string ComPort;      // Serial mode
        public int TcpPort = 9100;
        /// <summary>
        /// MakePort writes these into the COM port's default settings through SetSerial.
        /// </summary>
        public int Baud = 19200;
        public bool HardwareFlow = true;
        public bool SetDefault = true;
        public bool PrintTest = true;
        /// <summary>
        /// Null means the model's display name is used.
        /// </summary>
        public string PrinterName;  // what Windows will call it
    }

    public class InstallResult
    {
        public bool Ok;
        public string PrinterName;
        public string PortName;
        public string DriverName;
        public string Error;
    }

    public static class Log
    {
        /// <summary>
        /// The log lives in the machine-wide application data folder rather than a per-user one.
        /// </summary>
        public static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorlaTro");
        public static string FilePath { get { return Path.Combine(Dir, "install.log"); } }
        /// <summary>
        /// Raised with each message, without the timestamp, after the file write is tried, even
        /// when that write failed.
        /// </summary>
        public static event Action<string> Line;

        public static void Write(string fmt, params object[] args)
        {
            // Without arguments the text skips string.Format, so messages containing braces, such
            // as exception text, are written unchanged.
            var s = args.Length > 0 ? string.Format(fmt, args) : fmt;
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss  ") + s + Environment.NewLine);
            }
            catch { }
            // Copying the handler first keeps a subscriber that leaves between the check and the
            // call from causing a null call.
            var h = Line;
            if (h != null) h(s);
        }
    }

    public static class Cfg
    {
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int CM_Locate_DevNodeW(out uint inst, string id, uint flags);

        /// <summary>
        /// True only when the lookup returns zero, meaning success; a library that fails to load,
        /// or any other exception, counts as absent.
        /// </summary>
        public static bool IsPresent(string instanceId)
        {
            // CM_LOCATE_DEVNODE_NORMAL finds only nodes that exist now
            try { uint inst; return CM_Locate_DevNodeW(out inst, instanceId, 0) == 0; }
            catch { return false; }
        }
    }

    public static class Engine
    {
        public class ComInfo { public string Port; public string Name; }
        public class NetInfo { public string Ip; public string Prefix; public string Mask; public string Gateway; }

        /// <summary>
        /// Expected beside the program; DriverFiles reads each group's files from it.
        /// </summary>
        public static string DriversZip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Drivers.zip");
        // as InstallRequest.TcpPort
        const int RawPort = 9100;
        const string Winspool = "winspool.drv";

        /// <summary>
        /// Field order must match the native level 2 printer record exactly: EnumAll steps through
        /// returned arrays by this struct's marshalled size, and AddPrinter reads it by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PrinterInfo2
        {
            public string Server, Name, Share, Port, Driver, Comment, Location;
            public IntPtr DevMode;
            public string SepFile, Processor, Datatype, Parameters;
            public IntPtr Security;
            public uint Attributes, Priority, DefPriority, Start, Until, Status, Jobs, Ppm;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PortInfo1 { public string Name; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PrinterDefaults { public string Datatype; public IntPtr DevMode; public uint Access; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DocInfo1 { public string Doc, Output, Datatype; }
        /// <summary>
        /// Dependent holds null-separated full paths, built in InstallDriver.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DriverInfo3 { public uint Version; public string Name, Env, DriverPath, DataFile, ConfigFile, Help, Dependent, Monitor, Datatype; }
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr b, uint cb, out uint need, out uint n);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumPorts(string name, uint level, IntPtr b, uint cb, out uint need, out uint n);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string name, out IntPtr h, ref PrinterDefaults d);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ClosePrinter(IntPtr h);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint StartDocPrinter(IntPtr h, uint level, ref DocInfo1 d);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr h);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WritePrinter(IntPtr h, byte[] b, uint cb, out uint done);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr h);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr h);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool DeletePrinter(IntPtr h);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr AddPrinter(string server, uint level, ref PrinterInfo2 p);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool AddPrinterDriverEx(string server, uint level, ref DriverInfo3 d, uint flags);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetPrinterDriverDirectory(string server, string env, uint level, StringBuilder b, uint cb, out uint need);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDefaultPrinter(string name);
        [DllImport(Winspool, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool XcvData(IntPtr h, string cmd, byte[] b, uint cb, byte[] o, uint cbo, out uint need, out uint status);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetDefaultCommConfig(string port, byte[] cc, ref uint size);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDefaultCommConfig(string port, byte[] cc, uint size);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec, uint how, uint flags, IntPtr tpl);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WriteFile(SafeFileHandle h, byte[] b, uint cb, out uint done, IntPtr ov);

        /// <summary>
        /// Reads the last Win32 error at the moment it is called, so it must come straight after
        /// the failing call, before another native call can change that error.
        /// </summary>
        static Exception Fail(string msg)
        {
            return new Exception(msg + " (" + new Win32Exception(Marshal.GetLastWin32Error()).Message + ")");
        }

        /// <summary>
        /// Lets EnumAll run the same two-call pattern, size first and then fill, for both
        /// EnumPrinters and EnumPorts.
        /// </summary>
        delegate bool EnumCall(IntPtr buf, uint cb, out uint need, out uint count);

        static List<T> EnumAll<T>(EnumCall call, string err)
        {
            var l = new List<T>();
            uint need, n;
            // The first call asks for the size.
            if (!call(IntPtr.Zero, 0, out need, out n) && need == 0) throw Fail(err);
            // A failing first call that reports a size is the normal answer to an empty buffer;
            // failing with no size throws. A zero size means there is nothing to list.
            if (need == 0) return l;
            // One unmanaged buffer holds the records and the strings they point to. Each record is
            // copied into managed structs and strings before the buffer is freed, so nothing in
            // the list points into it.
            var buf = Marshal.AllocHGlobal((int)need);
            try
            {
                if (!call(buf, need, out need, out n)) throw Fail(err);
                // Records sit back to back, so record i starts at i times the struct size; the
                // count comes from the second call.
                for (int i = 0; i < n; i++)
                    l.Add((T)Marshal.PtrToStructure(buf + i * Marshal.SizeOf(typeof(T)), typeof(T)));
            }
            finally { Marshal.FreeHGlobal(buf); }
            return l;
        }

        static List<PrinterInfo2> Printers()
        {
            // PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS
            return EnumAll<PrinterInfo2>((IntPtr b, uint cb, out uint need, out uint n) => EnumPrinters(6, null, 2, b, cb, out need, out n),
                "Windows could not list the printers. Is the Print Spooler service running?");
        }

        /// <summary>
        /// Each caller picks the access mask: 8 to print, 0xF000C to delete, 1 for a port monitor.
        /// A failed open throws with the caller's message.
        /// </summary>
        static IntPtr Open(string name, uint access, string err)
        {
            IntPtr h;
            var d = new PrinterDefaults { Access = access };
            if (!OpenPrinter(name, out h, ref d)) throw Fail(err);
            return h;
        }

        /// <summary>
        /// Lists installed queues whose driver maps to a catalog model, each as name|port|driver.
        /// In this catalog that means a driver named after a model or after a group.
        /// </summary>
        public static List<string> InstalledLorlaTroPrinters()
        {
            return Printers().Where(p => Catalog.ModelForDriver(p.Driver) != null).Select(p => p.Name + "|" + p.Port + "|" + p.Driver).ToList();
        }

        /// <summary>
        /// Each SERIALCOMM value maps a device name to a COM name; the device name alone decides
        /// the label shown.
        /// </summary>
        public static List<ComInfo> FindComPorts()
        {
            var l = new List<ComInfo>();
            using (var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
                if (k != null)
                    foreach (var n in k.GetValueNames())
                    {
                        var port = k.GetValue(n) as string;
                        if (port == null) continue;
                        // \Device\BthModem0, \Device\Serial0, \Device\VCP0 …
                        var d = n.ToUpperInvariant();
                        var name = d.Contains("BTH") ? "Bluetooth" : Regex.IsMatch(d, @"\\SERIAL\d") ? "Communications Port" : "USB serial";
                        l.Add(new ComInfo { Port = port, Name = name });
                    }
            // Sorting by the first number in the port name puts COM3 before COM10, which a plain
            // string sort would reverse. A name without digits sorts as 0.
            return l.OrderBy(c => { int n; int.TryParse(Regex.Match(c.Port, @"\d+").Value, out n); return n; }).ToList();
        }

        // port, description, USB instance, interface key of each USB printer port
        static List<string[]> UsbPorts()
        {
            // Each entry holds the port name, its description, the USB instance id and the
            // interface key name, in that index order; FindUsbPrinters and SendTo read them by
            // index.
            var l = new List<string[]>();
            using (var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}"))
                if (root != null)
                    foreach (var n in root.GetSubKeyNames())
                        using (var k = root.OpenSubKey(n))
                        using (var p = k.OpenSubKey(@"#\Device Parameters"))
                        {
                            var num = p != null ? p.GetValue("Port Number") : null;
                            // Interface keys without a numeric port number are skipped, and so are
                            // keys not in the ##?# form that the fallback below cuts.
                            if (!(num is int) || !n.StartsWith("##?#")) continue;
                            // When the stored instance id is missing or is not a USB one, it is
                            // rebuilt from the key name: the ##?# prefix and the trailing
                            // interface id are dropped. For example,
                            // ##?#USB#VID_0416&PID_5011#46D7DEA6600000#{…} gives
                            // USB\VID_0416&PID_5011\46D7DEA6600000.
                            var inst = k.GetValue("DeviceInstance") as string ?? "";
                            // the key name: ##?#USB#VID_…&PID_…#serial#{guid}
                            if (!inst.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
                                inst = n.Substring(4, n.LastIndexOf('#') - 4).Replace('#', '\\');
                            // Port number 1 becomes USB001. The fixed three digits make the string
                            // sort below match numeric order up to 999.
                            l.Add(new[] { "USB" + ((int)num).ToString("000"), p.GetValue("Port Description") as string ?? "", inst, n });
                        }
            return l.OrderBy(u => u[0]).ToList();
        }

        /// <summary>
        /// Joins the instance path with the device's hardware ids, compatible ids, description,
        /// friendly name and manufacturer, expanding multi-string values. A missing key leaves just
        /// the path.
        /// </summary>
        static string EnumText(string instance)
        {
            var l = new List<string> { instance };
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instance))
                if (k != null)
                    foreach (var v in new[] { "HardwareID", "CompatibleIDs", "DeviceDesc", "FriendlyName", "Mfg" })
                    {
                        var o = k.GetValue(v);
                        if (o is string[]) l.AddRange((string[])o);
                        else if (o != null) l.Add(o.ToString());
                    }
            return string.Join(" ", l);
        }

        // usbprint names its child after the port: USBPRINT\<model>\7&…&0&USB001
        static string UsbPrintChild(string port)
        {
            // Returns the first child whose instance name ends in &USB001 when the port is USB001,
            // or null.
            using (var r = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USBPRINT"))
                if (r != null)
                    foreach (var m in r.GetSubKeyNames())
                        using (var k = r.OpenSubKey(m))
                            foreach (var i in k.GetSubKeyNames())
                                if (i.EndsWith("&" + port, StringComparison.OrdinalIgnoreCase)) return @"USBPRINT\" + m + @"\" + i;
            return null;
        }

        /// <summary>
        /// Model detection sees the port description plus all ids of both device nodes, while
        /// family detection sees only the two instance paths. A missing child adds nothing.
        /// </summary>
        public static List<UsbPrinter> FindUsbPrinters()
        {
            var l = new List<UsbPrinter>();
            foreach (var u in UsbPorts())
            {
                var child = UsbPrintChild(u[0]);
                var ids = EnumText(u[2]) + (child != null ? " " + EnumText(child) : "");
                l.Add(new UsbPrinter
                {
                    Port = u[0], Description = u[1], DeviceId = u[2], Ids = ids,
                    Present = Cfg.IsPresent(u[2]),
                    Detected = Catalog.Detect(u[1] + " " + ids),
                    Family = Catalog.DetectFamily(u[2] + " " + child)
                });
            }
            return l;
        }

        /// <summary>
        /// Routes by the form of the target. A dotted IPv4 address goes over TCP, COMn goes over
        /// the serial port, and USBnnn goes to the spooler or straight to the device. Anything else
        /// is taken as a printer name for the spooler.
        /// </summary>
        public static void SendTo(string target, byte[] data, string doc)
        {
            target = (target ?? "").Trim();
            if (target.Length == 0) throw new Exception("Choose a printer first.");
            // "COM3  –  name  (serial cable)" names the port before the dash
            var key = target.Split(new[] { "  \u2013  " }, StringSplitOptions.None)[0].Trim().TrimEnd(':').ToUpperInvariant();
            if (Regex.IsMatch(key, @"^\d{1,3}(\.\d{1,3}){3}$")) SendTcp(key, data);
            else if (Regex.IsMatch(key, @"^COM\d+$"))
            {
                try
                {
                    // The baud rate comes from the port's Windows default settings, the same ones
                    // MakePort writes. A failure reading them also ends in the message below.
                    using (var sp = new SerialPort(key, ReadSerial(key)))
                    {
                        sp.WriteTimeout = 5000;
                        sp.Open();
                        sp.Write(data, 0, data.Length);
                    }
                }
                catch { throw new Exception("Could not send to " + key + ". Is the printer on, the cable connected, and no other program using the port?"); }
            }
            else if (Regex.IsMatch(key, @"^USB\d+$"))
            {
                // The spooler owns the port of an installed printer.
                var on = Printers().Where(p => (p.Port ?? "").Split(',').Any(x => x.Trim().Equals(key, StringComparison.OrdinalIgnoreCase))).Select(p => p.Name).FirstOrDefault();
                // Only the first queue whose comma-separated port list names this port gets the
                // data, through the spooler.
                if (on != null) { Spool(on, data, doc); return; }
                // With no queue on the port, the bytes are written directly to the USB interface
                // found by UsbPorts; an invalid handle or a short write counts as failure.
                var u = UsbPorts().FirstOrDefault(x => x[0] == key);
                if (u == null) throw new Exception("There is no USB printer on " + key + ". Is it plugged in and switched on?");
                // GENERIC_WRITE, OPEN_EXISTING on \\?\USB#VID_…#{28d78fad-…}
                using (var h = CreateFile(@"\\?\" + u[3].Substring(4), 0x40000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
                {
                    uint w;
                    if (h.IsInvalid || !WriteFile(h, data, (uint)data.Length, out w, IntPtr.Zero) || w != data.Length)
                        throw Fail("The USB printer on " + key + " did not take the data. Is it plugged in and switched on?");
                }
            }
            else Spool(target, data, doc);
        }

        /// <summary>
        /// Connects to port 9100 with a three-second limit. A timeout, a refusal and a write error
        /// all end in the same message, and exceptions are logged first.
        /// </summary>
        static void SendTcp(string ip, byte[] data)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    var t = Probe(c, ip);
                    if (t.Wait(3000) && t.Result)
                    {
                        c.GetStream().Write(data, 0, data.Length);
                        return;
                    }
                }
            }
            catch (Exception ex) { Log.Write("send to {0}: {1}", ip, ex.Message); }
            throw new Exception("The printer at " + ip + " does not answer. Is it switched on and on the same network as this computer?");
        }

        /// <summary>
        /// The RAW datatype sends the bytes to the printer without driver rendering.
        /// </summary>
        static void Spool(string printer, byte[] data, string doc)
        {
            // PRINTER_ACCESS_USE
            var h = Open(printer, 8, "Windows has no printer called \"" + printer + "\".");
            try
            {
                var d = new DocInfo1 { Doc = doc, Datatype = "RAW" };
                if (StartDocPrinter(h, 1, ref d) == 0) throw Fail("Windows could not start printing on \"" + printer + "\".");
                uint w;
                var ok = StartPagePrinter(h) && WritePrinter(h, data, (uint)data.Length, out w) && w == data.Length;
                // taken before the end calls overwrite it
                var err = ok ? null : Fail("Windows could not send the data to \"" + printer + "\".");
                // The page and document are ended even after a failed write, so the job is closed
                // rather than left open in the queue.
                EndPagePrinter(h);
                EndDocPrinter(h);
                if (err != null) throw err;
            }
            finally { ClosePrinter(h); }
        }

        /// <summary>
        /// Deletes the queue by name; the driver and the port are left installed.
        /// </summary>
        public static void RemovePrinter(string name)
        {
            // PRINTER_ALL_ACCESS
            var h = Open(name, 0xF000C, "Windows cannot open the printer \"" + name + "\" to remove it.");
            try { if (!DeletePrinter(h)) throw Fail("Windows did not remove the printer \"" + name + "\"."); }
            finally { ClosePrinter(h); }
        }

        static string ComName(string port)
        {
            // Accepts any text that starts with a COM name; for example, ' com3: USB serial' gives
            // COM3.
            var m = Regex.Match(port ?? "", @"^\s*(COM\d+)", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Choose a serial port like COM3.");
            return m.Groups[1].Value.ToUpperInvariant();
        }

        // COMMCONFIG: its DCB starts at byte 8, BaudRate at 12, flags at 16
        static byte[] CommConfig(string com, out uint n)
        {
            // Starts with a 1024-byte buffer and retries once with the size the first call reports
            // as needed. n ends as the size actually filled, which SetSerial passes back
            // unchanged.
            var c = new byte[1024];
            n = (uint)c.Length;
            var ok = GetDefaultCommConfig(com, c, ref n);
            if (!ok && n > c.Length) { c = new byte[n]; ok = GetDefaultCommConfig(com, c, ref n); }
            if (!ok) throw Fail("Could not read the settings of " + com + ". Is the port there?");
            return c;
        }

        /// <summary>
        /// Returns the baud rate from the port's default settings, the 32-bit value at offset 12.
        /// </summary>
        public static int ReadSerial(string port) { uint n; return BitConverter.ToInt32(CommConfig(ComName(port), out n), 12); }

        public static void WriteSerial(string port, int baud) { SetSerial(port, baud, null); }

        /// <summary>
        /// A null hardwareFlow changes only the baud rate and leaves the flow control bits as
        /// Windows had them.
        /// </summary>
        static void SetSerial(string port, int baud, bool? hardwareFlow)
        {
            var com = ComName(port);
            uint n;
            var c = CommConfig(com, out n);
            BitConverter.GetBytes(baud).CopyTo(c, 12);
            if (hardwareFlow.HasValue)
            {
                // XON/XOFF off; hardware: CTS/DSR with RTS/DTR handshake; none: RTS/DTR on
                var f = BitConverter.ToUInt32(c, 16) & ~(0x0Cu | 0x30u | 0x300u | 0x3000u);
                // Hardware flow sets CTS and DSR output flow (0x04, 0x08) and handshake mode 2 in
                // both the DTR field (0x20) and the RTS field (0x2000). No flow sets mode 1, line
                // on, in both fields (0x10, 0x1000). The line above clears these fields and the
                // XON/XOFF bits first.
                f |= hardwareFlow.Value ? 0x0Cu | 0x20u | 0x2000u : 0x10u | 0x1000u;
                // Bit 0, binary mode, is always set.
                BitConverter.GetBytes(f | 1u).CopyTo(c, 16);
            }
            // Writes to the default settings, which ReadSerial, and through it SendTo, later read
            // the baud rate from.
            if (!SetDefaultCommConfig(com, c, n)) throw Fail("Could not change the settings of " + com + ".");
        }

        /// <summary>
        /// Extracts one group's files from Drivers.zip into a new temporary folder and returns its
        /// path. The caller owns and deletes the folder; a failure here deletes it before
        /// rethrowing.
        /// </summary>
        public static string DriverFiles(DriverGroup g)
        {
            if (!File.Exists(DriversZip)) throw new Exception("The driver files (Drivers.zip) are missing beside this program. Download LorlaTro Setup again.");
            var dir = g.Id + "/" + (g.FilesAtRoot ? "" : (Environment.Is64BitOperatingSystem ? g.ArchX64 : g.ArchX86) + "/");
            // the vendor ships Unidrv's files too
            var files = new List<string> { g.DataFile, "UNIDRV.DLL", "UNIDRVUI.DLL", "UNIRES.DLL", "STDNAMES.GPD" };
            files.AddRange(g.Dependent);
            var tmp = Path.Combine(Path.GetTempPath(), "LorlaTro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                using (var z = ZipFile.OpenRead(DriversZip))
                    foreach (var f in files.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        // Names shared by the fixed list and the dependents are extracted once.
                        // Entry names are compared with backslashes turned to slashes and without
                        // case, and a listed file missing from the archive stops the whole
                        // extraction.
                        var e = z.Entries.FirstOrDefault(x => x.FullName.Replace('\\', '/').Equals(dir + f, StringComparison.OrdinalIgnoreCase));
                        if (e == null) throw new Exception("The driver file " + f + " is missing from Drivers.zip.");
                        e.ExtractToFile(Path.Combine(tmp, f), true);
                    }
            }
            catch { Directory.Delete(tmp, true); throw; }
            return tmp;
        }

        static void InstallDriver(DriverGroup g, string name, string from)
        {
            // The environment string chooses both the driver folder and the architecture the
            // driver is registered for, matching the arch folder DriverFiles chose.
            var env = Environment.Is64BitOperatingSystem ? "Windows x64" : "Windows NT x86";
            var sb = new StringBuilder(300);
            uint need;
            // The size is given in bytes and the builder holds UTF-16 characters, so it is twice
            // the capacity, 600 here.
            if (!GetPrinterDriverDirectory(null, env, 1, sb, (uint)sb.Capacity * 2, out need)) throw Fail("Windows did not tell where printer drivers go.");
            // AddPrinterDriverEx wants the files in this folder
            var dir = sb.ToString();
            // Each extracted file is copied over any file of the same name already in the driver
            // folder.
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
            Func<string, string> at = f => Path.Combine(dir, f);
            // UNIDRV.DLL and UNIDRVUI.DLL are given as the driver and config paths, so only the
            // other shared Unidrv files are added to the group's dependents.
            var deps = new List<string>(g.Dependent) { "UNIRES.DLL", "STDNAMES.GPD" };
            var d = new DriverInfo3
            {
                Version = 3, Name = name, Env = env, DriverPath = at("UNIDRV.DLL"), DataFile = at(g.DataFile), ConfigFile = at("UNIDRVUI.DLL"),
                // ends in two nulls: the marshaller adds one
                Dependent = string.Join("\0", deps.Select(at)) + "\0", Datatype = "RAW"
            };
            // APD_COPY_NEW_FILES
            if (!AddPrinterDriverEx(null, 3, ref d, 8)) throw Fail("Windows could not install the printer driver \"" + name + "\".");
        }

        /// <summary>
        /// Sends one command to a port monitor through its Xcv handle. A failed call and a nonzero
        /// status both raise an error naming the port.
        /// </summary>
        static void Xcv(string monitor, string cmd, byte[] input, string port)
        {
            // SERVER_ACCESS_ADMINISTER
            var h = Open(",XcvMonitor " + monitor, 1, "Windows could not open its " + monitor + " monitor.");
            try
            {
                uint need, status;
                // When the call itself fails, its Win32 error is used as the status, so one check
                // covers both cases.
                if (!XcvData(h, cmd, input, (uint)input.Length, null, 0, out need, out status)) status = (uint)Marshal.GetLastWin32Error();
                if (status != 0) throw new Exception("Windows could not create the printer port " + port + " (" + new Win32Exception((int)status).Message + ")");
            }
            finally { ClosePrinter(h); }
        }

        /// <summary>
        /// Picks the connection in the order USB, network, serial. A USB port is used as given,
        /// while network and serial ports are only created when the spooler lacks them.
        /// </summary>
        static string MakePort(InstallRequest req)
        {
            if (!string.IsNullOrEmpty(req.UsbPort)) return req.UsbPort;
            var have = EnumAll<PortInfo1>((IntPtr b, uint cb, out uint need, out uint n) => EnumPorts(null, 1, b, cb, out need, out n), "Windows could not list the printer ports.");
            Func<string, bool> has = p => have.Any(x => x.Name.Equals(p, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(req.Ip))
            {
                var name = "IP_" + req.Ip;
                if (!has(name))
                {
                    // PORT_DATA_1 (964 bytes): name, version 1, RAW, size, host at 144, port at 952
                    var b = new byte[964];
                    // Writes a 32-bit little-endian value at a byte offset; the buffer starts
                    // zero-filled, so the zero bytes after each UTF-16 string end it.
                    Action<int, int> dw = (at, v) => BitConverter.GetBytes(v).CopyTo(b, at);
                    dw(128, 1); dw(132, 1); dw(136, b.Length); dw(952, req.TcpPort);
                    Encoding.Unicode.GetBytes(name).CopyTo(b, 0);
                    Encoding.Unicode.GetBytes(req.Ip).CopyTo(b, 144);
                    Xcv("Standard TCP/IP Port", "AddPort", b, name);
                }
                return name;
            }
            if (!string.IsNullOrEmpty(req.ComPort))
            {
                // Input COM5 gives the port name COM5:, the form the spooler lists.
                var name = ComName(req.ComPort) + ":";
                // The spooler has COM1: to COM4: only.
                if (!has(name)) Xcv("Local Port", "AddPort", Encoding.Unicode.GetBytes(name + "\0"), name);
                // The serial settings are written even when the port already existed, so a new
                // baud or flow choice replaces the old one.
                SetSerial(name, req.Baud, req.HardwareFlow);
                return name;
            }
            throw new Exception("Choose how the printer is connected: USB, network or serial cable.");
        }

        static void MakePrinter(string name, string driver, string port)
        {
            // An existing queue of the same name, in any case, is kept as it is, with its old
            // driver and port.
            if (Printers().Any(p => name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))) return;
            // The winprint processor with RAW passes the job bytes to the port unchanged.
            var pi = new PrinterInfo2 { Name = name, Port = port, Driver = driver, Datatype = "RAW", Processor = "winprint" };
            var h = AddPrinter(null, 2, ref pi);
            if (h != IntPtr.Zero) ClosePrinter(h);
            // ERROR_PRINTER_ALREADY_EXISTS: reused
            else if (Marshal.GetLastWin32Error() != 1802) throw Fail("Windows could not add the printer \"" + name + "\".");
        }

        /// <summary>
        /// The stages run in a fixed order, each needing the one before: files, driver, port,
        /// queue. step receives 0 to 3 as each stage begins, then 4 once the queue exists. Errors
        /// never escape: they are logged and returned in Error with Ok false.
        /// </summary>
        public static InstallResult Install(InstallRequest req, Action<int> step)
        {
            var r = new InstallResult();
            string tmp = null;
            try
            {
                var m = req.Model;
                var g = Catalog.Group(m.DriverGroupId);
                r.DriverName = Catalog.DriverNameFor(m);
                r.PrinterName = req.PrinterName ?? m.DisplayName;
                step(0);
                tmp = DriverFiles(g);
                step(1);
                InstallDriver(g, r.DriverName, tmp);
                step(2);
                r.PortName = MakePort(req);
                step(3);
                MakePrinter(r.PrinterName, r.DriverName, r.PortName);
                step(4);
                // Failing to become the default printer is only logged and does not fail the
                // install.
                if (req.SetDefault && !SetDefaultPrinter(r.PrinterName)) Log.Write("not made the default printer");
                // The test receipt goes to SendTo by queue name, so a name like LorlaTro BC-85AC
                // is spooled through the new driver and port.
                if (req.PrintTest) SendTo(r.PrinterName, EscPos.TestReceipt(m, r.PrinterName, r.PortName), "Test");
                r.Ok = true;
                Log.Write("installed {0} on {1} with driver {2}", r.PrinterName, r.PortName, r.DriverName);
            }
            catch (Exception ex)
            {
                r.Ok = false;
                r.Error = ex.Message;
                Log.Write("install failed: " + ex.Message);
            }
            finally
            {
                // The temporary driver folder is removed on success and on failure; a failed
                // delete is ignored.
                if (tmp != null) try { Directory.Delete(tmp, true); } catch { }
            }
            return r;
        }

        /// <summary>
        /// Resolves to true when a TCP connect to port 9100 completes without an exception; an
        /// address that cannot be parsed gives false at once.
        /// </summary>
        static Task<bool> Probe(TcpClient c, string ip)
        {
            try { return c.ConnectAsync(IPAddress.Parse(ip), RawPort).ContinueWith(t => t.Exception == null); }
            catch { return Task.FromResult(false); }
        }

        public static bool Answers(string ip)
        {
            // One second is the whole allowance; a slower connect counts as no answer.
            using (var c = new TcpClient()) { var t = Probe(c, ip); return t.Wait(1000) && t.Result; }
        }

        public static List<string> FindNetworkPrinters(string prefix)
        {
            var cs = Enumerable.Range(1, 254).Select(i => new TcpClient()).ToList();
            try
            {
                // all at once, so the search takes three seconds at most
                var ts = cs.Select((c, i) => Probe(c, prefix + (i + 1))).ToArray();
                Task.WaitAll(ts, 3000);
                // Task i-1 belongs to host i, and tasks not finished within the wait count as not
                // found.
                return Enumerable.Range(1, 254).Where(i => ts[i - 1].IsCompleted && ts[i - 1].Result).Select(i => prefix + i).ToList();
            }
            finally { foreach (var c in cs) c.Close(); }
        }

        /// <summary>
        /// Returns the first address from .200 to .254 that is not one of this computer's and does
        /// not answer a 700 ms ping; a ping that throws skips that address.
        /// </summary>
        public static string FreeIp(string prefix)
        {
            var own = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()).ToList();
            using (var ping = new Ping())
                for (int i = 200; i <= 254; i++)
                {
                    var ip = prefix + i;
                    if (own.Contains(ip)) continue;
                    try { if (ping.Send(ip, 700).Status != IPStatus.Success) return ip; }
                    catch { }
                }
            throw new Exception("No free address was found in your network (" + prefix + "200 to " + prefix + "254). Enter a free IP address by hand.");
        }

        /// <summary>
        /// Prefers the first IPv4 address on an up, non-loopback interface that has an IPv4
        /// gateway. Otherwise it returns the first IPv4 address seen, or null if there is none.
        /// </summary>
        public static NetInfo OwnNetwork()
        {
            NetInfo first = null;
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var p = n.GetIPProperties();
                var gw = p.GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
                foreach (var a in p.UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    var ip = a.Address.ToString();
                    var info = new NetInfo { Ip = ip, Prefix = ip.Substring(0, ip.LastIndexOf('.') + 1), Mask = a.IPv4Mask.ToString(), Gateway = gw != null ? gw.ToString() : "" };
                    // The one with a gateway is the shop network.
                    if (gw != null) return info;
                    if (first == null) first = info;
                }
            }
            return first;
        }
    }
}
