using System;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Evvefen.StripLib.Sync.CodebookCloud.Subscriptions
{
	/// <summary>
	/// Cosmetic wrapper of SubscriptionToken that indicates subscription status and a human readable description
	/// </summary>
	public class SubscriptionStatus : IEquatable<SubscriptionStatus>
	{
		private DateTime? expirationDate;

		[JsonProperty("is_active")]
		public bool IsActive { get; set; }

		[JsonProperty("is_available")]
		public bool IsAvailable { get; set; }

		[JsonProperty("expiration")]
		public long? Expiration { get; set; }

		[JsonProperty("auto_renew")]
		public bool AutoRenew { get; set; }

		[JsonProperty("store_type")]
		public string StoreType { get; set; }

		[JsonProperty("is_account_owner")]
		public bool IsAccountOwner { get; set; }

		/// <summary>
		/// False if undefined
		/// </summary>
		public bool Initialized { get; set; }

		/// <summary>
		/// Empty states are initialized
		/// </summary>
		public SubscriptionStatus()
		{
			// JSON-created instances also start initialized unless the reply sets Initialized.
			Initialized = true;
		}

		public DateTime? ExpirationDate
		{
			get
			{
				try
				{
					if (expirationDate.HasValue)
						return expirationDate;
					if (!Expiration.HasValue)
						return null;
					// Expiration is milliseconds since 1970-01-01 UTC. The epoch has unspecified
					// kind, which ToLocalTime reads as UTC. For example, 86400000 gives 2 Jan 1970
					// 00:00 UTC, shown in local time. The first result is cached, so later changes
					// to Expiration are not reflected.
					expirationDate = new DateTime(1970, 1, 1).AddMilliseconds(Expiration.Value).ToLocalTime();
					return expirationDate;
				}
				catch (Exception)
				{
					// AddMilliseconds throws for values outside the DateTime range, and such
					// values are reported as no date.
					return null;
				}
			}
		}

		/// <summary>
		/// Returns true if the trial is undefined
		/// </summary>
		public virtual bool IsUnknown()
		{
			// Compares by value, so any reply matching every field of NoSubscription also counts
			// as unknown.
			return Equals(NoSubscription);
		}

		/// <summary>
		/// Returns true if not set yet
		/// </summary>
		public virtual bool IsNotInitialized()
		{
			return Equals(NotInitialized);
		}
		
		/// <summary>
		/// Returns false if other is null, has differing values from the self State or is of a different type.
		/// Returns true if other is identical to self State.
		/// </summary>
		/// <param name="other">The other State instance.</param>
		/// <returns>true if other is identical to self State</returns>
		public bool Equals(SubscriptionStatus other)
		{
			if (other == null)
				return false;
			if (ReferenceEquals(this, other))
				return true;
			// The cached expirationDate is not compared. NotInitialized and NoSubscription differ
			// only in IsAccountOwner and Initialized.
			return IsActive == other.IsActive &&
			       IsAvailable == other.IsAvailable &&
			       Expiration == other.Expiration &&
			       AutoRenew == other.AutoRenew &&
			       StoreType == other.StoreType &&
			       IsAccountOwner == other.IsAccountOwner &&
			       Initialized == other.Initialized;
		}

		/// <summary>
		/// Returns false if other is null or is of a different type.
		/// Returns true if other is identical to self State.
		/// </summary>
		/// <param name="obj">The other object.</param>
		/// <returns>true if other is identical to self State</returns>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			// This overload requires the exact same runtime type, while the typed overload does
			// not.
			if (obj.GetType() != GetType())
				return false;
			return Equals((SubscriptionStatus)obj);
		}

		/// <summary>
		/// Serves as the default hash function.
		/// </summary>
		/// <returns>A hash code for the current object.</returns>
		public override int GetHashCode()
		{
			// All fields are mutable, so changing one while the instance is in a hash-based
			// collection makes it unfindable.
			var hashCode = IsActive.GetHashCode();
			hashCode = (hashCode * 397) ^ IsAvailable.GetHashCode();
			hashCode = (hashCode * 397) ^ Expiration.GetHashCode();
			hashCode = (hashCode * 397) ^ AutoRenew.GetHashCode();
			hashCode = (hashCode * 397) ^ (StoreType != null ? StoreType.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ IsAccountOwner.GetHashCode();
			hashCode = (hashCode * 397) ^ Initialized.GetHashCode();
			return hashCode;
		}

		/// <summary>
		/// Short label of subscription status: none, inactive or active
		/// </summary>
		[UsedImplicitly]
		public virtual string DisplayStatus => IsAvailable ?
			IsActive ? Properties.Resources.Active :
				Properties.Resources.Inactive :
			Properties.Resources.None;

		/// <summary>
		/// Description of subscription status
		/// </summary>
		[UsedImplicitly]
		public virtual string DisplayStatusDescription => IsAvailable ?
			IsActive ?
				ExpirationDate == null ? Properties.Resources.YourSubscriptionIsActive :
					!AutoRenew ? string.Format(Properties.Resources.YourSubscriptionWillExpireOnTemplate, ExpirationDate.Value.ToShortDateString()) :
						string.Format(Properties.Resources.YourSubscriptionWithAutomaticallyRenewOnTemplate, ExpirationDate.Value.ToShortDateString()) :
				Properties.Resources.YourSubscriptionIsNotActive :
			Properties.Resources.YouAreNotCurrentlySubscribed;

		/// <summary>
		/// Returns true if user can use CodebookCloud
		/// </summary>
		public virtual bool IsCodebookCloudSyncAvailable()
		{
			// Both flags must be set; either alone does not allow sync.
			return IsActive && IsAvailable;
		}

		/// <summary>
		/// Subscription status hasn't been initialized yet
		/// </summary>
		public static SubscriptionStatus NotInitialized { get; } = new SubscriptionStatus
		{
			IsActive = false,
			IsAvailable = false,
			AutoRenew = false,
			Expiration = null,
			StoreType = null,
			IsAccountOwner = false,
			Initialized = false,
		};

		public static SubscriptionStatus NoSubscription { get; } = new SubscriptionStatus
		{
			IsActive = false,
			IsAvailable = false,
			AutoRenew = false,
			Expiration = null,
			StoreType = null,
			IsAccountOwner = true,
			Initialized = true,
		};

		/// <summary>
		/// Reports active and available, so IsCodebookCloudSyncAvailable returns true when the
		/// remote check fails.
		/// </summary>
		public static SubscriptionStatus RemoteError { get; } = new SubscriptionStatus
		{
			IsActive = true,
			IsAvailable = true,
			AutoRenew = false,
			Expiration = null,
			StoreType = null,
			IsAccountOwner = true,
			Initialized = true,
		};
	}
}
