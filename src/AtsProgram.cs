/*
 * Runs a train-protection and cab-feedback script for a train simulator. Load sets every flag
 * except Mbzr and reads the speed limit from POR.ini. KeyDown, KeyUp and SetBeacon mostly change
 * fields and start or cancel named timers. Elapse is called repeatedly and turns those fields and
 * the vehicle data into handle overrides, panel values and sound commands. Timer expiries arrive
 * through the _etimertick_ methods, whose suffix matches the name passed to SetTimer, and all
 * state lives in the dynamic fields these entry points share.
 */
using System.Windows.Forms;

namespace BlocklyAts
{
    public class AtsProgram
    {
        /// <summary>
        /// While true, Elapse forces brake handle 0 to ATSR2() every call. Load and Initialize set
        /// it, SetBeacon sets it through ATScheck2, and only key 3 clears it.
        /// </summary>
        private dynamic ATSR;
        private dynamic DRON1;
        private dynamic JS;
        /// <summary>
        /// Marks an open window after a type-0 beacon with optional 1. It is cleared when the 920
        /// ms "ATSR" timer fires or the brakes apply.
        /// </summary>
        private dynamic ATScheck1;
        private dynamic DrSW_Opn1;
        private dynamic section0;
        private dynamic DROFF1;
        private dynamic KTstop;
        /// <summary>
        /// Holds a sound index set by type-70 beacons. It is played while the doors are open and
        /// ATSR is false.
        /// </summary>
        private dynamic O_ann;
        private dynamic swON;
        private dynamic Mbzr;
        /// <summary>
        /// Overspeed limit in the same units as EData_Vehicle_Speed. Load sets it from the config,
        /// and type-20 beacons replace it.
        /// </summary>
        private dynamic POR_v;
        private dynamic POR;
        private dynamic UBcut;
        private dynamic ATScheck2;
        private ApiProxy _c;
        private FunctionCompanion _f;
        /// <summary>
        /// Closes the beacon window so a later optional-0 beacon cannot arm ATScheck2. Elapse calls
        /// it on every update while ATSR is set.
        /// </summary>
        private void ATStimer()
        {
            ATScheck1 = false;
            _f.CancelTimer("ATSR", false);
        }

        /// <summary>
        /// Returns one notch above VSpec_BrakeNotches, the brake value forced while ATSR holds.
        /// With 8 notches it gives 9.
        /// </summary>
        private dynamic ATSR2()
        {
            return C.Add(_c.VSpec_BrakeNotches, 1);
        }

        public AtsProgram(ApiProxy c, FunctionCompanion f)
        {
            _c = c;
            _f = f;
        }

        public void Load()
        {
            DrSW_Opn1 = false;
            DROFF1 = false;
            DRON1 = true;
            swON = false;
            POR = false;
            JS = false;
            UBcut = false;
            KTstop = false;
            O_ann = false;
            ATScheck1 = false;
            ATScheck2 = false;
            ATSR = true;
            section0 = false;
            // POR speeds are stored in POR.ini as an index: 0 gives 100, 1 and any
            // unknown value give 60, and 2 gives 40. Config value 2 also turns off the whole ATS
            // block in Elapse.
            _f.LoadConfig("POR.ini");
            // GetConfig is read again in each branch. An unreadable value falls to the else
            // branch, as noted above.
            if (_f.GetConfig("POR", "0", null) == 0)
            {
                POR_v = 100;
            }
            else if (_f.GetConfig("POR", "0", null) == 1)
            {
                POR_v = 60;
            }
            else if (_f.GetConfig("POR", "0", null) == 2)
            {
                POR_v = 40;
            }
            else
            {
                POR_v = 60;
            }
        }

        public void Elapse()
        {
            // Door switch state machine. Key 7 sets DrSW_Opn1, and this branch then marks the
            // doors as commanded open. Key 8 clears it and starts the 5-second "CLt1" timer, which
            // restores DRON1.
            if (DrSW_Opn1 == true)
            {
                _f.CancelTimer("CLt1", false);
                _c.SetLegacySound(C.Int(87), -10000);
                _c.SetPanel(C.Int(101), C.Int(0));
                DRON1 = false;
                DROFF1 = true;
                _c.SetLegacySound(C.Int(83), 1);
            }
            else if (DrSW_Opn1 == false)
            {
                DROFF1 = false;
                _c.SetLegacySound(C.Int(83), -10000);
                // Between key 8 and the CLt1 tick DRON1 stays false, so sound 87 plays for up to 5
                // seconds.
                if (DROFF1 == false && DRON1 == false)
                {
                    _c.SetLegacySound(C.Int(87), 1);
                }
            }
            if (UBcut == false)
            {
                if (DROFF1 == true)
                {
                    _c.SetLegacySound(C.Int(33), -10000);
                    _c.SetLegacySoundLV(C.Int(32), C.Dbl(100));
                }
                else
                {
                    _c.SetLegacySound(C.Int(32), -10000);
                    _c.SetLegacySound(C.Int(33), 1);
                }
            }
            else
            {
                _c.SetLegacySound(C.Int(32), -10000);
                _c.SetLegacySound(C.Int(33), -10000);
            }
            // With the doors open, handle 1 is held at 0 on every update.
            if (_c.LegacyDoorState)
            {
                _c.SetHandle(1, C.Int(0));
                if (ATSR == true)
                {
                    _c.SetLegacySound(C.Int(O_ann), -10000);
                }
                else
                {
                    _c.SetLegacySound(C.Int(O_ann), 1);
                }
            }
            else
            {
                _c.SetLegacySound(C.Int(O_ann), -10000);
            }
            if (DRON1 == true && !_c.LegacyDoorState)
            {
                _c.SetPanel(C.Int(101), C.Int(1));
                _c.SetLegacySound(C.Int(31), 1);
            }
            else
            {
                _c.SetPanel(C.Int(101), C.Int(0));
                _c.SetLegacySound(C.Int(31), -10000);
            }
            if (!(DRON1 == true))
            {
                _c.SetPanel(C.Int(197), C.Int(1));
            }
            else
            {
                _c.SetPanel(C.Int(197), C.Int(0));
            }
            // POR uses hysteresis. With POR_v 60 it sets above 61.7 and clears below 58.5, so the
            // speed does not chatter at the limit. The second block runs in the same call, so
            // handle 1 is cut as soon as POR sets.
            if (POR == false)
            {
                _c.SetPanel(C.Int(199), C.Int(0));
                if (_c.EData_Vehicle_Speed > C.Add(POR_v, 1.7))
                {
                    POR = true;
                }
            }
            if (POR == true)
            {
                _c.SetHandle(1, C.Int(0));
                _c.SetPanel(C.Int(199), C.Int(1));
                if (_c.EData_Vehicle_Speed < C.Sub(POR_v, 1.5))
                {
                    POR = false;
                }
            }
            if (Mbzr == true)
            {
                _c.SetLegacySoundLV(C.Int(99), C.Dbl(100));
            }
            else
            {
                _c.SetLegacySound(C.Int(99), -10000);
            }
            // While JS is false, SetTimer("JS", 5000) is called on every update. Key 2 sets JS,
            // and sound 98 then plays until the JS tick clears it.
            if (JS == false)
            {
                _f.SetTimer("JS", C.Int(5000), C.Bool(false));
            }
            else
            {
                _c.SetLegacySound(C.Int(98), 1);
            }
            // This reads the config value, not POR_v, so a type-20 beacon does not switch the ATS
            // block on or off.
            if (!(_f.GetConfig("POR", "0", null) == 2))
            {
                // ATScheck2 is never cleared here. After a trip, ATSR is re-asserted on every
                // update until key 3 resets both flags.
                if (ATScheck2 == true)
                {
                    ATSR = true;
                }
                if (ATSR)
                {
                    _c.SetHandle(0, C.Int(ATSR2()));
                    _c.SetLegacySoundLV(C.Int(0), C.Dbl(100));
                    _c.SetPanel(C.Int(12), C.Int(1));
                    ATStimer();
                }
                else
                {
                    _c.SetLegacySound(C.Int(0), -10000);
                    _c.SetPanel(C.Int(12), C.Int(0));
                }
                // Panel 11 lights when the ATS is released or a type-0 optional-1 beacon has set
                // section0.
                if (!ATSR == true || section0 == true)
                {
                    _c.SetPanel(C.Int(11), C.Int(1));
                }
                else
                {
                    _c.SetPanel(C.Int(11), C.Int(0));
                }
            }
            if (DROFF1 == true)
            {
                _c.SetPanel(C.Int(196), C.Int(1));
            }
            else
            {
                _c.SetPanel(C.Int(196), C.Int(0));
            }
            if (_c.EData_Handles_Reverser == 1)
            {
                _c.SetPanel(C.Int(195), C.Int(1));
            }
            else if (_c.EData_Handles_Reverser == -1)
            {
                _c.SetPanel(C.Int(195), C.Int(2));
            }
            else
            {
                _c.SetPanel(C.Int(195), C.Int(0));
            }
            if (KTstop == true)
            {
                _c.SetPanel(C.Int(200), C.Int(1));
            }
            else
            {
                _c.SetPanel(C.Int(200), C.Int(0));
            }
            // Sound 90 plays below 150 brake-cylinder pressure with the brake handle at notch 0,
            // or below 30 at any notch. For example, pressure 100 at notch 2 stays silent.
            if (_c.EData_Handles_BrakeNotch == 0 && _c.EData_Vehicle_BcPressure < 150)
            {
                _c.SetLegacySound(C.Int(90), 1);
            }
            else if (_c.EData_Vehicle_BcPressure < 30)
            {
                _c.SetLegacySound(C.Int(90), 1);
            }
            else
            {
                _c.SetLegacySound(C.Int(90), -10000);
            }
            // True only when the brake handle is beyond the highest service notch, such as notch 9
            // with 8 notches.
            if (_c.EData_Handles_BrakeNotch > _c.VSpec_BrakeNotches)
            {
                _c.SetLegacySound(C.Int(91), 1);
            }
            else
            {
                _c.SetLegacySound(C.Int(91), -10000);
            }
        }

        /// <summary>
        /// Leaves the ATS applied (ATSR true) until key 3 releases it, whatever the init index.
        /// </summary>
        public void Initialize(int _pinitindex)
        {
            ATSR = true;
            section0 = true;
        }

        public void KeyDown(int _pkey)
        {
            // The door switch is read from KeyState rather than _pkey, so this check runs on every
            // key press. Key 8 only acts after key 7's open state has reached Elapse (DROFF1
            // true).
            if (DROFF1 == false && _c.KeyState[C.Int(7)])
            {
                DrSW_Opn1 = true;
            }
            else if (DRON1 == false && DROFF1 == true && _c.KeyState[C.Int(8)])
            {
                DrSW_Opn1 = false;
                _f.SetTimer("CLt1", C.Int(5000), C.Bool(false));
            }
            // swON ensures switch sounds 81 and 82 swap only once per press-and-release.
            if (_pkey == C.Int(7) || _pkey == C.Int(8))
            {
                if (swON == false)
                {
                    swON = true;
                    _c.SetLegacySound(C.Int(82), -10000);
                    _c.SetLegacySound(C.Int(81), 1);
                }
            }
            if (_pkey == C.Int(0))
            {
                Mbzr = true;
            }
            // Key 3 resets the ATS by releasing the brake override, clearing section0 and the
            // pending trip, and playing sound 24.
            if (_pkey == C.Int(3))
            {
                ATStimer();
                _c.SetLegacySound(C.Int(24), 1);
                ATSR = false;
                section0 = false;
                ATScheck2 = false;
            }
            if (_pkey == C.Int(2))
            {
                JS = true;
            }
        }

        public void _etimertick_CLt1()
        {
            DRON1 = true;
            _f.CancelTimer("CLt1", false);
        }

        public void _etimertick_JS()
        {
            JS = false;
            _c.SetLegacySound(C.Int(98), -10000);
            _f.CancelTimer("JS", false);
        }

        public void KeyUp(int _pkey)
        {
            if (_pkey == C.Int(7) || _pkey == C.Int(8))
            {
                if (swON == true)
                {
                    _c.SetLegacySound(C.Int(81), -10000);
                    _c.SetLegacySound(C.Int(82), 1);
                    swON = false;
                }
            }
            if (_pkey == C.Int(0))
            {
                Mbzr = false;
            }
        }

        public void SetBeacon(int _pbeaconType, int _pbeaconOptional, int _pbeaconSignal, double _pbeaconDistance)
        {
            // Trip logic runs only for signal values of 0 or below. An optional-1 beacon opens a
            // 920 ms window, and an optional-0 beacon inside that window arms ATScheck2. A second
            // optional-1 beacon does not restart the timer while the window is open.
            if (_pbeaconSignal <= 0)
            {
                if (_pbeaconType == 0)
                {
                    if (_pbeaconOptional == 1)
                    {
                        section0 = true;
                        if (ATScheck1 == false)
                        {
                            ATScheck1 = true;
                            _f.SetTimer("ATSR", C.Int(920), C.Bool(false));
                        }
                    }
                    if (_pbeaconOptional == 0)
                    {
                        if (ATScheck1 == true)
                        {
                            ATScheck2 = true;
                        }
                    }
                }
            }
            // Type-10 beacons set or clear KTstop, which drives panel 200.
            if (_pbeaconType == 10)
            {
                if (_pbeaconOptional == 1)
                {
                    KTstop = true;
                }
                else
                {
                    KTstop = false;
                }
            }
            if (_pbeaconType == 70)
            {
                O_ann = _pbeaconOptional;
            }
            if (_pbeaconType == 20)
            {
                POR_v = _pbeaconOptional;
            }
        }

        /// <summary>
        /// When 920 ms pass without an optional-0 beacon, the window closes and no trip follows.
        /// </summary>
        public void _etimertick_ATSR()
        {
            ATStimer();
        }

        /// <summary>
        /// The simulator entry points from here down accept their calls without changing any state.
        /// </summary>
        public void HornBlow(int _phorntype)
        {
        }

        public void DoorChange()
        {
        }

        public void DoorChangeAny()
        {
        }

        public void SetSignal(int _psignal)
        {
        }

        public void PerformAI()
        {
        }

        public void Unload()
        {
        }
    }
}
