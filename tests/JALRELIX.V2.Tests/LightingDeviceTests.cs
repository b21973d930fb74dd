/*
 * Drives the lighting services and reads chosen registers back through separate reader instances,
 * so each assertion checks what reached the device rather than the writer's own state. Other tests
 * check that starting an effect ends the one running before it, and that memory mode names and
 * effect ids map both ways.
 */
using System.Threading;
using System.Threading.Tasks;
using JALRELIX.V2.Services.LightAdjustment;
using Xunit;

namespace JALRELIX.V2.Tests
{
    // The device stand-ins keep one register file per process: these tests share a class, so they run one after another.
    public class LightingDeviceTests
    {
        /// <summary>
        /// A new SMBus service is opened for each read and disposed afterwards, and Initialize must
        /// succeed before ReadDataAsync. The returned array is compared whole, so the length
        /// decides how many bytes are checked.
        /// </summary>
        private static async Task<byte[]> ReadSmbus(int command, int length)
        {
            using var smbus = new AmdSmbusService();
            Assert.True(smbus.Initialize());
            return await smbus.ReadDataAsync(command, length);
        }

        [Fact]
        public async Task MainboardZoneGetsStaticColourThenBreathModeWithSpeedAndBrightness()
        {
            var controller = new LightingEffectController();

            // The partition is selected by name before any colour or mode write.
            Assert.True(await controller.SelectPartitionByDeviceNameAsync("5V_ARGB_3"));
            Assert.True(await controller.SetSingleColorAsync(0x12, 0x34, 0x56));
            // One SetSingleColorAsync call changes three registers: two single bytes, plus the
            // three colour bytes in R, G, B order.
            Assert.Equal(new byte[] { 0x02 }, await ReadSmbus(0x0E, 1));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56 }, await ReadSmbus(0x1A, 3));
            Assert.Equal(new byte[] { 0x06 }, await ReadSmbus(0x10, 1));

            Assert.True(await controller.EnableBreathModeAsync());
            Assert.True(await controller.SetBreathSpeedAsync(3));
            Assert.True(await controller.SetBrightnessAsync(7));
            // After breath mode, the byte read at 0x10 changes from 6 to 8, and speed and
            // brightness appear as the raw values 3 and 7 in their own registers.
            Assert.Equal(new byte[] { 0x08 }, await ReadSmbus(0x10, 1));
            Assert.Equal(new byte[] { 3 }, await ReadSmbus(0x1D, 1));
            Assert.Equal(new byte[] { 7 }, await ReadSmbus(0x3E, 1));
        }

        [Fact]
        public async Task X870SyncWritesTheMaskOfTheSelectedZones()
        {
            var controller = new LightingEffectController();

            // The second read is 0x06 with nothing of the first call's 0x09 left, so each sync
            // call replaces the earlier value rather than adding zones to it.
            Assert.True(await controller.ApplyX870ESyncAsync(new[] { "5V_ARGB_1", "MOS_5VARGB" }));
            Assert.Equal(new byte[] { 0x09 }, await ReadSmbus(0x09, 1));
            Assert.True(await controller.ApplyX870ESyncAsync(new[] { "5V_ARGB_2", "5V_ARGB_3" }));
            Assert.Equal(new byte[] { 0x06 }, await ReadSmbus(0x09, 1));
        }

        [Fact]
        public async Task StartingAnEffectStopsTheOneBefore()
        {
            var controller = new LightingEffectController();
            using var stop = new CancellationTokenSource();

            // Each earlier effect's task is expected to complete once the next effect starts.
            // WhenAny against a 5 s delay turns a task that never finishes into a failed assertion
            // instead of a hung test.
            var aurora = controller.StartAuroraEffectAsync();
            await Task.Delay(300); // mid-transition
            var blink = controller.StartBlinkEffectAsync(0x10, 0x20, 0x30, 0);
            Assert.Same(aurora, await Task.WhenAny(aurora, Task.Delay(5000)));
            var pulse = controller.StartPulseEffectAsync(0x40, 0x50, 0x60, 100, stop.Token);
            Assert.Same(blink, await Task.WhenAny(blink, Task.Delay(5000)));
            // Pulse is the last effect and nothing starts after it, so only cancelling its token
            // ends it.
            stop.Cancel();
            Assert.Same(pulse, await Task.WhenAny(pulse, Task.Delay(5000)));
        }

        [Fact]
        public void GraphicsCardTakesACustomColourEffect()
        {
            // The writer is disposed before the reader opens, so the values must outlast the first
            // service instance.
            using (var writer = new GraphicsI2cService())
            {
                Assert.True(writer.Initialize());
                Assert.True(writer.WriteByte(0x10, 6));
                Assert.True(writer.Write(0x1A, new byte[] { 0xAA, 0xBB, 0xCC }));
            }
            using var reader = new GraphicsI2cService();
            Assert.True(reader.Initialize());
            Assert.Equal(new byte[] { 6 }, reader.Read(0x10, 1));
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC }, reader.Read(0x1A, 3));
        }

        [Fact]
        public async Task AllOffClosesMainboardAndGraphicsCard()
        {
            // Each device is closed through its own separate call, and both then read back 7 at
            // the same register.
            Assert.True(await new LightingEffectController().EnableCloseModeAsync());
            Assert.True(await new EneLedService().SetGraphicsLedEffectAsync(0, "off", 0, 0, 0, 0));

            Assert.Equal(new byte[] { 0x07 }, await ReadSmbus(0x10, 1));
            using var reader = new GraphicsI2cService();
            Assert.True(reader.Initialize());
            Assert.Equal(new byte[] { 0x07 }, reader.Read(0x10, 1));
        }

        /// <summary>
        /// Each row gives a mode name, the id it maps to, and the name that id maps back to. The
        /// last three rows show that names ignore case, that "strobing" is taken as Flashing, and
        /// that an unknown name falls back to Static with id 1.
        /// </summary>
        [Theory]
        [InlineData("Static", 1u, "Static")]
        [InlineData("Breathing", 2u, "Breathing")]
        [InlineData("Flashing", 3u, "Flashing")]
        [InlineData("Spectrum Cycle", 4u, "Spectrum Cycle")]
        [InlineData("Rainbow", 5u, "Rainbow")]
        [InlineData("Chase", 7u, "Chase")]
        [InlineData("Chase Fade", 9u, "Chase Fade")]
        [InlineData("random flicker", 13u, "Random Flicker")]
        [InlineData("strobing", 3u, "Flashing")]
        [InlineData("unknown", 1u, "Static")]
        public void MemoryModeNamesMapToEneEffectIdsAndBack(string modeName, uint effectId, string shownName)
        {
            Assert.Equal(effectId, EneLedService.MapModeNameToEffectId(modeName));
            Assert.Equal(shownName, EneLedService.MapEffectIdToModeName(effectId));
        }
    }
}
