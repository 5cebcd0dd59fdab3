using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Model
{
    /// <summary>
    /// Serves as the baseclass for data models used throughout Strip. <see cref="PropertyChanged"/> must make a
    /// call to <see cref="OnPropertyChanged(object,string)"/>.
    ///
    /// Subclasses are required to implement an interface to be able to determine if an item is a duplicate.
    ///
    /// Since the data model is modeled with respect to the underlying database.
    /// we always have to pay attention to the following definitions
    ///
    /// <ul>
    ///   <li>Nil => the underlying value has never being set/initialized</li>
    ///   <li>DNE => the underlying value in the db is null</li>
    ///   <li>EmptyString => the underlying value in the db is an empty non null string</li>
    /// </ul>
    ///
    /// If we don't set the value of the property within the getter/setter OR
    /// otherwise check for a null value (Nil) then we risk the possibility of a DNE value
    /// when serializing this object for storage within the database
    /// </summary>
    public abstract class ModelBase : IAuditable, INotifyPropertyChanged, IDuplicateCheck<ModelBase>
    {
        /// <summary>
        /// The format puts the year first and uses a 24-hour clock, whole seconds and no offset.
        /// The ':' is the culture's time separator placeholder, so values are formatted with the
        /// invariant culture.
        /// </summary>
        public static readonly string TouchedAtDateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Fixed per instance and independent of id, so it is available before the model is stored.
        /// </summary>
        private readonly string _trackingId = Guid.NewGuid().ToString();
        protected PropertyChangeManager propertyChangeManager;
        private   IClock clock;
        private   string _id;
        private   string _created_at;
        protected string _updated_at;

        /// <summary>
        /// Every instance starts on the system clock and registers itself with its own change
        /// manager; the finalizer unregisters it.
        /// </summary>
        protected ModelBase()
        {
            clock = new SystemClock();
            propertyChangeManager = new PropertyChangeManager();
            propertyChangeManager.Register(this);
        }

        /// <summary>
        /// Affects only later timestamps. A null clock makes SetAuditTimestamp and
        /// UpdateAuditTimestamp() throw.
        /// </summary>
        public void SetClock(IClock clock)
        {
            this.clock = clock;
        }

        /// <summary>
        /// Subclasses must override this; the base version always throws.
        /// </summary>
        public virtual bool IsDuplicateOf(ModelBase item)
        {
            throw new NotImplementedException("ModelBase subclass must override IsDuplicateOf");
        }

        public void ResetPropertyChangeState()
        {
            propertyChangeManager.Reset();
        }

        /// <summary>
        /// Unregistration happens only at finalization, at no fixed time and on the finalizer
        /// thread.
        /// </summary>
        ~ModelBase()
        {
            propertyChangeManager.Unregister(this);
        }

        #region Events

        public virtual event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region EventHandlers

        /// <summary>
        /// A null target falls back to this instance as the sender.
        /// </summary>
        public virtual void OnPropertyChanged(object target, string propertyName)
        {
            var handler = PropertyChanged;
            handler?.Invoke(target ?? this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region EP: INotifyPropertyChanged Members

        public bool DisableTracking { get; set; }

        #endregion

        #region EP: IAuditable Members

        public string id
        {
            get => _id;
            set
            {
                // Assigning an equal value raises no PropertyChanged.
                if (_id == value) return;
                _id = value;
                OnPropertyChanged(this, "id");
            }
        }

        public string created_at
        {
            get => _created_at;
            set
            {
                if (_created_at == value) return;
                _created_at = value;
                OnPropertyChanged(this, "created_at");
            }
        }

        public virtual string updated_at
        {
            get => _updated_at;
            set
            {
                if (_updated_at == value) return;
                _updated_at = value;
                OnPropertyChanged(this, "updated_at");
            }
        }

        public virtual string TrackingId => _trackingId;

        /// <summary>
        /// An empty id counts as not existing, the same as null.
        /// </summary>
        public virtual bool Exists()
        {
            return !string.IsNullOrEmpty(id);
        }

        /// <summary>
        /// One clock read serves both fields, so a new record's created_at and updated_at are
        /// identical.
        /// </summary>
        public virtual void SetAuditTimestamp()
        {
            var timestamp = clock.GetCurrentUtcDateTimestamp();
            SetCreatedAtTimestamp(timestamp);
            UpdateAuditTimestamp(timestamp);
        }

        public virtual void UpdateAuditTimestamp()
        {
            var timestamp = clock.GetCurrentUtcDateTimestamp();
            UpdateAuditTimestamp(timestamp);
        }

        /// <summary>
        /// The date is formatted as given, with no conversion to UTC.
        /// </summary>
        public virtual void SetUpdatedAtTimestamp(DateTime date)
        {
            var value = date.ToString(TouchedAtDateFormat, CultureInfo.InvariantCulture);
            UpdateAuditTimestamp(value);
        }

        public virtual void UpdateAuditTimestamp(string value)
        {
            updated_at = value;
        }

        public virtual void SetCreatedAtTimestamp(string value)
        {
            created_at = value;
        }

        public virtual void SetCreatedAtTimestamp(DateTime date)
        {
            created_at = date.ToString(TouchedAtDateFormat, CultureInfo.InvariantCulture);
        }

        #endregion

        #region PropertyChange(s) Utility

        public bool PropertyModified(string propertyName)
        {
            return propertyChangeManager.GetModifiedPropertiesFor(this).Contains(propertyName);
        }

        public bool PropertiesChanged(Predicate<IList<string>> action)
        {
            return action(propertyChangeManager.GetModifiedPropertiesFor(this));
        }

        public bool HasPropertyChanges()
        {
            var modifiedProperties = propertyChangeManager.GetModifiedPropertiesFor(this);
            return modifiedProperties.Count > 0;
        }

        public IList<string> GetPropertiesChanged()
        {
            return propertyChangeManager.GetModifiedPropertiesFor(this);
        }

        public void TrackPublicProperties()
        {
            propertyChangeManager.TrackPublicProperties(this);
        }
        #endregion
    }
}
