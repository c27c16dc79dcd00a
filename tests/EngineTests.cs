/*
 * Drives the full capture path against a scripted machine and checks the snapshot it produces: the
 * names and order of the eight checks, the Secure Boot value read from the registry, the UTC+08:00
 * capture stamp, and how the kernel DMA check follows the system-summary report or its absence.
 * Each test changes process-wide state (registry values, environment variables) before scanning
 * and restores what later tests depend on.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Alvonix.Tests
{
    // Runs under Mono on the stand-ins of stubs/: TZDIR, msinfo32.exe on PATH, and Mono's registry at
    // MONO_REGISTRY_PATH, all set by tests/run.sh.
    public class EngineTests
    {
        const string SecureBootKey = @"SYSTEM\CurrentControlSet\Control\SecureBoot\State";

        /// <summary>
        /// Capture fills the snapshot and CaptureDma then adds the kernel DMA result to it, so this
        /// order yields the complete set of checks.
        /// </summary>
        static Snapshot Scan()
        {
            var s = Engine.Capture();
            Engine.CaptureDma(s);
            return s;
        }

        static Check Named(Snapshot s, string name)
        {
            return s.Checks.Single(c => c.Name == name);
        }

        [Theory]
        [InlineData(1, "已启用")]
        [InlineData(0, "已关闭")]
        [InlineData(null, "无法确认")]
        public void ScanGivesEightChecksInWindowOrder(int? secureBoot, string expected)
        {
            // The null case deletes the value with throwOnMissingValue false, so it works whether
            // or not an earlier case wrote it.
            if (secureBoot.HasValue) Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + SecureBootKey, "UEFISecureBootEnabled", secureBoot.Value, RegistryValueKind.DWord);
            else using (var key = Registry.LocalMachine.OpenSubKey(SecureBootKey, true)) if (key != null) key.DeleteValue("UEFISecureBootEnabled", false);
            var s = Scan();
            Assert.Equal(new[] { "AMD SVM / AMD-V", "Intel VMX / VT-x", "虚拟化固件状态", "IOMMU / VT-d", "内核 DMA 保护", "Secure Boot / 安全启动", "当前进程令牌", "本地安全策略" }, s.Checks.Select(c => c.Name));
            Assert.Equal(expected, Named(s, "Secure Boot / 安全启动").Value);
            Assert.EndsWith(" (UTC+08:00)", s.Captured);
            // The first 19 characters are the time stamp; it must fall between two minutes before
            // and one minute after the current UTC time plus eight hours, whatever the machine's
            // own zone.
            var captured = DateTime.ParseExact(s.Captured.Substring(0, 19), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.InRange((captured - DateTime.UtcNow.AddHours(8)).TotalMinutes, -2, 1);
        }

        [Theory]
        [InlineData("On", "已启用", "good")]
        [InlineData("Off", "已关闭", "warn")]
        [InlineData(null, "无法确认", "neutral")]
        public void KernelDmaComesFromTheSystemSummary(string reported, string expected, string tone)
        {
            // Setting null removes the variable, so the report lacks the field; the finally block
            // clears it for later tests.
            Environment.SetEnvironmentVariable("MSINFO32_KERNEL_DMA", reported);
            try {
                var dma = Named(Scan(), "内核 DMA 保护");
                Assert.Equal(expected, dma.Value);
                Assert.Equal(tone, dma.Tone);
                Assert.Contains(reported == null ? "未找到内核 DMA 保护字段" : "Kernel DMA Protection\t" + reported, dma.Evidence);
            } finally { Environment.SetEnvironmentVariable("MSINFO32_KERNEL_DMA", null); }
        }

        [Fact]
        public void KernelDmaWithoutAReportStaysUnknown()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // With PATH pointing nowhere the summary tool cannot start, so the check stays unknown
            // and an error line repeats its evidence after the check name.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            try {
                var s = Scan();
                Assert.Equal("无法确认", Named(s, "内核 DMA 保护").Value);
                Assert.Contains(s.Errors, e => e == "内核 DMA 保护：" + Named(s, "内核 DMA 保护").Evidence);
            } finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
