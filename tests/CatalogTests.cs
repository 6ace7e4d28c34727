using Xunit;

namespace LorlaTro.Setup.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void FindAndDetect()
        {
            Assert.Equal("BC-85AC", Catalog.Find("bc85ac").Name);
            Assert.Equal("BC-85AC WiFi", Catalog.Find(" bc 85ac wifi ").Name);
            // the longest id wins
            Assert.Equal("BC-85AC-G1", Catalog.Detect(@"USB\VID_0416&PID_5011 LorlaTro BC-85AC-G1").Name);
            Assert.Equal("BC-85AC", Catalog.Detect("lorlatro bc85ac").Name);
            Assert.Equal("BC-85AC WiFi", Catalog.Detect("LorlaTro BC-85AC WiFi").Name);
        }

        [Fact]
        public void FamilyAndItsLabel()
        {
            Assert.Equal("TypeA", Catalog.DetectFamily(@"USB\VID_0416&PID_5011\46D7"));
            Assert.Equal("TypeB", Catalog.DetectFamily("80 Series2"));
            Assert.Equal("LorlaTro BC-85AC … 90AC / BCP", Catalog.FamilyLabel("TypeA"));
            Assert.Equal("LorlaTro BC-88AC … 105", Catalog.FamilyLabel("TypeB"));
        }

        [Fact]
        public void ModelForDriverByModelThenGroup()
        {
            Assert.Equal("BC-89AC", Catalog.ModelForDriver("lorlatro bc-89ac").Name);
            Assert.Equal("BCP58B", Catalog.ModelForDriver("LorlaTro Receipt 58-A").Name);
            Assert.Null(Catalog.ModelForDriver("Generic / Text Only"));
        }

        [Fact]
        public void BtDeviceMacAndPrinterClass()
        {
            Assert.Equal("00:11:22:AA:BB:CC", new BtDevice { Address = 0x001122AABBCC }.Mac);
            Assert.True(new BtDevice { Cod = 0x040680 }.IsPrinter);
            Assert.False(new BtDevice { Cod = 0x000620 }.IsPrinter);
            Assert.False(new BtDevice { Cod = 0x240480 }.IsPrinter);
        }
    }
}
