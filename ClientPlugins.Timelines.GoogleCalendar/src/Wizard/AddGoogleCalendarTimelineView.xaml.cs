/*
 * Code-behind for a wizard view whose constructor only builds the controls declared in its XAML
 * markup.
 */
using Finkit.ManicTime.Client.Main.Views;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimelineView.xaml
    /// </summary>
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            InitializeComponent();
        }
    }
}
