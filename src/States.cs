/*
 * Tap controller state names as const strings, usable in switch labels; the six match
 * DWTapControllerState's six values.
 */
namespace Intel.GALDETRO.Hardware.EEproms
{
	public sealed class States
	{
		public const string RESET = "RESET";
		public const string IDLE = "IDLE";
		public const string DRPAUSE = "DRPAUSE";
		public const string IRPAUSE = "IRPAUSE";
		public const string IRSHIFT = "IRSHIFT";
		public const string DRSHIFT = "DRSHIFT";
	}

}
