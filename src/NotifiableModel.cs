using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Velnodex.Model
{
    /// <summary>
    /// Every property value lives in one dictionary keyed by name, so subclasses declare properties
    /// as Get/Set pairs with string keys.
    /// </summary>
    [Serializable]
    public class NotifiableModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Properties List.
        /// </summary>
        private readonly Dictionary<string, object> m_Properties;

        /// <summary>
        /// Constructor.
        /// </summary>
        public NotifiableModel()
        {
            m_Properties = new Dictionary<string, object>();
        }

        /// <summary>
        /// Property Changed event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fires the PropertyChanged event.
        /// </summary>
        public void OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// Fires the PropertyChanged event.
        /// </summary>
        protected void RaisePropertyChanged(string property)
        {
            // An empty name is rejected too, even though the exception type refers to null.
            if (string.IsNullOrEmpty(property))
                throw new ArgumentNullException(nameof(property));

            OnPropertyChanged(property);
        }

        /// <summary>
        /// Returns the given property value.
        /// </summary>
        protected T Get<T>(string prop)
        {
            if (m_Properties.ContainsKey(prop))
            {
                // The cast throws if the key was stored as another type. For example, a boxed int
                // cannot be unboxed as double.
                return (T) m_Properties[prop];
            }

            // An unset key reads as default(T), which is null, 0 or false.
            return default(T);
        }

        /// <summary>
        /// Sets the new property value and fires the PropertyChanged event.
        /// </summary>
        protected void Set<T>(string prop, T val)
        {
            var old = Get<T>(prop);

            // Equals compares boxed values and strings by value, so an unchanged assignment raises
            // no event. Setting default(T) on an unset key does not add the key.
            if (Equals(old, val))
                return;

            m_Properties[prop] = val;

            OnPropertyChanged(prop);
        }
    }
}
