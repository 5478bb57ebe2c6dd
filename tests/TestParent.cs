/*
 * A test double for IScanMachine that logs each callback as a string in a locked list, so tests
 * can count calls or poll until one shows up. PlayCamera plays the camera: when a status marker
 * names a scan band, it records "Band" and sets Scanner.ScanBandOk. OnActionStart and OnScanState
 * let a test choose how it replies.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cyravo.Pilot.Models.Machine;
using Cyravo.ScannerComp.ScanMachine;

namespace ScanMachineTests
{
    /// <summary>
    /// The parent program: records what ScanMachine tells it, and plays the camera (a band's images arrive once its geometry is done).
    /// </summary>
    class TestParent : IScanMachine
    {
        /// <summary>
        /// Every read and write is locked, because the scanner may call back on its own thread
        /// while a test polls.
        /// </summary>
        readonly List<string> m_Calls = new List<string>();
        public ScanMachine Scanner;
        public bool DeliverBands = true;
        /// <summary>
        /// By default every band is accepted; a test can swap this to refuse a start.
        /// </summary>
        public Func<int, bool> OnActionStart = band => true;
        public Action<ScanMachine.EScanState> OnScanState = state => { };

        /// <summary>
        /// Checks every 50 ms, up to 200 times (about 10 seconds), and returns false on timeout.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 200; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>
        /// Matches the whole string, so "ActionStart 3" counts only band 3.
        /// </summary>
        public int Count(string call)
        {
            lock (m_Calls)
            {
                return m_Calls.FindAll(c => c == call).Count;
            }
        }

        public bool WaitFor(string call)
        {
            return WaitUntil(() => Count(call) > 0);
        }

        void Record(string call)
        {
            lock (m_Calls)
            {
                m_Calls.Add(call);
            }
        }

        public void PlayCamera(Status status)
        {
            // Only markers whose text starts with "ScanBand(" count; a null marker or DeliverBands
            // false leaves the band without images.
            if (DeliverBands && status.Marker != null && status.Marker.ToString().StartsWith("ScanBand("))
            {
                Record("Band");
                // Scanner must be assigned before this runs.
                Scanner.ScanBandOk = true;
            }
        }

        public void Trace(string txt) { }
        public void AfficheMachineError(int code, string mess) { Record("AfficheMachineError " + code + " " + mess); }
        public bool ActionStart(int band) { Record("ActionStart " + band); return OnActionStart(band); }
        public bool ActionAbort(int i) { Record("ActionAbort " + i); return true; }
        public void SetScanState(ScanMachine.EScanState state) { Record("SetScanState " + state); OnScanState(state); }
        public void ButtonState(int button, bool state) { Record("ButtonState " + (EButton)button + " " + state); }
        public void MachineErrorDlg(Status newStatus) { Record("MachineErrorDlg " + newStatus.State); }
        public void UnlockBeam() { Record("UnlockBeam"); }
    }
}
