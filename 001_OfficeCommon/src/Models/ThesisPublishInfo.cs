/*
 * Bindable publish options for one thesis: its id and name, a free-text comment, a string of added
 * users and groups, and the Publish and SendNotification flags. Each setter notifies only when the
 * value actually changes. The Publish setter also drives SendNotification, so turning publishing
 * on or off resets notification to match.
 */
using System.ComponentModel;

namespace OfficeCommon.Models
{
    public class ThesisPublishInfo : BaseViewModel, INotifyPropertyChanged
    {
        private string _ThesisId;

        public string ThesisId
        {
            get
            {
                return _ThesisId;
            }
            set
            {
                // Strings are compared by value, so assigning an equal string raises nothing,
                // while going from null to an empty string counts as a change.
                if (value != _ThesisId)
                {
                    _ThesisId = value;
                    this.NotifyPropertyChanged("ThesisId");
                }
            }
        }

        private string _ThesisName;

        public string ThesisName
        {
            get
            {
                return _ThesisName;
            }
            set
            {
                if (value != _ThesisName)
                {
                    _ThesisName = value;
                    this.NotifyPropertyChanged("ThesisName");
                }
            }
        }

        private bool _SendNotification;

        public bool SendNotification
        {
            get
            {
                return _SendNotification;
            }
            set
            {
                if (value != _SendNotification)
                {
                    _SendNotification = value;
                    this.NotifyPropertyChanged("SendNotification");
                }
            }
        }

        private bool _Publish;

        public bool Publish
        {
            get
            {
                return _Publish;
            }
            set
            {
                if (value != _Publish)
                {
                    _Publish = value;

                    // Forces SendNotification to equal the new Publish value, overriding any
                    // earlier choice. For example, starting with Publish false and
                    // SendNotification true, setting Publish to true leaves both true, and setting
                    // it back to false clears both. SendNotification can still be changed on its
                    // own afterwards.
                    if (!_Publish)
                        SendNotification = false;
                    else
                        SendNotification = true;

                    // SendNotification is announced here whether or not its own setter saw a
                    // change; Publish is announced last, once both values are in place.
                    this.NotifyPropertyChanged("SendNotification");
                    this.NotifyPropertyChanged("Publish");
                }
            }
        }

        private string _AddedUserAndGroups;

        public string AddedUserAndGroups
        {
            get
            {
                return _AddedUserAndGroups;
            }
            set
            {
                // Holds the users and groups as a single string, with no parsing here; the change
                // rule is the same as for the other strings.
                if (value != _AddedUserAndGroups)
                {
                    _AddedUserAndGroups = value;
                    this.NotifyPropertyChanged("AddedUserAndGroups");
                }
            }
        }


        private string _Comment;

        public string Comment
        {
            get
            {
                return _Comment;
            }
            set
            {
                if (value != _Comment)
                {
                    _Comment = value;
                    this.NotifyPropertyChanged("Comment");
                }
            }
        }


    }
}
