/*
 * Holds the fixed list of driver groups and printer models and maps text from Windows back onto
 * them. Small helpers build the models, adding match ids based on the name and Bluetooth settings.
 * Detect and DetectFamily match hardware id text, and Find matches a typed model name.
 * DriverNameFor and ModelForDriver convert between a model and the driver name it is installed
 * under. Matching ignores case and spaces throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorlaTro.Setup
{
    // how a driver group is installed; every group of the catalog is DirectUnidrv
    public enum InstallMethod { DirectUnidrv, InfPackage }

    // an installation group: one or more models that share a driver file set
    public class DriverGroup
    {
        /// <summary>
        /// Key used by Group and by a model's GroupId and DriverId, and the top folder of this
        /// group's files inside Drivers.zip.
        /// </summary>
        public string Id;
        public string DriverName;       // the name Windows will know this printer by
        public InstallMethod Method;
        /// <summary>
        /// Subfolder names under the group folder in Drivers.zip for 64-bit and 32-bit Windows; the
        /// TypeA groups replace the 32-bit one with i386.
        /// </summary>
        public string ArchX64 = "x64";
        public string ArchX86 = "x86";
        public string InfFile;
        public string DataFile;         // Unidrv: .gpd
        public string[] Dependent;
        public bool FilesAtRoot;
        public string Description;
    }

    public class PrinterModel
    {
        public string Name;
        public string GroupId;
        public string DriverId;         // driver group, when it differs from GroupId
        public string Family;
        /// <summary>
        /// Substrings that Detect looks for in upper-cased hardware text with spaces removed; M
        /// adds two based on the model name to every model.
        /// </summary>
        public string[] UsbIds;
        public string V6DriverName;
        public int PaperMm = 80;
        public bool WiFi;
        public bool Bluetooth;
        public bool NoCutter;

        /// <summary>
        /// Bluetooth models keep GroupId TypeA, so they are grouped with that family, but install
        /// the TypeA58 or TypeA80NC driver through DriverId.
        /// </summary>
        public string DriverGroupId { get { return DriverId ?? GroupId; } }
        public string DisplayName { get { return "LorlaTro " + Name; } }
    }

    public static class Catalog
    {
        static PrinterModel M(string name, string group, string family, params string[] ids)
        {
            var l = new List<string>(ids);
            // Every model also matches on its own name, both with and without hyphens, e.g.
            // BC-85AC adds LORLATROBC85AC and LORLATROBC-85AC; spaces go, as Detect drops them.
            l.Add("LORLATRO" + name.Replace("-", "").Replace(" ", "").ToUpperInvariant());
            l.Add("LORLATRO" + name.Replace(" ", "").ToUpperInvariant());
            return new PrinterModel { Name = name, GroupId = group, Family = family, UsbIds = l.ToArray() };
        }
        static PrinterModel WiFiModel(PrinterModel m) { m.WiFi = true; return m; }
        /// <summary>
        /// Bluetooth models have no cutter. A width of 58 picks TypeA58, and any other width picks
        /// TypeA80NC.
        /// </summary>
        static PrinterModel Bt(PrinterModel m, int paper)
        {
            m.Bluetooth = true;
            m.NoCutter = true;
            m.PaperMm = paper;
            m.DriverId = paper == 58 ? "TypeA58" : "TypeA80NC";
            return m;
        }
        static PrinterModel V6(string name, string driver, string id)
        {
            var m = M(name, "P80v6", "80mm Thermal Receipt", id);
            m.V6DriverName = driver;
            return m;
        }

        /// <summary>
        /// TypeA and TypeA80NC share one DriverName, so ModelForDriver resolves that name through
        /// the first of them, TypeA, to the first TypeA model.
        /// </summary>
        public static readonly List<DriverGroup> Groups = new List<DriverGroup>
        {
            new DriverGroup { Id="TypeA", Method=InstallMethod.DirectUnidrv, DriverName="LorlaTro Receipt 80-A",
                DataFile="POS80.GPD", ArchX64="x64", ArchX86="i386",
                Dependent=new[]{ "pos80d.dll", "RES80.DLL", "POS80.ini", "BCABOUT.DLL", "BCABOUT.BMP" },
                Description="80mm thermal receipt printer" },
            new DriverGroup { Id="TypeA58", Method=InstallMethod.DirectUnidrv, DriverName="LorlaTro Receipt 58-A",
                DataFile="POS58.GPD", ArchX64="x64", ArchX86="i386",
                Dependent=new[]{ "pos58d.dll", "RES58.DLL", "POS58.ini", "BCABOUT.DLL", "BCABOUT.BMP" },
                Description="58mm thermal receipt printer" },
            new DriverGroup { Id="TypeA80NC", Method=InstallMethod.DirectUnidrv, DriverName="LorlaTro Receipt 80-A",
                DataFile="POS80NC.GPD", ArchX64="x64", ArchX86="i386",
                Dependent=new[]{ "pos80d.dll", "RES80.DLL", "POS80NC.ini", "BCABOUT.DLL", "BCABOUT.BMP" },
                Description="80mm thermal receipt printer without cutter" },
            new DriverGroup { Id="TypeB", Method=InstallMethod.DirectUnidrv, DriverName="LorlaTro Receipt 80-B",
                DataFile="80NormalENG.GPD",
                Dependent=new[]{ "80NormalRCENG.dll", "TTFSUB.GPD", "80NormalENG.INI", "BCABOUT.DLL", "BCABOUT.BMP" },
                Description="80mm thermal receipt printer" },
            new DriverGroup { Id="TypeC", Method=InstallMethod.DirectUnidrv, DriverName="LorlaTro Receipt 80-C",
                DataFile="POS80C.GPD",
                Dependent=new[]{ "POS80.DLL", "TTFSUB.GPD", "POS80C.INI", "BCABOUT.DLL", "BCABOUT.BMP" },
                Description="80mm thermal receipt printer" }
        };

        /// <summary>
        /// Order matters here. ModelForDriver and FamilyModels follow catalog order, FamilyLabel
        /// uses the first and last plain model of a group, and Detect keeps this order among ids of
        /// equal length.
        /// </summary>
        public static readonly List<PrinterModel> Models = new List<PrinterModel>
        {
            // Type A
            M("BC-85AC",     "TypeA", "80mm Thermal Receipt"),
            WiFiModel(M("BC-85AC WiFi","TypeA","80mm Thermal Receipt · WiFi")),
            M("BC-85AC-G1",  "TypeA", "80mm Thermal Receipt"),
            M("BC-86AC",     "TypeA", "80mm Thermal Receipt"),
            M("BC-87AC",     "TypeA", "80mm Thermal Receipt"),
            M("BC-90AC",     "TypeA", "80mm Thermal Receipt"),
            Bt(M("BCP58B",  "TypeA", "58mm Receipt · Bluetooth"), 58),
            Bt(M("BCP58B2", "TypeA", "58mm Receipt · Bluetooth"), 58),
            Bt(M("BCP80B",  "TypeA", "80mm Receipt · Bluetooth"), 80),
            Bt(M("BCP80B2", "TypeA", "80mm Receipt · Bluetooth"), 80),
            // Type B
            M("BC-88AC",     "TypeB", "80mm Thermal Receipt"),
            M("BC-89AC",     "TypeB", "80mm Thermal Receipt"),
            M("BC-100AC",    "TypeB", "80mm Thermal Receipt"),
            M("BC-105",      "TypeB", "80mm Thermal Receipt"),
            // Type C
            M("BC-95AC",     "TypeC", "80mm Thermal Receipt"),
            M("BC-96AC",     "TypeC", "80mm Thermal Receipt"),
            M("BC-97AC",     "TypeC", "80mm Thermal Receipt"),
            M("BC-98AC",     "TypeC", "80mm Thermal Receipt"),
            M("BC-99AC",     "TypeC", "80mm Thermal Receipt")
        };

        /// <summary>
        /// An id not in Groups makes First throw InvalidOperationException.
        /// </summary>
        public static DriverGroup Group(string id) { return Groups.First(g => g.Id == id); }

        public static PrinterModel Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The key ignores case and spaces but keeps hyphens. For example, 'bc 85ac' becomes
            // BC85AC, which matches no name, so the fallback below tries BC-85AC and finds it;
            // BCP58B matches directly.
            var key = name.Trim().ToUpperInvariant().Replace(" ", "");
            Func<string, PrinterModel> hit = k => Models.FirstOrDefault(m => m.Name.ToUpperInvariant().Replace(" ", "") == k);
            var m = hit(key);
            if (m == null && !key.StartsWith("BC-") && key.StartsWith("BC")) m = hit("BC-" + key.Substring(2));
            return m;
        }

        public static string DriverNameFor(PrinterModel m)
        {
            var g = Group(m.DriverGroupId);
            // Every group here is DirectUnidrv, so the driver name is the model's display name,
            // for example LorlaTro BC-85AC, not the group's DriverName.
            return g.Method == InstallMethod.InfPackage ? m.V6DriverName : m.DisplayName;
        }

        public static PrinterModel ModelForDriver(string driverName)
        {
            if (string.IsNullOrEmpty(driverName)) return null;
            // Driver names per model are tried first, and the group's DriverName is only a
            // fallback. For example, LorlaTro Receipt 58-A maps to BCP58B, the first model whose
            // driver group is TypeA58.
            var m = Models.FirstOrDefault(x => DriverNameFor(x).Equals(driverName, StringComparison.OrdinalIgnoreCase));
            if (m != null) return m;
            var g = Groups.FirstOrDefault(x => x.DriverName.Equals(driverName, StringComparison.OrdinalIgnoreCase));
            return g == null ? null : Models.First(x => x.DriverGroupId == g.Id);
        }

        public static string DetectFamily(string hardwareText)
        {
            if (string.IsNullOrEmpty(hardwareText)) return null;
            var t = hardwareText.ToUpperInvariant().Replace(" ", "");
            return FamilyIds.Where(f => t.Contains(f.Key)).Select(f => f.Value).FirstOrDefault();
        }

        public static List<PrinterModel> FamilyModels(string groupId) { return Models.Where(m => m.GroupId == groupId).ToList(); }

        public static string FamilyLabel(string groupId)
        {
            // Bluetooth and WiFi models are left out of the range when plain models exist. For
            // TypeB this gives "LorlaTro BC-88AC … 105" with no Bluetooth suffix; an empty group
            // gives the generic label.
            var all = FamilyModels(groupId);
            var bt = all.Any(m => m.Bluetooth);
            var named = all.Where(m => !m.Bluetooth && !m.WiFi).Select(m => m.Name).ToList();
            if (named.Count == 0) named = all.Select(m => m.Name).ToList();
            if (named.Count == 0) return "LorlaTro printer";
            if (named.Count == 1) return "LorlaTro " + named[0];
            var last = named[named.Count - 1];
            // Gives e.g. "LorlaTro BC-85AC … 90AC / BCP" for TypeA.
            return "LorlaTro " + named[0] + " … " + (last.StartsWith("BC-") ? last.Substring(3) : last) + (bt ? " / BCP" : "");
        }

        public static PrinterModel Detect(string hardwareText)
        {
            if (string.IsNullOrEmpty(hardwareText)) return null;
            // When one id contains another, the longest one decides. For text 'LorlaTro
            // BC-85AC-G1', both LORLATROBC-85AC and LORLATROBC-85AC-G1 occur, and the longer one
            // picks BC-85AC-G1. The same way, the WiFi model wins over BC-85AC.
            var t = hardwareText.ToUpperInvariant().Replace(" ", "");
            // longest identifier wins
            return Models.SelectMany(m => m.UsbIds.Select(id => new { m, id }))
                         .OrderByDescending(x => x.id.Length)
                         .Where(x => t.Contains(x.id))
                         .Select(x => x.m)
                         .FirstOrDefault();
        }

        /// <summary>
        /// Looked for in upper-cased instance paths with spaces removed. The group found here is
        /// only used through UsbPrinter.GroupId when Detect found no model.
        /// </summary>
        static readonly Dictionary<string, string> FamilyIds = new Dictionary<string, string>
        {
            { "80SERIES2", "TypeB" },
            { "PRINTERPOS-80", "TypeC" },
            { "VID_0416&PID_5011", "TypeA" },
        };
    }
}
