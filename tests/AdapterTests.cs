/*
 * Runs COMDeviceAdapter against a WandProcess that serves a serial port, checking its reads and
 * writes, initialisation, ring overflow and its connect and disconnect events. Each test starts
 * the wand with a device number and a list of "key@time" passes, where a trailing "!" marks a
 * pass. It then activates the adapter and blocks in WaitFor until Connect has been raised; every
 * read comes after that. OnEvent feeds a BlockingCollection, which hands events from whatever
 * thread raises them to the test thread. DeviceCommandTests also uses WaitFor.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using WalkMateService;
using Xunit;

namespace WalkMate.Tests
{
    /// <summary>COMDeviceAdapter with the wand stand-in on its serial line.</summary>
    public class AdapterTests
    {
        /// <summary>
        /// Takes events in arrival order and drops those of other types until one matches. Each
        /// take waits up to 20 s, so the timeout only comes after 20 s with no event at all, not
        /// after 20 s in total. The exception's message is the awaited type.
        /// </summary>
        internal static void WaitFor(BlockingCollection<AdapterEventType> events, AdapterEventType type)
        {
            AdapterEventType t;
            while (events.TryTake(out t, 20000))
                if (t == type) return;
            throw new TimeoutException(type.ToString());
        }

        [Fact]
        public void AdapterReadsAndInitialisesTheWand()
        {
            // The year is taken from the clock, so the first pass falls in last year and the
            // second in this one.
            int year = DateTime.UtcNow.Year;
            // The first pass was last year: its year is rebuilt from the stored offset.
            using (var wand = new WandProcess().Start(42, "3000000001@" + (year - 1) + "-03-05T10:07", "17@" + year + "-03-05T22:59!"))
            {
                var adapter = new COMDeviceAdapter(null, wand.Port);
                var events = new BlockingCollection<AdapterEventType>();
                adapter.OnEvent += (a, e) => events.Add(e.EventType);
                // Activation starts the adapter; reads wait for the Connect event below.
                adapter.Active = true;
                WaitFor(events, AdapterEventType.Connect);
                Assert.True(adapter.DeviceConnected);

                Assert.Equal(42, adapter.ReadDeviceNumber());
                // A wand that has never been initialised reports 2000-01-01 UTC until InitDevice
                // writes its own time.
                Assert.Equal(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc), adapter.ReadInitDateTime());
                Assert.Equal(256, adapter.ReadI2CMemorySize());
                EventMarker m = adapter.ReadEventMarker();
                // Two passes leave the marker at 16. In the overflow test 34 passes also give 16,
                // with 32 kept. The asserted values fit eight bytes per pass in the 256-byte
                // memory: 2 × 8 = 16, and (34 − 32) × 8 = 16.
                Assert.Equal(16, m.Address);
                Assert.False(m.Overflow);
                // The wand's clock runs near the current time, so a two-minute margin is enough.
                Assert.True(Math.Abs((adapter.ReadClockState().ClockValue - DateTime.UtcNow).TotalMinutes) < 2);
                DeviceEventEntry[] read = adapter.ReadEvents();
                // Keys come back in the order they were written. 3000000001 does not fit in an
                // int, which is why the keys are compared as uint.
                Assert.Equal(new uint[] { 3000000001, 17 }, read.Select(x => x.KeyNumber));
                Assert.Equal(new[] { new DateTime(year - 1, 3, 5, 10, 7, 0), new DateTime(year, 3, 5, 22, 59, 0) }, read.Select(x => x.DateTime));
                // The first argument 0 gives OK and 8 gives Low; only the second pass was given
                // the "!".
                Assert.Equal(DeviceBatteryState.OK, adapter.ReadBatteryState(0, false));
                Assert.Equal(DeviceBatteryState.Low, adapter.ReadBatteryState(8, false));

                // In 12-hour mode noon is written as 12 with the PM bit, and read back as noon.
                DeviceClockState clock = adapter.ReadClockState();
                // The mode bit is set in RawData before ClockValue is assigned, and the assertion
                // expects the byte to still hold that bit alongside the encoded hour.
                clock.RawData[4] |= 0x80;
                clock.ClockValue = new DateTime(year, 3, 5, 12, 30, 0, DateTimeKind.Utc);
                Assert.Equal(0xD2, clock.RawData[4]);
                Assert.True(adapter.WriteClockState(clock));
                // Noon read back as hour 12, not 0, shows the PM bit was kept on the round trip.
                Assert.Equal(12, adapter.ReadClockState().ClockValue.Hour);

                // InitDevice returns the time it wrote. The asserts below show that it also resets
                // the marker to 0 and empties the event list.
                DateTime init = adapter.InitDevice();
                Assert.Equal(init, adapter.ReadInitDateTime());
                Assert.Equal(0, adapter.ReadEventMarker().Address);
                Assert.Empty(adapter.ReadEvents());
                Assert.True(adapter.WriteDeviceNumber(43));
                Assert.Equal(43, adapter.ReadDeviceNumber());

                // Stopping the wand process takes the port away, and the adapter reports
                // Disconnected.
                wand.Stop();
                WaitFor(events, AdapterEventType.Disconnected);
                Assert.False(adapter.DeviceConnected);
                adapter.Dispose();
            }
        }

        [Fact]
        public void OverflowedRingIsReadOldestFirst()
        {
            // Keys 1 to 34, one minute apart (k % 60 never wraps for k ≤ 34): two more than the 32
            // the ring keeps.
            var keys = Enumerable.Range(1, 34).Select(k => k + "@2026-01-01T08:" + (k % 60).ToString("00")).ToArray();
            using (var wand = new WandProcess().Start(5, keys))
            {
                var adapter = new COMDeviceAdapter(null, wand.Port);
                var events = new BlockingCollection<AdapterEventType>();
                adapter.OnEvent += (a, e) => events.Add(e.EventType);
                adapter.Active = true;
                WaitFor(events, AdapterEventType.Connect);
                EventMarker m = adapter.ReadEventMarker();
                Assert.True(m.Overflow);
                Assert.Equal(16, m.Address);
                // The two oldest passes were overwritten. Range(3, 32) yields keys 3 to 34, read
                // oldest first even though the ring wrapped.
                Assert.Equal(Enumerable.Range(3, 32).Select(k => (uint)k), adapter.ReadEvents().Select(x => x.KeyNumber));
                // Stopping a connected adapter reports the wand's disconnect.
                adapter.Active = false;
                WaitFor(events, AdapterEventType.Disconnected);
                adapter.Dispose();
            }
        }
    }
}
