/*
 * A checkable calendar entry with id, name and colour for WPF binding. Only IsChecked raises
 * PropertyChanged, so bound views miss later changes to the other properties.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        bool isChecked;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public Color CalendarColor { get; set; }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The empty starting handler keeps PropertyChanged non-null, so OnPropertyChanged invokes
        /// it without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
