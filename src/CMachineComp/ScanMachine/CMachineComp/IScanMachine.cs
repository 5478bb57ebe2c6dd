/*
 * Declares the operations an implementer provides for tracing, showing machine errors, starting
 * and aborting actions, setting scan and button states, and unlocking the beam.
 */
using Cyravo.Pilot.Models.Machine;

namespace Cyravo.ScannerComp.ScanMachine {
	public interface IScanMachine {
		void Trace(string txt);

		void AfficheMachineError(int code, string mess);

		bool ActionStart(int band);

		bool ActionAbort(int i);

		void SetScanState(ScanMachine.EScanState state);

		void ButtonState(int button, bool state);

		void MachineErrorDlg(Status newStatus);

		void UnlockBeam();
	}
}
