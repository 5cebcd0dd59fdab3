/*
 * Contract that raises a property-changed notification for a named property on a target object.
 */
namespace Evvefen.StripLib.Core
{
    public interface INotifyPropertyChangedProxy
    {
        void OnPropertyChanged(object target, string propertyName);
    }
}
