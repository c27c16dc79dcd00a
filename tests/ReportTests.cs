/*
 * Builds a snapshot by hand and checks that the text report carries the processor line, each check
 * with its evidence, every device field, the error list and the raw system summary, which comes
 * last. The assembly attribute turns off parallel test runs, which the other classes need because
 * they change process-wide environment variables, registry values and a shared temp file.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alvonix.Tests
{
    public class ReportTests
    {
        [Fact]
        public void ReportCarriesChecksDevicesErrorsAndSummary()
        {
            var s = new Snapshot { Cpu = "Test CPU", Os = "Test OS", Captured = "2026-01-02 03:04:05 (UTC+08:00)" };
            s.Checks.Add(new Check("Secure Boot / 安全启动", "已启用", "UEFISecureBootEnabled=1", "good"));
            s.Devices.Add(new Device { Name = "Bridge", Bdf = "00:1C.0", State = "已启动", InstanceId = "PCI\\VEN_8086&DEV_A110\\3&1", HardwareIds = "PCI\\VEN_8086&DEV_A110", Current = "Gen3 · 8 GT/s · ×4", Maximum = "Gen4 · 16 GT/s · ×4", Location = "PCI 总线 0", Paths = "PCIROOT(0)#PCI(1C00)", Parent = "ACPI\\PNP0A08\\0", Status = 0x180200A, Problem = 0 });
            s.Errors.Add("WMI：not implemented");
            var report = s.Report();
            foreach (var part in new[] { "处理器：Test CPU", "Secure Boot / 安全启动：已启用", "依据：UEFISecureBootEnabled=1", "PCI / PCIe 当前在场设备：1", "Bridge | 00:1C.0 | 已启动", "实例 ID：PCI\\VEN_8086&DEV_A110\\3&1", "硬件 ID：PCI\\VEN_8086&DEV_A110", "当前链路：Gen3 · 8 GT/s · ×4 / 最大链路：Gen4 · 16 GT/s · ×4", "位置：PCI 总线 0", "位置路径：PCIROOT(0)#PCI(1C00)", "上级设备：ACPI\\PNP0A08\\0", "DevNode 状态：0x0180200A / 问题代码：0", "WMI：not implemented", "系统信息原始摘要：" + Environment.NewLine + "未获取" })
                Assert.Contains(part, report);
            // With Msinfo unset the summary read "未获取"; once set, its text ends the report,
            // followed by one newline.
            s.Msinfo = "Kernel DMA Protection\tOn";
            Assert.EndsWith("系统信息原始摘要：" + Environment.NewLine + "Kernel DMA Protection\tOn" + Environment.NewLine, s.Report());
        }
    }
}
