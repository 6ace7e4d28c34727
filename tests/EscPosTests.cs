using System;
using System.Linq;
using System.Text;
using Xunit;

namespace LorlaTro.Setup.Tests
{
    public class EscPosTests
    {
        static string Bad(Func<byte[]> a) { return Assert.Throws<ArgumentException>(a).Message; }

        // Checks header, command, length and xor; returns the payload.
        static byte[] Payload(byte[] f, byte cmd)
        {
            Assert.Equal(new byte[] { 0x1F, 0x1B, 0x1F, cmd }, f.Take(4));
            // Little-endian length counts only the payload; header, command, two length bytes and
            // checksum add 7.
            Assert.Equal(f.Length - 7, f[4] | f[5] << 8);
            // The xor starts at the command byte and ends before the checksum, so the three header
            // bytes are not covered.
            Assert.Equal(f.Last(), f.Skip(3).Take(f.Length - 4).Aggregate((byte)0, (x, b) => (byte)(x ^ b)));
            return f.Skip(6).Take(f.Length - 7).ToArray();
        }

        [Fact]
        public void TestReceiptFitsPaperAndCutter()
        {
            var s = Encoding.ASCII.GetString(EscPos.TestReceipt(Catalog.Find("BCP58B"), new string('x', 30), "COM3 – BT"));
            Assert.Contains("\n" + new string('-', 32) + "\n", s);
            // The en dash in the port name must come out as an ASCII hyphen.
            Assert.Contains("x\nxxxxxxx\nConnection: COM3 - BT\nModel: LorlaTro BCP58B\n", s);
            Assert.DoesNotContain("\x1DV", s);
            // Without a model the rule is 48 columns and the receipt ends with the GS V 66 0 cut;
            // the BCP58B gets 32 columns and no cut.
            var r = EscPos.TestReceipt(null, "x", "x");
            Assert.Contains("\n" + new string('-', 48) + "\n", Encoding.ASCII.GetString(r));
            Assert.Equal(new byte[] { 0x1D, 0x56, 66, 0 }, r.Skip(r.Length - 4));
        }

        [Fact]
        public void DensityPerFamily()
        {
            int def;
            Assert.Equal("Normal", EscPos.DensityLevels(Catalog.Find("BC-88AC"), out def)[def]);
            // TypeB has 5 levels and carries the baud (19200 = 0x4B00); TypeC has 4, TypeA 3.
            Assert.Equal(new byte[] { 4, 0, 0x4B, 0, 0 }, Payload(EscPos.SetDensity(Catalog.Find("BC-88AC"), 4, 19200), 4));
            Assert.Equal(new byte[] { 3 }, Payload(EscPos.SetDensity(Catalog.Find("BC-95AC"), 3, 0), 4));
            Bad(() => EscPos.SetDensity(Catalog.Find("BC-88AC"), 2, 1234));
            Bad(() => EscPos.SetDensity(Catalog.Find("BC-85AC"), 3, 19200));
            Bad(() => EscPos.SetDensity(null, 0, 19200));
        }

        [Fact]
        public void SettingsFramesAndRefusals()
        {
            Assert.Equal(new byte[] { 127, 0, 0, 9, 255, 0, 0, 0, 127, 0, 0, 1 }, Payload(EscPos.SetNetwork("127.0.0.9", "255.0.0.0", "127.0.0.1"), 1));
            // SSID and password each carry a length prefix and the IP follows, so only 9 bytes are
            // compared.
            Assert.Equal("\u0004Shop\u0002pw\u007f", Encoding.ASCII.GetString(Payload(EscPos.Wifi("Shop", "pw", "127.0.0.9", "255.0.0.0", "127.0.0.1"), 2), 0, 9));
            Assert.Equal("\u0004Till\u00041234", Encoding.ASCII.GetString(Payload(EscPos.Bluetooth("Till", "1234"), 3)));
            // 9600 is 0x2580, sent as four little-endian bytes.
            Assert.Equal(new byte[] { 0x80, 0x25, 0, 0 }, Payload(EscPos.SetBaud(null, 9600), 5));
            foreach (var ip in new[] { "127.0.0.300", "127.0.0", null })
                Assert.Contains("IP address", Bad(() => EscPos.SetNetwork(ip, "255.0.0.0", "127.0.0.1")));
            Assert.Contains("subnet mask", Bad(() => EscPos.SetNetwork("127.0.0.9", "255.0.0", "127.0.0.1")));
            Bad(() => EscPos.Wifi(" ", "pw", "127.0.0.9", "255.0.0.0", "127.0.0.1"));
            foreach (var pin in new[] { "123", "12a4", null })
                Bad(() => EscPos.Bluetooth("Till", pin));
            Bad(() => EscPos.SetBaud(null, 1234));
            // TypeB keeps baud with density
            Bad(() => EscPos.SetBaud(Catalog.Find("BC-88AC"), 19200));
        }
    }
}
