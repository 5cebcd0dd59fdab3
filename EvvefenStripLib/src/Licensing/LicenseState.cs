namespace Evvefen.StripLib.Licensing
{
	/// <summary>
	/// The order of these members sets their numeric values, and TrialInvalid is the default value,
	/// 0.
	/// </summary>
	public enum LicenseState
	{
		TrialInvalid,
		TrialExpired,
		TrialValid,
		LicenseValid,
		/// <summary>
		/// Other names of the same states, used by the desktop license window: Expired is
		/// TrialExpired and Installed is LicenseValid (a license key is installed and valid).
		/// </summary>
		Expired = TrialExpired,
		Installed = LicenseValid
	}
}
