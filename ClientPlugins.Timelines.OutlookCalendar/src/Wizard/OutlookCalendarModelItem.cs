/*
 * Wraps an Outlook calendar folder with a checked flag for the add-timeline wizard, and raises
 * PropertyChanged whenever either value actually changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        bool isChecked;
        OutlookCalendarFolder outlookCalendarFolder;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Setting the same value again raises no notification.
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return outlookCalendarFolder; }
            set
            {
                if (outlookCalendarFolder == value)
                {
                    return;
                }
                outlookCalendarFolder = value;
                OnPropertyChanged("OutlookCalendarFolder");
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The empty default handler lets OnPropertyChanged call the event without a null check
        /// when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
