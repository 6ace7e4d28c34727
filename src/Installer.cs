using System;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace LorlaTro.Setup
{
    public class UsbPrinter
    {
        public string Port;         // USB001
        public string Description;  // LorlaTro BC-85AC
        public string DeviceId;     // USB\VID_0416&PID_5011\46D7DEA6600000
        public string Ids;
        public bool Present;        // device node exists (plugged in, not merely remembered)
        public PrinterModel Detected;
        public string Family;       // groupId matched on the instance path alone

        public string GroupId { get { return Detected != null ? Detected.GroupId : Family; } }

        public string VidPid
        {
            get
            {
                // Empty when there is no device id or no VID/PID in it, so callers never receive
                // null.
                if (DeviceId == null) return "";
                var m = Regex.Match(DeviceId, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                // Returns the upper-case vendor and product ids, e.g. USB\VID_0416&PID_5011\…
                // gives 0416:5011.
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
        public int Baud = 19200;
        public bool HardwareFlow = true;
        public bool SetDefault = true;
        public bool PrintTest = true;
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
        public static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorlaTro");
        public static string FilePath { get { return Path.Combine(Dir, "install.log"); } }
        public static event Action<string> Line;

        public static void Write(string fmt, params object[] args)
        {
            // The text is only formatted when arguments are given, so a message containing braces
            // can be logged as is.
            var s = args.Length > 0 ? string.Format(fmt, args) : fmt;
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss  ") + s + Environment.NewLine);
            }
            catch { }
            // The handler is copied first so an unsubscribe between the check and the call does
            // not cause a null call.
            var h = Line;
            if (h != null) h(s);
        }
    }
}
