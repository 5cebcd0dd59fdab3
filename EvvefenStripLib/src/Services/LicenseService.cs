/*
 * Decides whether the product is licensed or in a trial, and keeps the trial data in a registry
 * repository. BeginTrial stores the start date as Base64 of "date:<date>mac:<Base64 HMAC-SHA1 of
 * date>". GetStatus reverses this, recomputes the HMAC and compares it to detect edits, then
 * counts the days since that date using the injected clock. A license returned by the proxy
 * overrides any trial state, and any failure during the trial check yields TrialInvalid.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Extensions;
using Evvefen.StripLib.Core;
using System.Globalization;
using NLog;
using System.ComponentModel;
using Evvefen.StripLib.Licensing;

namespace Evvefen.StripLib.Services
{
	public class LicenseService: ILicenseService
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		readonly IRegistryRepository registry;
		readonly Func<License> licenseProxy;
		readonly IClock clock;

		const int TrialPeriodInDays = 14;

		/// <summary>
		/// Key for the trial HMAC; FormatPayload and GetStatus must use the same key or every
		/// stored trial reads as invalid.
		/// </summary>
		static readonly byte[] TrialKey = Encoding.UTF8.GetBytes("TRIAL-KEY-PLACEHOLDER");

		const string DatePayloadToken = "date:";
		const string MacPayloadToken = "mac:";

		public const string TrialStatusStorageKey = "bc72e2e6-b98a-4e68-b50c-65963bfedc86";

		public LicenseService(Func<License> licenseProxy, IRegistryRepository registry, IClock clock)
		{
			this.licenseProxy = licenseProxy;
			this.registry = registry;
			this.clock = clock;
		}

		public virtual void BeginTrial(DateTime date)
		{
			var secret = FormatPayload(date);
			registry.SetValue(TrialStatusStorageKey, secret);
		}

		public virtual bool TrialHasStarted()
		{
			return registry.KeyExists(TrialStatusStorageKey);
		}

		public virtual LicenseStatus GetStatus()
		{
			try 
			{
				// Check if licensed 
				try
				{
					// Exceptions from the license proxy are swallowed, so a failing license lookup
					// falls through to the trial check.
					if (GetLicense() != null)
					{
						return new LicenseStatus(LicenseState.LicenseValid);
					}
				}
				catch (Exception) { }

				// Check if trial has started
				if(!TrialHasStarted()) 
				{
					return new LicenseStatus(LicenseState.TrialInvalid);
				}

				DateTime trialDate;

				string secret = registry.GetValue(TrialStatusStorageKey, string.Empty);
				if(string.IsNullOrEmpty(secret)) 
				{ 
					return new LicenseStatus(LicenseState.TrialInvalid); 
				}

				// Decode the stored secret
				string plaintext = Encoding.UTF8.GetString(Convert.FromBase64String(secret));

				// Validate message was not tampered with
				int dateTokenStart = plaintext.IndexOf(DatePayloadToken, StringComparison.CurrentCulture);
				int macTokenStart = plaintext.IndexOf(MacPayloadToken, StringComparison.CurrentCulture);

				// If one of the strings is missing the operation is invalid
				if(dateTokenStart == -1 || macTokenStart == -1) { 
					return new LicenseStatus(LicenseState.TrialInvalid); 
				};

				// The MAC runs from after "mac:" to the end, and the date from after "date:" up to
				// "mac:", matching the order FormatPayload writes.
				string hmacBase64 = plaintext.Substring(macTokenStart + MacPayloadToken.Length, plaintext.Length - (macTokenStart + MacPayloadToken.Length));
				string dateString = plaintext.Substring(dateTokenStart + DatePayloadToken.Length, macTokenStart - (dateTokenStart + DatePayloadToken.Length));

				// Make sure we have a date & mac
				if(String.IsNullOrEmpty(hmacBase64) || String.IsNullOrEmpty(dateString)) 
				{
					return new LicenseStatus(LicenseState.TrialInvalid);
				}

				// Ensure date is intact
				if(!DateTime.TryParse(dateString, out trialDate)) 
				{ 
					return new LicenseStatus(LicenseState.TrialInvalid); 
				}

				// Compare HMACs to ensure date has not been modified
				var storedHmacBytes = Convert.FromBase64String(hmacBase64);
				var computedHmacBytes = ComputeHmac(dateString);

				// Any mismatch means the date or the MAC was changed after being written.
				if(!storedHmacBytes.ConstantArraysEqual(computedHmacBytes)) 
				{ 
					return new LicenseStatus(LicenseState.TrialInvalid); 
				}

				// Compute the time difference
				DateTime currentDate = clock.GetCurrentUtcDateTime();
				TimeSpan difference = currentDate.Subtract(trialDate);

				// Only whole days count: with a start 14 days and 23 hours ago, Days is 14, which
				// is not over 14, so the trial is valid with 0 days left; at 15 days it expires.
				if(difference.Days > TrialPeriodInDays) 
				{
					return new LicenseStatus(LicenseState.TrialExpired); 
				} 
				else 
				{
					return new LicenseStatus(LicenseState.TrialValid, TrialPeriodInDays - difference.Days);
				}
			}
			catch(Exception ex)
			{
				logger.Info("Failed to compute trial status:{0}", ex.ToString());
				return new LicenseStatus(LicenseState.TrialInvalid);
			}
		}

		public bool ValidateLicense(string licenseKey)
		{
			return Validator.IsLicenseValid(licenseKey);
		}

		public void SaveLicense(string licenseKey)
		{
			// The license key is stored under its own registry key, separate from the trial entry.
			this.registry.SetValue("ce8df548-8a9e-4fa0-b8a1-48dca4fc4e50", licenseKey);
		}

		public virtual License GetLicense()
		{
			return licenseProxy();
		}

		public virtual string FormatPayload(DateTime value)
		{
			// GetStatus recomputes the MAC over this exact string, so the text is what is
			// protected, not the parsed date value.
			string date = value.ToString(CultureInfo.CurrentCulture);
			byte[] mac = ComputeHmac(date);
			string payload = "date:" + date + "mac:" + Convert.ToBase64String(mac);
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
		}

		public virtual byte[] ComputeHmac(string value)
		{
			using(var hmac = new HMACSHA1(TrialKey)) 
			{
				return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
			}
		}
	}
}
