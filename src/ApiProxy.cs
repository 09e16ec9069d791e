/*
 * Passes each simulator call on to AtsProgram and holds what that program reads and writes:
 * vehicle data, handle positions, key states, and the panel and sound arrays. Load builds the
 * timer and settings helper, then the program. Until Load has run, any call that reaches the
 * program throws NullReferenceException. Each Elapse stores the frame's data and the driver's
 * notches, then runs due timers and the program.
 */
namespace BlocklyAts
{
    // The plug-in's start: the simulator creates this class, calls it, and reads back the panel,
    // the sounds and the handles after each frame.
    public class ApiProxy
    {
        private AtsProgram _p;
        private FunctionCompanion _f;
        /// <summary>
        /// These are the driver's notches from SetPower and SetBrake. They are kept apart from the
        /// EData_ handle fields so that each Elapse can restore them after the program overrode the
        /// handles in the frame before.
        /// </summary>
        private int _power;
        private int _brake;

        public int VSpec_BrakeNotches;
        public double EData_Vehicle_Speed;
        public double EData_Vehicle_BcPressure;
        public int EData_Handles_Reverser;
        public int EData_Handles_BrakeNotch;
        public int EData_Handles_PowerNotch;
        public bool LegacyDoorState;
        /// <summary>
        /// Indexed by key number. A key outside 0-15 throws IndexOutOfRangeException in KeyDown or
        /// KeyUp before the program is called.
        /// </summary>
        public readonly bool[] KeyState = new bool[16];
        public readonly int[] Panel = new int[256];
        public readonly int[] Sound = new int[256];

        public void Load()
        {
            for (var i = 0; i < Sound.Length; i++)
            {
                // -10000 is what SetLegacySoundLV gives for volume 0, so every sound starts
                // stopped.
                Sound[i] = -10000;
            }
            _f = new FunctionCompanion();
            _p = new AtsProgram(this, _f);
            _p.Load();
        }

        public void SetVehicleSpec(int brakeNotches)
        {
            VSpec_BrakeNotches = brakeNotches;
        }

        public void Initialize(int index)
        {
            _p.Initialize(index);
        }

        // Once a frame: the clock in ms, speed in km/h and brake-cylinder pressure.
        public void Elapse(int time, double speed, double bcPressure)
        {
            // The handle fields are reset to the driver's notches before timers and the program
            // run, so their handlers read this frame's values.
            EData_Vehicle_Speed = speed;
            EData_Vehicle_BcPressure = bcPressure;
            EData_Handles_PowerNotch = _power;
            EData_Handles_BrakeNotch = _brake;
            _f.Elapse(time, _p);
            _p.Elapse();
        }

        public void SetPower(int notch)
        {
            _power = notch;
        }

        public void SetBrake(int notch)
        {
            _brake = notch;
        }

        public void SetReverser(int pos)
        {
            EData_Handles_Reverser = pos;
        }

        public void KeyDown(int key)
        {
            KeyState[key] = true;
            _p.KeyDown(key);
        }

        public void KeyUp(int key)
        {
            KeyState[key] = false;
            _p.KeyUp(key);
        }

        public void SetBeacon(int type, int optional, int signal, double distance)
        {
            _p.SetBeacon(type, optional, signal, distance);
        }

        public void SetSignal(int signal)
        {
            _p.SetSignal(signal);
        }

        public void HornBlow(int type)
        {
            _p.HornBlow(type);
        }

        public void DoorOpen()
        {
            // Set before the handlers run, so they read the new state.
            LegacyDoorState = true;
            _p.DoorChange();
            _p.DoorChangeAny();
        }

        public void DoorClose()
        {
            LegacyDoorState = false;
            _p.DoorChange();
            _p.DoorChangeAny();
        }

        public void PerformAI()
        {
            _p.PerformAI();
        }

        public void Unload()
        {
            _p.Unload();
        }

        public void SetPanel(int i, int v)
        {
            Panel[i] = v;
        }

        public void SetLegacySound(int i, int state)
        {
            Sound[i] = state;
        }

        // Volume 0-100: 100 loops at full volume, 0 is stopped.
        public void SetLegacySoundLV(int i, double volume)
        {
            // Example: volume 50 gives (50 - 100) * 100 = -5000, while 100 gives 0 and 0 gives
            // -10000. The cast truncates toward zero.
            Sound[i] = (int)((volume - 100) * 100);
        }

        // Type 0 is the brake, 1 the power; the override holds for this frame.
        public void SetHandle(int type, int pos)
        {
            // Any type other than 0, not only 1, writes the power notch.
            if (type == 0)
            {
                EData_Handles_BrakeNotch = pos;
            }
            else
            {
                EData_Handles_PowerNotch = pos;
            }
        }
    }
}
