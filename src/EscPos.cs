using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LorlaTro.Setup
{
    // The bytes sent to LorlaTro printers: standard ESC/POS for printing, and one frame of our own
    // for the settings the printer keeps.
    public static class EscPos
    {
        const byte ESC = 0x1B, GS = 0x1D;
        // Every LorlaTro model takes these; 19200 is the factory setting.
        static readonly int[] Bauds = { 9600, 19200, 38400, 57600, 115200 };

        // Settings frame, the same for every setting:  1F 1B 1F  cmd  len-lo len-hi  payload  xor
        // xor is cmd ^ both length bytes ^ every payload byte. A number is 4 bytes, low byte first;
        // a text is its length byte then its UTF-8 bytes; an address is its 4 bytes.
        const byte NetCmd = 1, WifiCmd = 2, BtCmd = 3, DensityCmd = 4, BaudCmd = 5, ResetCmd = 6, WifiResetCmd = 7;

        static byte[] Frame(byte cmd, List<byte> p)
        {
            var f = new List<byte> { 0x1F, ESC, 0x1F, cmd, (byte)p.Count, (byte)(p.Count >> 8) };
            f.AddRange(p);
            f.Add(f.Skip(3).Aggregate((byte)0, (x, b) => (byte)(x ^ b)));
            return f.ToArray();
        }

        static void Ip(List<byte> p, string ip, string error)
        {
            var parts = (ip ?? "").Trim().Split('.');
            if (parts.Length != 4 || parts.Any(x => x.Length == 0 || x.Length > 3 || x.Any(c => c < '0' || c > '9') || int.Parse(x) > 255))
                throw new ArgumentException(error);
            p.AddRange(parts.Select(x => byte.Parse(x)));
        }

        static void Text(List<byte> p, string s, int max, string error)
        {
            var b = Encoding.UTF8.GetBytes(s ?? "");
            if (b.Length > max) throw new ArgumentException(error);
            p.Add((byte)b.Length);
            p.AddRange(b);
        }

        static byte[] Num(int n) { return new[] { (byte)n, (byte)(n >> 8), (byte)(n >> 16), (byte)(n >> 24) }; }

        static void Addresses(List<byte> p, string ip, string mask, string gateway)
        {
            Ip(p, ip, "Enter the printer's IP address, like 192.168.1.200.");
            Ip(p, mask, "Enter the subnet mask, like 255.255.255.0.");
            Ip(p, gateway, "Enter the gateway, like 192.168.1.1.");
        }

        // The printer's code page is not known, so text leaves as ASCII: dashes become '-', any
        // other character outside ASCII '?'.
        static string Ascii(string s)
        {
            return new string((s ?? "").Select(c => c >= ' ' && c <= '~' ? c : "\u2012\u2013\u2014\u2212".IndexOf(c) >= 0 ? '-' : '?').ToArray());
        }

        public static byte[] TestReceipt(PrinterModel m, string name, string port)
        {
            int w = m != null && m.PaperMm == 58 ? 32 : 48;
            var o = new List<byte> { ESC, 0x40, ESC, 0x61, 1, GS, 0x21, 0x11 };
            // Long values wrap at the paper's width instead of running off the line.
            Action<string> line = s =>
            {
                s = Ascii(s);
                for (int i = 0; i == 0 || i < s.Length; i += w)
                    o.AddRange(Encoding.ASCII.GetBytes(s.Substring(i, Math.Min(w, s.Length - i)) + "\n"));
            };
            line("LorlaTro");
            o.AddRange(new byte[] { GS, 0x21, 0, ESC, 0x45, 1 });
            line("Test receipt");
            o.AddRange(new byte[] { ESC, 0x45, 0, ESC, 0x61, 0 });
            line(new string('-', w));
            line("Printer: " + name);
            // The tools page sends the same text as name and port; print it once.
            if (port != name) line("Connection: " + port);
            if (m != null) line("Model: " + m.DisplayName);
            line("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            line(new string('-', w));
            o.AddRange(new byte[] { ESC, 0x61, 1 });
            line("Your printer works.");
            o.AddRange(new byte[] { ESC, 0x61, 0, ESC, 0x64, 4 });
            if (m == null || !m.NoCutter) o.AddRange(new byte[] { GS, 0x56, 66, 0 });
            return o.ToArray();
        }

        // GS ( A with m = 2 prints the printer's own status page (settings and IP), which every
        // model ends its own way, so the model changes nothing here.
        public static byte[] SelfTest(PrinterModel m) { return new byte[] { ESC, 0x40, GS, 0x28, 0x41, 2, 0, 0, 2 }; }

        // ESC p on pin 2: 50 ms on, 500 ms off.
        public static byte[] OpenDrawer() { return new byte[] { ESC, 0x70, 0, 25, 250 }; }

        public static byte[] FactoryReset() { return Frame(ResetCmd, new List<byte>()); }

        public static byte[] WifiReset() { return Frame(WifiResetCmd, new List<byte>()); }

        public static int[] PrinterBauds(PrinterModel m) { return Bauds; }

        // TypeA 3 levels, TypeC 4, TypeB 5; a model of no known family gets TypeA's. The factory
        // level is "Normal".
        public static string[] DensityLevels(PrinterModel m, out int def)
        {
            var g = m == null ? null : m.GroupId;
            var l = g == "TypeB" ? new[] { "Lightest", "Light", "Normal", "Dark", "Darkest" }
                : g == "TypeC" ? new[] { "Light", "Normal", "Dark", "Darkest" }
                : new[] { "Light", "Normal", "Dark" };
            def = Array.IndexOf(l, "Normal");
            return l;
        }

        static byte[] Baud(PrinterModel m, int baud)
        {
            if (Array.IndexOf(PrinterBauds(m), baud) < 0)
                throw new ArgumentException("Choose a baud rate from the list. 19200 is the factory setting.");
            return Num(baud);
        }

        public static byte[] SetDensity(PrinterModel m, int level, int baud)
        {
            if (m == null) throw new ArgumentException("Choose the printer model first.");
            int def;
            if (level < 0 || level >= DensityLevels(m, out def).Length) throw new ArgumentException("Choose a density level from the list.");
            var p = new List<byte> { (byte)level };
            // TypeB keeps density and baud in one stored setting, so both are written together.
            if (m.GroupId == "TypeB") p.AddRange(Baud(m, baud));
            return Frame(DensityCmd, p);
        }

        public static byte[] SetBaud(PrinterModel m, int baud)
        {
            // Written alone, a TypeB baud would leave its density unknown.
            if (m != null && m.GroupId == "TypeB")
                throw new ArgumentException("This printer saves its baud rate together with its print density. Set both on the Print density page.");
            return Frame(BaudCmd, new List<byte>(Baud(m, baud)));
        }

        public static byte[] SetNetwork(string ip, string mask, string gateway)
        {
            var p = new List<byte>();
            Addresses(p, ip, mask, gateway);
            return Frame(NetCmd, p);
        }

        public static byte[] Wifi(string ssid, string password, string ip, string mask, string gateway)
        {
            var p = new List<byte>();
            if (string.IsNullOrWhiteSpace(ssid)) throw new ArgumentException("Enter the name of your WiFi.");
            Text(p, ssid, 32, "The WiFi name can have at most 32 characters.");
            Text(p, password, 63, "The WiFi password can have at most 63 characters.");
            Addresses(p, ip, mask, gateway);
            return Frame(WifiCmd, p);
        }

        public static byte[] Bluetooth(string name, string pin)
        {
            var p = new List<byte>();
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter a Bluetooth name for the printer.");
            Text(p, name, 32, "The Bluetooth name can have at most 32 characters.");
            if (pin == null || pin.Length != 4 || pin.Any(c => c < '0' || c > '9')) throw new ArgumentException("The PIN must be 4 digits, like 1234.");
            Text(p, pin, 4, "");
            return Frame(BtCmd, p);
        }
    }
}
