namespace Cyravo.ScannerComp.ScanMachine {
	// ActionAbort also receives band indexes (0, 1, ...): these values are never one
	public enum EScanAction {
		ACTION_INIT = -1,
		ACTION_FATAL = -2
	}

	public enum EButton {
		ZONE1,
		ZONE2
	}

	public enum EButtonState {
		ON,
		OFF,
		FLASH
	}
}
