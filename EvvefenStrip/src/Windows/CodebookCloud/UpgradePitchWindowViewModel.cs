/*
 * Adds nothing to its base; the window uses only inherited commands.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows.CodebookCloud
{
	public class UpgradePitchWindowViewModel : ViewModelBase 
	{
		public UpgradePitchWindowViewModel(IApplicationContext application) : base(application)
		{
		
		}
	}
}
