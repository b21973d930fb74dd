/*
 * Exercises the monitoring services on the machine running the tests, plus the firmware version
 * logic. Live readings vary between machines, so those assertions stay loose (ranges, formats, or
 * agreement with what the service itself reports). Firmware parsing is fed fixed text instead.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JALRELIX.V2.Services;
using JALRELIX.V2.ViewModels;
using Xunit;

namespace JALRELIX.V2.Tests
{
    public class MonitorPagesTests
    {
        [Fact]
        public void HardwareMonitorServiceReadsCpuAndMemoryOfThisMachine()
        {
            using HardwareMonitorService service = new HardwareMonitorService();
            // The test waits up to 5 s for MemoryUse to leave "0 GB". SpinUntil only returns false
            // on timeout, so the assertions run either way.
            SpinWait.SpinUntil(() => service.MemoryUse != "0 GB", TimeSpan.FromSeconds(5));

            Assert.NotEqual("Unknown CPU", service.CpuName);
            Assert.InRange(service.CpuUsage, 0f, 100f);
            // MemoryUse must parse as a bare number in the current culture. MemoryInfo must end in
            // " GB" and hold more than that suffix.
            Assert.True(float.Parse(service.MemoryUse, CultureInfo.CurrentCulture) > 0);
            Assert.EndsWith(" GB", service.MemoryInfo);
            Assert.NotEqual(" GB", service.MemoryInfo);
        }

        [Fact]
        public void FanPageShowsTheServiceReadingsByHeader()
        {
            using FanMonitorService service = new FanMonitorService();
            // Readings are refreshed once before the view model is built, so both sides are
            // compared from the same snapshot.
            service.RefreshFanData();
            FanControlViewModel viewModel = new FanControlViewModel(service);

            int?[] shown = { viewModel.CpuFanRpm, viewModel.SysFan1Rpm, viewModel.SysFan2Rpm, viewModel.SysFan3Rpm, viewModel.PumpFanRpm, viewModel.GpuFanRpm };
            Assert.Equal(new[] { service.CpuFanRpm, service.SysFan1Rpm, service.SysFan2Rpm, service.SysFan3Rpm, service.PumpFanRpm, service.GpuFanRpm }, shown);
            // With no fan sensors at all, every fan must show as null rather than a number.
            if (service.GetAllFanSensors().Count == 0)
            {
                Assert.All(shown, rpm => Assert.Null(rpm));
            }
        }

        /// <summary>
        /// Each row pairs tool output with the expected result. The latest version differs by
        /// series (V10xx, V11xx, V20xx), matching ignores case and the missing space after the
        /// colon, and text with no version gives "未知" for both values with no update offered.
        /// </summary>
        [Theory]
        [InlineData("Chip F/W version: V1010", "V1010", "V1014", false, true)]
        [InlineData("chip f/w version:V1014", "V1014", "V1014", true, false)]
        [InlineData("Chip F/W version: V1109", "V1109", "V1110", false, true)]
        [InlineData("Chip F/W version: V2016", "V2016", "V2016", true, false)]
        [InlineData("Chip F/W version: V2003", "V2003", "V2005", false, true)]
        [InlineData("no version here", "未知", "未知", false, false)]
        public void FirmwareVersionDecidesWhetherAnUpdateIsOffered(string output, string current, string latest, bool isLatest, bool canUpdate)
        {
            // ParseFirmwareInfo is private and is found through reflection, so renaming it or
            // changing its parameters breaks this test at run time, not at compile time.
            MethodInfo parse = typeof(FirmwareUpdateService).GetMethod("ParseFirmwareInfo", BindingFlags.Instance | BindingFlags.NonPublic);
            var info = (FirmwareUpdateService.FirmwareInfo)parse.Invoke(new FirmwareUpdateService(), new object[] { output });

            Assert.Equal(current, info.CurrentVersion);
            Assert.Equal(latest, info.LatestVersion);
            Assert.Equal(isLatest, info.IsLatest);
            Assert.Equal(canUpdate, info.CanUpdate);
        }

        [Fact]
        public async Task FirmwareCheckWithoutTheUpdateToolsOffersNoUpdate()
        {
            // Without the update tools, the check gives the same "未知" result as unparseable output
            // rather than throwing.
            FirmwareUpdateService.FirmwareInfo info = await new FirmwareUpdateService().CheckFirmwareVersionAsync();

            Assert.Equal("未知", info.CurrentVersion);
            Assert.False(info.CanUpdate);
            Assert.False(info.IsLatest);
        }

        [Fact]
        public void HardwareMonitorDisksStayWholeWhileTheTimerRefreshesThem()
        {
            using HardwareMonitorService service = new HardwareMonitorService();
            // The test waits for the first disk list and lets it settle, then fixes the drive
            // count. For 2.5 s every full enumeration must see that count, so a refresh may never
            // be seen half done.
            SpinWait.SpinUntil(() => service.Disks.Count > 0, TimeSpan.FromSeconds(5));
            Thread.Sleep(200);
            int drives = service.Disks.Count;
            DateTime end = DateTime.Now.AddSeconds(2.5);

            while (DateTime.Now < end)
            {
                int shown = 0;
                foreach (var disk in service.Disks) // as the diagnosis page reads them while the timer runs
                {
                    shown++;
                }
                Assert.Equal(drives, shown);
            }
        }
    }
}
