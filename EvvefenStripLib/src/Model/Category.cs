/*
 * Holds a category record with a name, an image and an optional idx, each setter raising a
 * property change through ModelBase, while the nested Columns and Table constants give its column
 * and table names. There are two ways to compare categories: IsDuplicateOf matches on name and
 * image only, and CategoryComparer also weighs updated_at and idx, so two categories can be
 * duplicates without being equal.
 */
using System;
using System.Collections.Generic;

namespace Evvefen.StripLib.Model
{
    public class Category : ModelBase, ICloneable
    {
        private string _name;
        private string _image;
        private long? _idx;

        /// <summary>
        /// New categories start with an empty name and the folder icon. created_at is set from the
        /// local clock as text in year-month-day hour:minute:second form.
        /// </summary>
        public Category()
        {
            name = String.Empty;
            created_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            image = "icon_folder.png";
        }

        /// <summary>
        /// The comparison is ordinal, so a difference in case alone stops a match. A null item
        /// casts to null and returns false, while an item of another ModelBase type makes the cast
        /// throw.
        /// </summary>
        public override bool IsDuplicateOf(ModelBase item)
        {
            var category = (Category)item;

            if (category == null) return false;

            return String.CompareOrdinal(name, category.name) == 0
                   && String.CompareOrdinal(image, category.image) == 0;
        }

        public static class Columns
        {
            public const string id = "id";
            public const string name = "name";
            public const string image = "image";
            public const string created_at = "created_at";
            public const string updated_at = "updated_at";
            public const string idx = "idx";
        }

        public static class Table
        {
            public const string Name = "categories";
        }

        public static IEqualityComparer<Category> CategoryComparer { get; } = new CategoryEqualityComparer();

        /// <summary>
        /// Raises the change notification on every assignment, even when the value is unchanged.
        /// </summary>
        public string name
        {
            get { return _name; }
            set
            {
                _name = value;
                base.OnPropertyChanged(this, "name");
            }
        }

        public string image
        {
            get { return _image; }
            set
            {
                _image = value;
                base.OnPropertyChanged(this, "image");
            }
        }

        public long? idx
        {
            get { return _idx; }
            set
            {
                _idx = value;
                base.OnPropertyChanged(this, "idx");
            }
        }

        #region ICloneable Members

        /// <summary>
        /// Makes a shallow copy: every field, including those from ModelBase, is copied as is, so
        /// the clone shares any object the original refers to.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        #endregion

        private sealed class CategoryEqualityComparer : IEqualityComparer<Category>
        {
            #region IEqualityComparer<Category> Members

            public bool Equals(Category x, Category y)
            {
                if (ReferenceEquals(x, y)) return true;

                if (x == null) return false;
                if (y == null) return false;

                if (x.GetType() != y.GetType()) return false;

                return x._updated_at == y._updated_at
                       && String.CompareOrdinal(x._name, y._name) == 0
                       && String.CompareOrdinal(x._image, y._image) == 0
                       && x._idx == y._idx;
            }

            /// <summary>
            /// Folds the four fields that Equals compares using the multiply-by-397 and XOR
            /// pattern, counting null fields as 0; a null idx also hashes to 0.
            /// </summary>
            public int GetHashCode(Category obj)
            {
                return (((((obj._updated_at != null ? obj._updated_at.GetHashCode() : 0)*397) ^
                          (obj._name != null ? obj._name.GetHashCode() : 0))*397) ^
                        (obj._image != null ? obj._image.GetHashCode() : 0))*397 ^ obj._idx.GetHashCode();
            }

            #endregion
        }
    }
}
