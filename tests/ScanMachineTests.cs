/*
 * Drives ScanMachine against a StandInMachine connected to the process-wide HostMachineAdapter,
 * with a TestParent as the scanner's parent whose logged calls the assertions count or wait for.
 * Each test first calls Connect or Open. Connect drops the previous machine and every status
 * subscription, builds a fresh StandInMachine for the given view, connects it, builds the scanner
 * and subscribes the parent's PlayCamera to status changes. Faults are injected with
 * StandInMachine.SetError, which clears the queued commands and makes the machine ignore new ones
 * until ResumeOnError. Dispose closes the scanner after each test.
 */
using System;
using System.Reflection;
using System.Threading;
using Cyravo.Pilot.Models.Machine;
using Cyravo.ScannerComp.ScanMachine;
using Xunit;

// one machine adapter for the whole process: the tests take turns
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanMachineTests
{
    public class ScanMachineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so every test starts with a
        /// fresh TestParent and no scanner.
        /// </summary>
        readonly TestParent m_Parent = new TestParent();
        StandInMachine m_Machine;
        ScanMachine m_Scanner;

        ScanMachine Connect(string view)
        {
            HostMachineAdapter adapter = HostMachineAdapter.GetInstance(true);
            // Disconnect clears StatusChangedEvent, so handlers left by an earlier test's scanner
            // stop receiving statuses. The adapter's Report also ignores any sender other than the
            // connected machine, which silences an earlier StandInMachine whose worker thread is
            // still running.
            adapter.Disconnect();
            // The constructor starts the machine's worker thread. The view decides the working
            // areas (0, plus 1800 for PLF-DZ) and whether the pen output exists (any view other
            // than PLF-SZ and PLF-DZ).
            m_Machine = new StandInMachine(view);
            adapter.Connect(m_Machine);
            m_Scanner = new ScanMachine(m_Parent);
            m_Parent.Scanner = m_Scanner;
            // Subscribed after the Disconnect above, which would otherwise have removed this
            // handler again.
            adapter.StatusChangedEvent += m_Parent.PlayCamera;
            return m_Scanner;
        }

        ScanMachine Open(string view)
        {
            Assert.True(Connect(view).Open());
            return m_Scanner;
        }

        double ScannerParameter(string name)
        {
            // Parameters returns a copy of the entity's values, so this shows what ApplySettings
            // last wrote, once the worker thread has run that command.
            return m_Machine.Get(KnownEntity.LeatherScan0).Parameters[name].GetValueAsDouble("");
        }

        public void Dispose()
        {
            // Null when the test failed before Connect or never called it.
            if (m_Scanner != null)
            {
                m_Scanner.Close();
            }
        }

        [Fact]
        public void OpenFindsTheCameraAndTheScanner()
        {
            Assert.True(Connect("PLF-SZ").Open());
            // -1 is the error code that every successful path in these tests expects.
            Assert.Equal(-1, m_Scanner.ErrCode);
        }

        [Fact]
        public void OpenWithoutScannerEntityFailsWithError2AndReadingErrMessResetsIt()
        {
            Connect("PLF-SZ");
            // Without this entity, the machine's Get returns null for LeatherScan0.
            m_Machine.Entities.Remove(KnownEntity.LeatherScan0);

            Assert.False(m_Scanner.Open());
            Assert.Equal(2, m_Scanner.ErrCode);
            Assert.Equal("No scanner entity", m_Scanner.ErrMess);
            // The second read gives "No error", so reading ErrMess clears the message and its
            // code.
            Assert.Equal("No error", m_Scanner.ErrMess);
        }

        [Fact]
        public void OpenWithoutLineScanCameraFailsWithError3()
        {
            Connect("PLF-SZ");
            // Leaves only the Spot tool with id 2, so no line-scan camera is mounted.
            m_Machine.MountedTools.RemoveAll(tool => tool.ToolType == ToolType.Camera);

            Assert.False(m_Scanner.Open());
            Assert.Equal(3, m_Scanner.ErrCode);
        }

        [Fact]
        public void ConnectionWatchReportsTheLostMachineAndSubscribesAgainOnceItAnswers()
        {
            Open("PLF-SZ").SetAspiOn(0);
            HostMachineAdapter.GetInstance(true).Disconnect();
            // After Disconnect, the adapter's Machine property throws and the scanner's status
            // subscriptions are gone.
            Assert.True(m_Parent.WaitFor("AfficheMachineError 1 CMachine lost"));

            HostMachineAdapter.GetInstance(true).Connect(m_Machine);
            // The error is raised again on every retry because the adapter only forwards a status
            // to the handlers subscribed at that moment. Statuses sent before the scanner
            // subscribes again are lost.
            Assert.True(TestParent.WaitUntil(() =>
            {
                m_Machine.SetError(MachineState.MachineError);
                return m_Parent.Count("MachineErrorDlg MachineError") > 0;
            }));
        }

        [Fact]
        public void CloseStopsTheConnectionWatchAndTheStatusHandler()
        {
            Open("PLF-SZ").SetAspiOn(0);
            if (m_Scanner != null)
            {
                m_Scanner.Close();
            }

            // While the machine is still connected, only a handler that Close failed to remove
            // could log this error.
            m_Machine.SetError(MachineState.MachineError);
            HostMachineAdapter.GetInstance(true).Disconnect();
            // Gives a watch or handler that is still running several seconds to show up in the
            // counts.
            Thread.Sleep(7000);
            Assert.Equal(0, m_Parent.Count("MachineErrorDlg MachineError"));
            // the watch may look once more before it sees the close
            Assert.True(m_Parent.Count("AfficheMachineError 1 CMachine lost") <= 1);
        }

        [Fact]
        public void ScannerSettingsAreReadFromTheScannerEntity()
        {
            Open("PLF-SZ");
            // Each expected value is the one the StandInMachine constructor gives the LeatherScan0
            // entity.
            Assert.Equal("LineScanBoard", m_Scanner.ScanVideoBoard);
            Assert.Equal("LineScan4K", m_Scanner.ScanCameraModel);
            Assert.Equal(0.5, m_Scanner.ScanResolutionX);
            Assert.Equal(0.5, m_Scanner.ScanResolutionY);
            Assert.Equal(10, m_Scanner.ScanSpeed);
        }

        [Theory]
        [InlineData("PLF-SZ", 1, true, false, false, true)]
        [InlineData("PLF-DZ", 2, false, true, true, true)]
        [InlineData("PLF-DZ", 1, false, true, false, true)]
        [InlineData("FX", 1, false, false, false, false)]
        public void MachineKindFollowsTheViewAndTheWorkingAreas(string view, int areas, bool sz, bool dz, bool trueDz, bool plf)
        {
            Connect(view);
            // Trims the working areas to the count given: this is zero removals except for the
            // PLF-DZ row with 1, which leaves a DZ view with a single area. That view still counts
            // as PLF_DZ but not as TruePLF_DZ.
            m_Machine.UsableLogicalWorkingAreas.RemoveRange(areas, m_Machine.UsableLogicalWorkingAreas.Count - areas);
            Assert.Equal(sz, m_Scanner.IsPLF_SZ);
            Assert.Equal(dz, m_Scanner.IsPLF_DZ);
            Assert.Equal(trueDz, m_Scanner.IsTruePLF_DZ);
            Assert.Equal(plf, m_Scanner.IsPLF);
        }

        [Fact]
        public void SetScanSpeedAppliesTheSpeedClampedToItsMax()
        {
            Open("PLF-SZ");
            // The entity's Speed has a Max of "30": 12 is kept as given, while 100 comes back as
            // 30.
            Assert.True(m_Scanner.SetScanSpeed(12));
            Assert.Equal(12, m_Scanner.ScanSpeed);

            Assert.True(m_Scanner.SetScanSpeed(100));
            Assert.Equal(30, m_Scanner.ScanSpeed);
        }

        [Fact]
        public void SetAspiOnEnablesTheVacuumErrorsAndTheVacuumOfTheTable()
        {
            // Table 1 exists only on PLF-DZ, which has a second working area. Both dictionaries
            // are written by queued commands keyed by table.
            Assert.True(Open("PLF-DZ").SetAspiOn(1));
            Assert.True(m_Machine.VacuumErrors[1]);
            Assert.Equal(VacuumState.On, m_Machine.Vacuum[1]);
        }

        [Fact]
        public void SetLightSwitchesThePenOutputTheOtherWayOnNonPlfMachines()
        {
            Open("FX");
            // FX gets the pen output because its view is neither PLF-SZ nor PLF-DZ.
            MOutput pen = m_Machine.GetOutputs()[StandInMachine.PenOutput];

            // Intensity 0 leaves the pen output on and intensity 80 turns it off, so the output
            // runs opposite to the light.
            Assert.True(m_Scanner.SetLight(0));
            Assert.True(pen.State);
            Assert.True(m_Scanner.SetLight(80));
            Assert.Equal(80, m_Machine.LightIntensity);
            Assert.False(pen.State);
        }

        [Theory]
        [InlineData("PLF-SZ", 3)]
        [InlineData("FX", 0)]
        public void BuzzBeepsThreeTimesOnPlfMachinesAtMostOnceInThreeSeconds(string view, int beeps)
        {
            Open(view);
            // The machine's Beep adds each call's count. Two Buzz calls in a row total 3 on
            // PLF-SZ, so one of them beeped three times and the other was held back. On FX,
            // nothing beeps.
            Assert.True(m_Scanner.Buzz());
            Assert.True(m_Scanner.Buzz());
            Assert.Equal(beeps, m_Machine.Beeps);
        }

        [Fact]
        public void SetPowerOnPowersAPlfMachine()
        {
            Assert.True(Open("PLF-SZ").SetPowerOn());
            // Each Status is built with the current power flag, so PowerOn shows once the command
            // has run and the idle status that follows it has been reported.
            Assert.True(m_Machine.GetStatus().PowerOn);
        }

        [Fact]
        public void GotoParkPositionBuzzesThenParksAPlfMachine()
        {
            Assert.True(Open("PLF-DZ").GotoParkPosition(true));
            // The 3 beeps come from the buzz that comes before parking.
            Assert.Equal(3, m_Machine.Beeps);
            Assert.True(m_Machine.Parked);
        }

        Thread StartScan(int table, int bands, bool gotoParkPosition)
        {
            // 20 is under the Speed max of 30. StartScanneArea returns the thread running the
            // scan, which the callers join or wait on.
            Assert.True(m_Scanner.SetScanSpeed(20));
            return m_Scanner.StartScanneArea(table, 100, 50, bands, 2048, 200, 1000, 0, false, gotoParkPosition);
        }

        [Fact]
        public void ScanScansEachBandThenParksAndTerminates()
        {
            // The light is turned on first, so the 0 expected below shows the scan turned the
            // light off.
            Open("PLF-DZ").SetLight(100);
            StartScan(1, 3, true).Join();

            // 1900 equals the second working area's X of 1800 plus the 100 passed to
            // StartScanneArea. 2048 is the value passed after the band count.
            Assert.Equal(1900, ScannerParameter("PRM_SCAN_MIN_X"));
            Assert.Equal(2048, ScannerParameter("PRM_SCAN_NB_ECHANTILLON"));
            Assert.Equal(3, m_Parent.Count("Band"));
            // Bands are indexed 0, 1 and 2, so "ActionStart 2" marks the last of the three bands.
            Assert.Equal(1, m_Parent.Count("ActionStart 2"));
            Assert.Equal(0, m_Machine.LightIntensity);
            Assert.True(m_Machine.Parked);
            Assert.Equal(1, m_Parent.Count("UnlockBeam"));
            // Vacuum errors are switched off by a queued command, so the check polls until the
            // worker thread has run it.
            Assert.True(TestParent.WaitUntil(() => m_Machine.VacuumErrors.TryGetValue(1, out bool on) && !on));
            Assert.Equal(1, m_Parent.Count("SetScanState Terminated"));
            Assert.Equal(-1, m_Scanner.ErrCode);
        }

        [Fact]
        public void OneBandPlfScanEndsAtTheCentreOfTheBand()
        {
            Open("PLF-SZ");
            StartScan(0, 1, false).Join();

            // 600 is 100 plus half of 1000, and 150 is 50 plus half of 200, taken from the
            // arguments in StartScan.
            Assert.Equal(600, m_Machine.HeadX);
            Assert.Equal(150, m_Machine.HeadY);
        }

        [Fact]
        public void ReverseModeScansTheFirstBandBackwards()
        {
            Open("FX").ScanMode = ScanMachine.EScanMode.Reverse;
            StartScan(0, 1, false).Join();

            Assert.Equal(1, m_Parent.Count("SetScanState Terminated"));
            Assert.Equal(95, m_Machine.HeadX);
        }

        [Fact]
        public void MachineErrorDuringABandPausesThenRestartsThatBandAfterResume()
        {
            Open("PLF-SZ");
            m_Parent.OnActionStart = band =>
            {
                // The error is raised only at the first start of band 1, so the restarted band
                // runs without a fault. SetError also drops the commands already queued.
                if (band == 1 && m_Parent.Count("ActionStart 1") == 1)
                {
                    m_Machine.SetError(MachineState.InError);
                }
                return true;
            };
            Thread scan = StartScan(0, 3, true);

            Assert.True(m_Parent.WaitFor("ActionAbort 1"));
            // The scanner sets StopScan itself while it waits. The test resumes the machine, then
            // clears StopScan to let the scan go on.
            Assert.True(TestParent.WaitUntil(() => m_Scanner.StopScan));
            m_Scanner.ResumeOnError(true);
            m_Scanner.StopScan = false;
            scan.Join();

            // Band 1 is started twice: once before the error and once after the resume.
            Assert.Equal(2, m_Parent.Count("ActionStart 1"));
            Assert.Equal(3, m_Parent.Count("Band"));
            Assert.Equal(1, m_Parent.Count("SetScanState Terminated"));
        }

        [Fact]
        public void MachineErrorOnTheFirstBandEndsTheScan()
        {
            Open("PLF-SZ");
            m_Parent.OnScanState = state =>
            {
                // The InError check keeps the error from being raised again at later Scanning
                // states. The abort carries band index 0, as the enum's comment allows.
                if (state == ScanMachine.EScanState.Scanning && !m_Machine.GetStatus().InError)
                {
                    m_Machine.SetError(MachineState.InError);
                }
            };
            StartScan(0, 3, true).Join();

            Assert.Equal(1, m_Parent.Count("ActionAbort 0"));
            Assert.Equal(0, m_Parent.Count("ActionStart 1"));
            Assert.Equal(1, m_Parent.Count("SetScanState TerminatedOnError"));
        }

        [Fact]
        public void BandWhoseImagesNeverArriveEndsTheScanWithError4()
        {
            Open("FX");
            m_Parent.DeliverBands = false;
            StartScan(0, 2, false).Join();

            Assert.Equal(1, m_Parent.Count("AfficheMachineError 4 Band not received"));
            // ACTION_FATAL is -2, so the expected entry is "ActionAbort -2".
            Assert.Equal(1, m_Parent.Count("ActionAbort " + (int)EScanAction.ACTION_FATAL));
            Assert.Equal(1, m_Parent.Count("SetScanState TerminatedOnError"));
        }

        [Fact]
        public void StopScanPausesTheScanUntilItIsCleared()
        {
            Open("PLF-SZ");
            m_Parent.OnActionStart = band =>
            {
                // Pauses only at band 1: StopScan is true there and false at the other bands, and
                // the pause is reported as InPause.
                m_Scanner.StopScan = band == 1;
                return true;
            };
            Thread scan = StartScan(0, 3, true);

            Assert.True(m_Parent.WaitFor("SetScanState InPause"));
            m_Scanner.StopScan = false;
            scan.Join();

            Assert.Equal(3, m_Parent.Count("Band"));
            Assert.Equal(1, m_Parent.Count("SetScanState Terminated"));
        }

        [Fact]
        public void AbortScanEndsTheScanBeforeTheNextBand()
        {
            Open("PLF-SZ");
            m_Parent.OnActionStart = band =>
            {
                // Set at the first band start. The scan still ends as Terminated and parks, but no
                // third band starts.
                m_Scanner.AbortScan = true;
                return true;
            };
            StartScan(0, 3, true).Join();

            Assert.Equal(0, m_Parent.Count("ActionStart 2"));
            Assert.Equal(1, m_Parent.Count("SetScanState Terminated"));
            Assert.True(m_Machine.Parked);
        }

        [Fact]
        public void ResumeOnErrorResumesTheMachineAndWaitsUntilItIsIdle()
        {
            Open("PLF-SZ");
            m_Machine.SetError(MachineState.InError);
            m_Scanner.ResumeOnError(false);
            // Checked right after the call returns, with no wait, so ResumeOnError(false) must
            // already have brought the machine back to idle.
            Assert.True(m_Machine.GetStatus().InIdleState);
        }

        [Fact]
        public void ScanSetButtonStateDrivesTheStartButtonLights()
        {
            // Connect without Open is enough here. SetLightState writes Lights directly, not
            // through the command queue, so the values can be read at once.
            Connect("PLF-DZ");
            m_Scanner.ScanSetButtonState((int)EButton.ZONE1, (int)EButtonState.ON, 0, 0);
            m_Scanner.ScanSetButtonState((int)EButton.ZONE2, (int)EButtonState.FLASH, 300, 300);
            Assert.Equal(LightState.On, m_Machine.Lights[KnownEntity.LeatherScan_Start_Button_1]);
            Assert.Equal(LightState.Flashing, m_Machine.Lights[KnownEntity.LeatherScan_Start_Button_2]);

            m_Scanner.ScanSetButtonState((int)EButton.ZONE1, (int)EButtonState.OFF, 0, 0);
            Assert.Equal(LightState.Off, m_Machine.Lights[KnownEntity.LeatherScan_Start_Button_1]);
        }

        [Fact]
        public void StartButtonsReachTheParentUntilClose()
        {
            Open("PLF-DZ");
            // PressStartButton only sets the input's level. The change reaches StateChangedEvent
            // when the input is next polled, which is why each step waits for the parent's log.
            m_Machine.PressStartButton(KnownEntity.LeatherScan_Start_Button_1, true);
            Assert.True(m_Parent.WaitFor("ButtonState ZONE1 True"));
            m_Machine.PressStartButton(KnownEntity.LeatherScan_Start_Button_1, false);
            Assert.True(m_Parent.WaitFor("ButtonState ZONE1 False"));
            m_Machine.PressStartButton(KnownEntity.LeatherScan_Start_Button_2, true);
            Assert.True(m_Parent.WaitFor("ButtonState ZONE2 True"));
            m_Machine.PressStartButton(KnownEntity.LeatherScan_Start_Button_2, false);
            Assert.True(m_Parent.WaitFor("ButtonState ZONE2 False"));

            m_Scanner.Close();
            m_Machine.PressStartButton(KnownEntity.LeatherScan_Start_Button_1, true);
            // Leaves time for the press after Close to arrive if a subscription remained.
            Thread.Sleep(300);
            Assert.Equal(1, m_Parent.Count("ButtonState ZONE1 True"));
        }

        [Theory]
        [InlineData(MachineState.MachineError)]
        [InlineData(MachineState.InError)]
        [InlineData(MachineState.TowerMovement)]
        [InlineData(MachineState.Disconnected)]
        [InlineData(MachineState.MachineFault)]
        public void MachineErrorsReachTheParent(MachineState state)
        {
            Open("PLF-SZ").SetAspiOn(0);
            m_Machine.SetError(state);
            Assert.True(m_Parent.WaitFor("MachineErrorDlg " + state));
        }

        [Fact]
        public void AnInErrorStatusReachesTheParentOnlyWhenNew()
        {
            Open("PLF-SZ").SetAspiOn(0);
            m_Machine.SetError(MachineState.InError);
            // Both reports carry InError, and only the first should reach the parent.
            m_Machine.SetError(MachineState.InError);
            Assert.True(m_Parent.WaitFor("MachineErrorDlg InError"));
            Thread.Sleep(300);
            Assert.Equal(1, m_Parent.Count("MachineErrorDlg InError"));
        }

        [Fact]
        public void TagsIncreaseAndStartAgainAtOneBeforeTheMaximum()
        {
            // The private static counter is set through reflection to bring the tags near
            // int.MaxValue.
            FieldInfo tag = typeof(TagManager).GetField("m_iTag", BindingFlags.NonPublic | BindingFlags.Static);
            int first = TagManager.GetNextTag();
            Assert.Equal(first + 1, TagManager.GetNextTag());
            // GetNextTag(3) reserves three tags, so the next single tag is reserved + 3.
            int reserved = TagManager.GetNextTag(3);
            Assert.Equal(reserved + 3, TagManager.GetNextTag());

            tag.SetValue(null, int.MaxValue - 1);
            // From int.MaxValue - 1, the next call returns 1, so int.MaxValue itself is never
            // handed out.
            Assert.Equal(int.MaxValue - 1, TagManager.GetNextTag());
            Assert.Equal(1, TagManager.GetNextTag());

            tag.SetValue(null, int.MaxValue - 5);
            // A block of 5 starting at int.MaxValue - 5 or int.MaxValue - 2 would reach the
            // maximum, so the counter starts again at 1.
            Assert.Equal(1, TagManager.GetNextTag(5));
            tag.SetValue(null, int.MaxValue - 2);
            Assert.Equal(1, TagManager.GetNextTag(5));
        }
    }
}
