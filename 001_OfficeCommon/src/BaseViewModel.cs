/*
 * Gives view models a PropertyChanged event, which subclasses raise through NotifyPropertyChanged
 * so that bound views refresh.
 */
using System;
using System.ComponentModel;

namespace OfficeCommon
{
    [Serializable()]
    public class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps the event's subscribers out of the serialized data.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
