/*
 * Checks braking, speed limits, doors, lamps and sounds by driving a fresh ApiProxy through Start,
 * Frame and Press, then asserting on the handle fields and the Panel and Sound arrays. Start
 * rewrites the POR setting for each new proxy, so the settings theory can vary it. Frame times are
 * absolute clock values, so a timed step lands on the first frame at or after its due time.
 */
using System.IO;
using Xunit;

namespace BlocklyAts.Tests
{
    // Each test drives ApiProxy as the simulator does. They share the POR.ini beside the DLL, so
    // they stay in this one class, which xunit runs one test at a time.
    public class AtsProgramTests
    {
        private const int Stopped = -10000;
        private ApiProxy _c;

        private ApiProxy Start(string por = "1")
        {
            var ini = Path.Combine(Path.GetDirectoryName(typeof(ApiProxy).Assembly.Location), "POR.ini");
            // Deleted first so an earlier test's file does not carry over. With por null no file
            // is written, and the program runs on its defaults.
            File.Delete(ini);
            if (por != null)
            {
                File.WriteAllText(ini, "[POR]\n0=" + por + "\n");
            }
            _c = new ApiProxy();
            _c.Load();
            _c.SetVehicleSpec(8);
            _c.Initialize(0);
            return _c;
        }

        private void Frame(int time, double speed = 0, double bc = 0)
        {
            _c.Elapse(time, speed, bc);
        }

        private void Press(int key)
        {
            // Down and up happen with no frame between, so the key is no longer held when the next
            // frame runs.
            _c.KeyDown(key);
            _c.KeyUp(key);
        }

        [Fact]
        public void Start_HoldsEmergencyBrakeWithLampsAndSounds()
        {
            // Expects brake 9 over the driver's 2 at start, with lamps 11 and 12 lit, sound 0 at 0
            // (the full-volume loop value) and sound 91 at 1.
            var c = Start();
            c.SetBrake(2);
            Frame(0, 0, 400);
            Assert.Equal(9, c.EData_Handles_BrakeNotch);
            Assert.Equal(1, c.Panel[11]);
            Assert.Equal(1, c.Panel[12]);
            Assert.Equal(0, c.Sound[0]);
            Assert.Equal(1, c.Sound[91]);
        }

        [Theory]
        [InlineData("0", 100, 9)]
        [InlineData(null, 60, 9)]
        [InlineData("2", 40, 0)]
        public void Settings_GiveSpeedLimit_AndTwoTurnsAtsOff(string por, double limit, int firstBrake)
        {
            // Expects POR 0 to give a 100 km/h limit, no file a 60 km/h limit, and POR 2 a 40 km/h
            // limit with no brake at start. Power is kept at the limit plus 1.6 and cut at plus
            // 1.8, for example 101.6 and 101.8 for POR 0.
            var c = Start(por);
            Frame(0);
            Assert.Equal(firstBrake, c.EData_Handles_BrakeNotch);
            Press(3);
            c.SetPower(4);
            Frame(100, limit + 1.6);
            Assert.Equal(4, c.EData_Handles_PowerNotch);
            Frame(200, limit + 1.8);
            Assert.Equal(0, c.EData_Handles_PowerNotch);
        }

        [Fact]
        public void KeyThree_ResetsAts()
        {
            var c = Start();
            c.SetBrake(2);
            Frame(0);
            // KeyDown alone already starts sound 24; the release shows on the next frame.
            c.KeyDown(3);
            Assert.Equal(1, c.Sound[24]);
            Frame(100);
            Assert.Equal(2, c.EData_Handles_BrakeNotch);
            Assert.Equal(0, c.Panel[12]);
            Assert.Equal(Stopped, c.Sound[0]);
        }

        [Theory]
        [InlineData(900, 0, true)]
        [InlineData(920, 0, false)]
        [InlineData(500, 1, false)]
        public void StopBeaconPair_TripsWithinWindowUntilReset(int gap, int signal, bool trips)
        {
            var c = Start();
            Frame(0);
            Press(3);
            Frame(1000);
            c.SetBeacon(0, 1, signal, 0);
            // The second beacon comes gap ms after the first. Expected: 900 ms at signal 0 trips,
            // 920 ms does not, and signal 1 does not trip at 500 ms.
            Frame(1000 + gap);
            c.SetBeacon(0, 0, signal, 0);
            // Nothing is braked yet when the second beacon arrives; the trip shows only after the
            // later frames.
            Assert.Equal(0, c.EData_Handles_BrakeNotch);
            Frame(2000);
            Frame(3000);
            Assert.Equal(trips ? 9 : 0, c.EData_Handles_BrakeNotch);
            Assert.Equal(trips ? 1 : 0, c.Panel[12]);
            Press(3);
            Frame(3100);
            Assert.Equal(0, c.EData_Handles_BrakeNotch);
        }

        [Fact]
        public void Overspeed_CutsPowerAtOnce_ReleasesBelowLimitLessOneAndAHalf()
        {
            var c = Start();
            Frame(0);
            Press(3);
            c.SetPower(4);
            // The default POR 1 gives a 60 km/h limit, and 61.8 cuts power in the same frame.
            Frame(100, 61.8);
            Assert.Equal(0, c.EData_Handles_PowerNotch);
            Assert.Equal(1, c.Panel[199]);
            // 58.6 is still above 60 - 1.5 = 58.5, so power stays cut. 58.4 is below, and the
            // release is checked after the second such frame.
            Frame(200, 58.6);
            Assert.Equal(0, c.EData_Handles_PowerNotch);
            Frame(300, 58.4);
            Frame(400, 58.4);
            Assert.Equal(4, c.EData_Handles_PowerNotch);
            Assert.Equal(0, c.Panel[199]);
            c.SetBeacon(20, 30, 0, 0);
            // Beacon 20 with 30 is expected to set a 30 km/h limit, so 31.8 cuts power.
            Frame(500, 31.8);
            Assert.Equal(0, c.EData_Handles_PowerNotch);
        }

        [Fact]
        public void DoorSwitch_OpensOnSevenAndClosesFiveSecondsAfterEight()
        {
            var c = Start();
            Frame(0);
            Assert.Equal(1, c.Panel[101]);
            c.KeyDown(7);
            Assert.Equal(1, c.Sound[81]);
            Frame(100);
            Assert.Equal(1, c.Panel[196]);
            Assert.Equal(1, c.Panel[197]);
            Assert.Equal(0, c.Panel[101]);
            Assert.Equal(1, c.Sound[83]);
            c.KeyUp(7);
            Assert.Equal(1, c.Sound[82]);
            Assert.Equal(Stopped, c.Sound[81]);
            c.KeyDown(8);
            Assert.Equal(1, c.Sound[81]);
            c.KeyUp(8);
            Frame(200);
            Assert.Equal(1, c.Sound[87]);
            Assert.Equal(Stopped, c.Sound[83]);
            // Key 8 came after the frame at 100, so five seconds later is 5100: at 5099 the lamp
            // is still off, and at 5100 it is on.
            Frame(5099);
            Assert.Equal(0, c.Panel[101]);
            Frame(5100);
            Assert.Equal(1, c.Panel[101]);
            Assert.Equal(1, c.Sound[31]);
            Assert.Equal(0, c.Panel[197]);
            Assert.Equal(0, c.Panel[196]);
        }

        [Fact]
        public void StationDoors_CutPowerAndPlayAnnouncementWhileAtsIsNotTripped()
        {
            var c = Start();
            // The beacon and the open doors come before the first frame. Power stays cut while the
            // doors are open, and sound 40 waits for the ATS reset by key 3.
            c.SetBeacon(70, 40, 0, 0);
            c.SetPower(3);
            c.DoorOpen();
            Frame(0);
            Assert.Equal(0, c.EData_Handles_PowerNotch);
            Assert.Equal(0, c.Panel[101]);
            Assert.Equal(Stopped, c.Sound[40]);
            Press(3);
            Frame(100);
            Assert.Equal(1, c.Sound[40]);
            c.DoorClose();
            Frame(200);
            Assert.Equal(3, c.EData_Handles_PowerNotch);
            Assert.Equal(1, c.Panel[101]);
            Assert.Equal(Stopped, c.Sound[40]);
        }

        [Fact]
        public void CabLamps_ShowReverserAndType10Beacon()
        {
            var c = Start();
            // These are the expected values of panel 195 for reverser -1, 0 and 1, in that order.
            int[] lamp = { 2, 0, 1 };
            for (var r = -1; r <= 1; r++)
            {
                c.SetReverser(r);
                Frame(100 * (r + 2));
                Assert.Equal(lamp[r + 1], c.Panel[195]);
            }
            c.SetBeacon(10, 1, 0, 0);
            Frame(400);
            Assert.Equal(1, c.Panel[200]);
            c.SetBeacon(10, 5, 0, 0);
            Frame(500);
            Assert.Equal(0, c.Panel[200]);
        }

        [Fact]
        public void Buzzers_KeyZeroWhileHeld_KeyTwoForFiveSeconds()
        {
            var c = Start();
            Frame(0);
            Assert.Equal(Stopped, c.Sound[99]);
            c.KeyDown(0);
            Frame(100);
            Assert.Equal(0, c.Sound[99]);
            c.KeyUp(0);
            Frame(200);
            Assert.Equal(Stopped, c.Sound[99]);
            Press(2);
            // Key 2 came after the frame at 200, so its five seconds end at 5200.
            Frame(5199);
            Assert.Equal(1, c.Sound[98]);
            Frame(5200);
            Assert.Equal(Stopped, c.Sound[98]);
        }

        [Theory]
        [InlineData(0, 149, 1, Stopped)]
        [InlineData(0, 150, Stopped, Stopped)]
        [InlineData(5, 29, 1, Stopped)]
        [InlineData(9, 400, Stopped, 1)]
        public void BrakeSounds_FollowNotchAndPressure(int notch, double bc, int s90, int s91)
        {
            var c = Start();
            Frame(0);
            Press(3);
            c.SetBrake(notch);
            Frame(100, 0, bc);
            Assert.Equal(s90, c.Sound[90]);
            Assert.Equal(s91, c.Sound[91]);
        }
    }
}
