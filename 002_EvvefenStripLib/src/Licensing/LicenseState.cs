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
		LicenseValid
	}
}
