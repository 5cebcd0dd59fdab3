/*
 * Contract for checking and storing license keys, and for starting and reporting a time-limited
 * trial.
 */
using System;
using System.ComponentModel;
namespace Evvefen.StripLib.Licensing
{
	public interface ILicenseService
	{
		bool ValidateLicense(string licenseKey);
		void SaveLicense(string licenseKey);
		License GetLicense();

		void BeginTrial (DateTime date);
		bool TrialHasStarted();
		LicenseStatus GetStatus();
	}
}
