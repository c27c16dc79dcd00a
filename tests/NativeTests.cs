/*
 * Feeds hand-written machine descriptions to the native layer and checks PCI device sorting,
 * address and link formatting, states and multi-valued fields, the effect of an enumeration error,
 * the ACPI evidence text and the SeLockMemoryPrivilege token check. Machine rewrites one temp file
 * and points WIN32_STUB_MACHINE at it, so each test's description replaces the previous one.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Alvonix.Tests
{
    // Runs on stubs/win32.c, which serves the machine of the file named by WIN32_STUB_MACHINE.
    public class NativeTests
    {
        static void Machine(params string[] lines)
        {
            var path = Path.Combine(Path.GetTempPath(), "win32-stub-machine.txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("WIN32_STUB_MACHINE", path);
        }

        /// <summary>
        /// Each "[device]" line opens a record of key=value lines; omitted keys show how missing
        /// data is rendered, and '|' separates multiple values.
        /// </summary>
        static readonly string[] FourDevices = {
            "[device]", "id=PCI\\VEN_10DE&DEV_2684\\4&1", "name=Zeta GPU", "desc=VGA 控制器", "hardwareids=PCI\\VEN_10DE&DEV_2684|PCI\\VEN_10DE",
            "location=PCI 总线 3、设备 2、功能 1", "paths=PCIROOT(0)#PCI(0201)|ACPI(_SB_)#ACPI(PCI0)", "bus=3", "address=0x00020001",
            "speed=3", "width=4", "maxspeed=4", "maxwidth=16", "status=0x0180200A", "parent=PCI\\VEN_8086&DEV_A70D\\3&2",
            "[device]", "id=PCI\\VEN_8086&DEV_7A40\\3&3", "name=Beta", "bus=0", "status=0x01802000",
            "[device]", "id=PCI\\VEN_8086&DEV_7A38\\3&4", "desc=Alpha Bridge", "bus=0", "address=0x001C0000",
            "speed=0", "width=1", "maxspeed=9", "maxwidth=0", "status=0x01802400", "problem=28",
            "[device]", "id=PCI\\VEN_1022&DEV_1480\\3&5", "name=Aardvark", "address=0x00010000" };

        [Fact]
        public void DevicesComeSortedWithAddressLinkStateAndParent()
        {
            Machine(FourDevices);
            var devices = Engine.Capture().Devices;
            // Devices with both a bus and an address come first, ordered by BDF; Aardvark lacks a
            // bus and Beta an address, so both show "未提供" and fall back to name order. Bus 3 with
            // address 0x00020001 gives device 2, function 1: "03:02.1".
            Assert.Equal(new[] { "00:1C.0 Alpha Bridge", "03:02.1 Zeta GPU", "未提供 Aardvark", "未提供 Beta" }, devices.Select(d => d.Bdf + " " + d.Name));
            Device bridge = devices[0], gpu = devices[1], beta = devices[3];
            // Speed 3 and width 4 give "Gen3 · 8 GT/s · ×4"; CurrentMain drops the rate but keeps
            // both spaces, and CurrentRate is the rate alone.
            Assert.Equal(new[] { "Gen3 · 8 GT/s · ×4", "Gen3  ×4", "8 GT/s", "Gen4 · 16 GT/s · ×16" }, new[] { gpu.Current, gpu.CurrentMain, gpu.CurrentRate, gpu.Maximum });
            // Speed 0 gives no rate, an unknown speed code such as 9 is shown by number, width 0
            // counts as not provided, and a device with no link data reads just "未提供".
            Assert.Equal(new[] { "速率未提供 · ×1", "速度编码 9 · 宽度未提供", "未提供" }, new[] { bridge.Current, bridge.Maximum, beta.Current });
            // The bridge has a status word too, yet its problem code decides its state.
            Assert.Equal(new[] { "问题代码 28", "已启动", "状态未提供", "已枚举" }, devices.Select(d => d.State));
            // Multi-valued fields come back joined with newlines instead of '|', and Status keeps
            // the raw word.
            Assert.Equal(new[] { "PCI\\VEN_10DE&DEV_2684\\4&1", "PCI\\VEN_10DE&DEV_2684\nPCI\\VEN_10DE", "PCI 总线 3、设备 2、功能 1", "PCIROOT(0)#PCI(0201)\nACPI(_SB_)#ACPI(PCI0)", "PCI\\VEN_8086&DEV_A70D\\3&2", "0x0180200A" }, new[] { gpu.InstanceId, gpu.HardwareIds, gpu.Location, gpu.Paths, gpu.Parent, "0x" + gpu.Status.ToString("X8") });
            Assert.Equal(new[] { "未提供", "未提供" }, new[] { bridge.Parent, bridge.Location });
        }

        [Fact]
        public void EnumerationErrorIsReportedAndLeavesNoDevices()
        {
            // One enumeration error discards every device already described instead of keeping a
            // partial list.
            Machine(FourDevices.Concat(new[] { "enumerror=5" }).ToArray());
            var s = Engine.Capture();
            Assert.Empty(s.Devices);
            Assert.Contains(s.Errors, e => e.StartsWith("PCI 枚举失败："));
        }

        [Theory]
        [InlineData("acpi=FACP APIC DMAR IVRS", "ACPI 表目录存在：DMAR, IVRS")]
        [InlineData("acpi=FACP APIC MCFG", "可读取 ACPI 表目录，未找到 DMAR / IVRS")]
        [InlineData("# no ACPI directory", "系统未提供 ACPI 表目录（Win32=1168）")]
        public void AcpiEvidenceNamesTheIommuTables(string acpi, string expected)
        {
            Machine(acpi);
            Assert.Equal(expected, Native.AcpiEvidence());
        }

        [Theory]
        [InlineData("privilege=SeLockMemoryPrivilege 0x3", "已持有 · 已启用", "good")]
        [InlineData("privilege=SeLockMemoryPrivilege 0x0", "已持有 · 未启用", "good")]
        [InlineData("privilege=SeShutdownPrivilege 0x3", "未持有", "warn")]
        public void TokenCheckFindsSeLockMemoryPrivilege(string privilege, string expected, string tone)
        {
            // SeChangeNotifyPrivilege comes first, so the check must find the privilege by name;
            // holding it is good whether or not it is enabled.
            Machine("privilege=SeChangeNotifyPrivilege 0x3", privilege);
            var check = Native.TokenCheck();
            Assert.Equal(expected, check.Value);
            Assert.Equal(tone, check.Tone);
        }
    }
}
