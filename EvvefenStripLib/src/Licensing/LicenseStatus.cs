/*
 * Holds a license state with an optional count of trial days left, and turns it into a message for
 * the user.
 */
using System;
namespace Evvefen.StripLib.Licensing
{
	public class LicenseStatus
	{
		public LicenseStatus (LicenseState state)
		{
			this.State = state;
		}

		public LicenseStatus (LicenseState state, int daysRemaining)
		{
			this.State = state;
			this.DaysRemaining = daysRemaining;
		}

		public LicenseState State {get; private set;}
		public int DaysRemaining {get; private set;}
	
		public override string ToString ()
		{
			if(State == LicenseState.TrialExpired)
			{
				return "This trial has expired";
			} 
			else if(State == LicenseState.TrialInvalid) 
			{
				return "This trial is invalid";
			}
			else if(State == LicenseState.TrialValid) 
			{
				// The plural suffix is added for 0 and for more than 1, so 1 gives "1 day
				// remaining in trial" and 0 gives "0 days remaining in trial".
				return String.Format("{0} day{1} remaining in trial", DaysRemaining, (DaysRemaining > 1 || DaysRemaining == 0) ? "s":"");
			} 
			else if (State == LicenseState.LicenseValid) 
			{
				return "Valid license";
			}
			else 
			{
				return "Invalid trial state";
			}
		}
	}
}
