/*
 * Enumerations for display reasons and invitation-offer answers; an unset answer defaults to
 * Unknown, its zero value.
 */
namespace Evvefen.Strip.Windows.CodebookCloud
{
	#region ENUMERATIONS

	public enum DisplayReason
	{
		None,
		NeverDisplayed,
		UserRequested,
		RemindMeLater
	}

	public enum InvitationOfferResponse
	{
		Unknown = 0,
		Decline = 1,
		Accept = 2
	}
	#endregion
}
