using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace LorlaTro.Setup.Tests
{
    // One class: xunit runs classes in parallel, and these tests listen on 127.0.0.1:9100.
    public class EngineTests
    {
        static bool HasCut(byte[] b)
        {
            for (int i = 0; i + 1 < b.Length; i++) if (b[i] == 0x1D && b[i + 1] == 0x56) return true;
            return false;
        }

        [Fact]
        public void TestReceiptReachesNetworkPrinterAndScanFindsIt()
        {
            var l = new TcpListener(IPAddress.Loopback, 9100);
            l.Start();
            try
            {
                Func<string, byte[]> print = name =>
                {
                    var got = Task.Run(() =>
                    {
                        using (var c = l.AcceptTcpClient())
                        using (var ms = new MemoryStream()) { c.GetStream().CopyTo(ms); return ms.ToArray(); }
                    });
                    var data = EscPos.TestReceipt(Catalog.Find(name), "Test", "127.0.0.1");
                    Engine.SendTo("127.0.0.1", data, "Test");
                    Assert.True(got.Wait(5000));
                    Assert.Equal(data, got.Result);
                    return got.Result;
                };
                Assert.True(HasCut(print("BC-85AC")));
                Assert.False(HasCut(print("BCP58B")));
                Assert.Equal(new List<string> { "127.0.0.1" }, Engine.FindNetworkPrinters("127.0.0."));
            }
            finally { l.Stop(); }
        }

        [Fact]
        public void SendToRefusesEmptyTargetAndSilentPrinter()
        {
            Assert.Equal("Choose a printer first.", Assert.Throws<Exception>(() => Engine.SendTo(" ", new byte[] { 1 }, "Test")).Message);
            Assert.Contains("does not answer", Assert.Throws<Exception>(() => Engine.SendTo("127.0.0.1", new byte[] { 1 }, "Test")).Message);
        }

        [Fact]
        public void DriverFilesComeFromTheRightFolderOfTheZip()
        {
            var dir = Path.Combine(Path.GetTempPath(), "lt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Engine.DriversZip = Path.Combine(dir, "Drivers.zip");
            var a = Catalog.Group("TypeA");
            var arch = Environment.Is64BitOperatingSystem ? a.ArchX64 : a.ArchX86;
            var unidrv = new[] { "UNIDRV.DLL", "UNIDRVUI.DLL", "UNIRES.DLL", "STDNAMES.GPD" };
            var mine = new DriverGroup { Id = "T", DataFile = "T.GPD", Dependent = new[] { "t.dll" }, FilesAtRoot = true };
            using (var z = ZipFile.Open(Engine.DriversZip, ZipArchiveMode.Create))
            {
                foreach (var f in a.Dependent.Concat(unidrv).Concat(new[] { a.DataFile }))
                    foreach (var folder in new[] { "x64", "i386" })
                        using (var w = new StreamWriter(z.CreateEntry("TypeA/" + folder + "/" + f).Open())) w.Write(folder);
                foreach (var f in unidrv.Concat(new[] { "T.GPD" }))
                    using (var w = new StreamWriter(z.CreateEntry("T/" + f).Open())) w.Write("root");
            }
            var got = new List<string>();
            try
            {
                got.Add(Engine.DriverFiles(a));
                Assert.Equal(10, Directory.GetFiles(got[0]).Length);
                Assert.Equal(arch, File.ReadAllText(Path.Combine(got[0], a.DataFile)));
                Assert.Contains("t.dll", Assert.Throws<Exception>(() => Engine.DriverFiles(mine)).Message);
                mine.Dependent = new string[0];
                got.Add(Engine.DriverFiles(mine));
                Assert.Equal("root", File.ReadAllText(Path.Combine(got[1], "T.GPD")));
            }
            finally { foreach (var d in got.Concat(new[] { dir })) Directory.Delete(d, true); }
        }
    }
}
