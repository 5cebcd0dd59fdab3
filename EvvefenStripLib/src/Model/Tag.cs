/*
 * Models a tag with a name and a color, each setter raising a property change through ModelBase
 * only when the new value differs from the stored one.
 */
namespace Evvefen.StripLib.Model
{
    public class Tag : ModelBase
    {
        private string _name;
        private string _color;

        #region Model properties

        public string name
        {
            get => _name;
            set
            {
                if (_name == value)
                    return;
                _name = value;
                OnPropertyChanged(this, "name");
            }
        }

        public string color
        {
            get => _color;
            set
            {
                if (_color == value)
                    return;
                _color = value;
                OnPropertyChanged(this, "color");
            }
        }

        #endregion
    }
}
