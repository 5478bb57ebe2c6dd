// The parent program of ScanMachine, on the stand-in machine: dotnet run --project examples -- PLF-DZ 3
using System;
using System.Threading;
using Cyravo.Pilot.Models.Machine;
using Cyravo.ScannerComp.ScanMachine;

namespace ScanExample
{
    /// <summary>
    /// Parent is the IScanMachine that ScanMachine calls back into. Each callback only writes to
    /// the console, and ActionStart and ActionAbort always report success.
    /// </summary>
    class Parent : IScanMachine
    {
        /// <summary>
        /// Holds the last state passed to SetScanState. Main reads it after the scan thread ends to
        /// choose the exit code.
        /// </summary>
        public ScanMachine.EScanState State;

        public void Trace(string txt) { Console.WriteLine(txt); }
        public void AfficheMachineError(int code, string mess) { Console.WriteLine("Machine error " + code + ": " + mess); }
        public bool ActionStart(int band) { Console.WriteLine("Start band " + band); return true; }
        public bool ActionAbort(int i) { Console.WriteLine("Abort " + i); return true; }
        public void SetScanState(ScanMachine.EScanState state) { State = state; Console.WriteLine("Scan state " + state); }
        public void ButtonState(int button, bool state) { Console.WriteLine("Button " + button + ": " + state); }
        public void MachineErrorDlg(Status newStatus) { Console.WriteLine("Machine status " + newStatus.State); }
        public void UnlockBeam() { Console.WriteLine("Beam unlocked"); }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            string view = args.Length > 0 ? args[0] : "PLF-DZ";
            // A missing second argument gives 3 bands. A non-numeric one makes int.Parse throw
            // before anything connects.
            int bands = args.Length > 1 ? int.Parse(args[1]) : 3;
            HostMachineAdapter.GetInstance(true).Connect(new StandInMachine(view));

            Parent parent = new Parent();
            ScanMachine scanner = new ScanMachine(parent);
            // If opening fails, the error is printed and Main returns 1 without calling Close.
            if (!scanner.Open())
            {
                Console.WriteLine("Open failed: " + scanner.ErrCode + ": " + scanner.ErrMess);
                return 1;
            }
            scanner.SetPowerOn();
            scanner.SetAspiOn(0);
            scanner.SetLight(100);
            scanner.SetScanSpeed(20);

            // the camera's part: a band's images arrive once its geometry is done
            HostMachineAdapter.GetInstance(true).StatusChangedEvent += status =>
            {
                // Any status whose marker text starts with "ScanBand(" sets ScanBandOk, so each
                // band's geometry is confirmed. The null check skips statuses that have no marker.
                if (status.Marker != null && status.Marker.ToString().StartsWith("ScanBand("))
                {
                    scanner.ScanBandOk = true;
                }
            };
            // The handler is attached before this thread starts, so no early band marker is
            // missed.
            Thread scan = scanner.StartScanneArea(0, 100, 50, bands, 2048, 200, 1000, 0, false, true);
            scan.Join();

            Console.WriteLine("Final scan state: " + parent.State + ", ErrCode " + scanner.ErrCode + ", ErrMess " + scanner.ErrMess);
            scanner.Close();
            // The exit code is 0 only when the final state is Terminated; any other state gives 1.
            return parent.State == ScanMachine.EScanState.Terminated ? 0 : 1;
        }
    }
}
