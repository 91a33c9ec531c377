/*
 * Reads appointments from a running or newly started Outlook over late-bound COM and turns them
 * into timeline activities, and also lists the calendar folders a user can pick from. GetEvents
 * gets the Outlook application and builds one group per Outlook category. For each requested
 * calendar it then installs that calendar's group as the default in an OutlookGroups list,
 * restricts the folder's items to the requested window and converts each overlapping appointment
 * into an Activity clipped to that window. Activities are grouped by their first category, falling
 * back to the calendar's group, or by case-insensitive subject when categories are off. Property
 * reads and method calls on Outlook objects go through the InvokeMethod extension, and COM objects
 * are released with Marshal.ReleaseComObject once each is finished.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Holds the category groups plus one current default group. SetDefaultGroup keeps a single
    /// default in the list, and GetGroup resolves an item's category string against the list by
    /// display name.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Current calendar's group; it is null until SetDefaultGroup runs, and GetGroup throws
        /// while it is null.
        /// </summary>
        private Group defaultGroup;

        public Group DefaultGroup
        {
            get { return defaultGroup; }
        }

        /// <summary>
        /// The previous default is removed from the list before the new one is added, so switching
        /// calendars in GetEvents leaves only the current calendar's group as the fallback and
        /// match target.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (this.Contains(this.defaultGroup))
            {
                Remove(this.defaultGroup);
            }

            this.defaultGroup = defaultGroup;
            Add(this.defaultGroup);
        }

        /// <summary>
        /// Converts an Outlook category colour index into this program's colour value. Only indices
        /// 0 through 25 have an entry, and any other index throws ArgumentOutOfRangeException,
        /// which the caller in GetEvents catches.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(233, 30, 99);
                case 1:
                    return ColorHelper.RgbValuesToColor(213, 0, 0);
                case 2:
                    return ColorHelper.RgbValuesToColor(255, 152, 0);
                case 3:
                    return ColorHelper.RgbValuesToColor(255, 235, 59);
                case 4:
                    return ColorHelper.RgbValuesToColor(139, 195, 74);
                case 5:
                    return ColorHelper.RgbValuesToColor(0, 200, 83);
                case 6:
                    return ColorHelper.RgbValuesToColor(0, 150, 136);
                case 7:
                    return ColorHelper.RgbValuesToColor(0, 184, 212);
                case 8:
                    return ColorHelper.RgbValuesToColor(41, 98, 255);
                case 9:
                    return ColorHelper.RgbValuesToColor(63, 81, 181);
                case 10:
                    return ColorHelper.RgbValuesToColor(103, 58, 183);
                case 11:
                    return ColorHelper.RgbValuesToColor(103, 0, 150);
                case 12:
                    return ColorHelper.RgbValuesToColor(0xbf, 0x36, 0x0c);
                case 13:
                    return ColorHelper.RgbValuesToColor(36, 36, 36);
                case 14:
                    return ColorHelper.RgbValuesToColor(41, 41, 41);
                case 15:
                    return ColorHelper.RgbValuesToColor(66, 66, 66);
                case 16:
                    return ColorHelper.RgbValuesToColor(112, 119, 124);
                case 17:
                    return ColorHelper.RgbValuesToColor(0, 131, 143);
                case 18:
                    return ColorHelper.RgbValuesToColor(48, 138, 166);
                case 19:
                    return ColorHelper.RgbValuesToColor(85, 153, 196);
                case 20:
                    return ColorHelper.RgbValuesToColor(139, 15, 9);
                case 21:
                    return ColorHelper.RgbValuesToColor(0xff, 111, 0);
                case 22:
                    return ColorHelper.RgbValuesToColor(66, 133, 244);
                case 23:
                    return ColorHelper.RgbValuesToColor(58, 186, 97);
                case 24:
                    return ColorHelper.RgbValuesToColor(58, 211, 224);
                case 25:
                    return ColorHelper.RgbValuesToColor(0xb7, 0x9e, 0x6d);
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Matches only the first comma-separated entry, trimmed, against DisplayName exactly and
        /// case-sensitively; for "Red, Blue" the lookup is for "Red". Null, empty or unmatched
        /// input yields the default group.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null) throw new Exception(string.Format("Assertion failed in {0}.{1}: this.DefaultGroup == null", new object[] { "Timelines.OutlookCalendar.OutlookGroups", "GetGroup" }));
            if (string.IsNullOrEmpty(categories))
                return DefaultGroup;
            var category = categories.Split(',').First().Trim();
            var match = this.FirstOrDefault(c => c.DisplayName == category);
            if (match == null)
                match = DefaultGroup;
            return match;
        }
    }

    public static class OutlookCalendarImporter
    {
        #region Events
        /// <summary>
        /// Returns activities for every appointment in the given calendars that overlaps from..to.
        /// The delegates supply fresh Group and Activity instances, and dayStartShift is used only
        /// to decide which all-day events are kept.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            object outlookApp = null;

            try
            {
                try
                {
                    try
                    {
                        // Prefer an Outlook instance that is already running.
                        outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException e)
                    {
                        // Only a FileNotFoundException whose message mentions Outlook.Application
                        // is logged and retried once; any other is rethrown unchanged.
                        if (!e.Message.Contains("Outlook.Application")) throw;

                        ApplicationLog.WriteError(e);
                        outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException e)
                {
                    // A COMException from either attempt falls through to starting a new Outlook
                    // from its ProgID.
                    ApplicationLog.WriteError(e);

                    var outlookAppType = Type.GetTypeFromProgID("Outlook.Application");
                    outlookApp = Activator.CreateInstance(outlookAppType);
                }

                var session = outlookApp.InvokeMethod("Session", BindingFlags.GetProperty);
                var events = new List<Activity>();
                var outlookGroups = new OutlookGroups();
                var nameSpace = outlookApp.InvokeMethod("GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                // If the categories cannot be read, the list holds no category groups, and with
                // useCategories every item falls back to its calendar's group.
                try
                {
                    // Each Outlook category becomes a group whose DisplayName, SourceId and
                    // DisplayKey are all the category name, so GetGroup can match items by that
                    // name.
                    var allCategories = (IEnumerable)nameSpace.InvokeMethod("Categories", BindingFlags.GetProperty);
                    foreach (var outlookCategory in allCategories)
                    {
                        Group categoryGroup = getNewGroup();
                        categoryGroup.DisplayName = outlookCategory.InvokeMethod("Name", BindingFlags.GetProperty).ToString();
                        try
                        {
                            categoryGroup.Color = OutlookGroups.MapOutlookColorToColor((int)outlookCategory.InvokeMethod("Color", BindingFlags.GetProperty));
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            // A category without a colour keeps the group's colour.
                        }
                        categoryGroup.SourceId = categoryGroup.DisplayName;
                        categoryGroup.DisplayKey = categoryGroup.DisplayName;
                        outlookGroups.Add(categoryGroup);
                    }
                    Marshal.ReleaseComObject(allCategories);
                }
                catch (COMException)
                {
                }

                const string filterFormat = "[Start] <= '{0}' AND [End] > '{1}'";
                const string filterDateFormat = "g";
                // Restrict keeps items that start at or before to and end after from, which is
                // anything overlapping the window. The "g" format omits seconds and follows the
                // current culture, so the loop below re-checks the exact bounds.
                var filter = string.Format(filterFormat, to.ToString(filterDateFormat), from.ToString(filterDateFormat));

                foreach (OutlookCalendar outlookCalendar in outlookCalendars)
                {
                    // If attribute OutlookCalendarId is not set, then it should default to principal user's default calendar
                    object outlookEventFolder;
                    if (outlookCalendar.OutlookCalendarId == null)
                        outlookEventFolder = nameSpace.InvokeMethod("GetDefaultFolder", BindingFlags.InvokeMethod, 9);
                    else
                        outlookEventFolder = session.InvokeMethod("GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);

                    var outlookCalendarItems = outlookEventFolder.InvokeMethod("Items", BindingFlags.InvokeMethod);

                    // Each calendar gets its own group, installed as the default so that
                    // uncategorised or unmatched items fall under the calendar they came from.
                    Group group = getNewGroup();
                    group.Color = outlookCalendar.Color;
                    group.DisplayName = outlookCalendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.SourceId = outlookCalendar.OutlookCalendarId;
                    outlookGroups.SetDefaultGroup(group);

                    // Sort comes before IncludeRecurrences and Restrict so that recurring
                    // appointments are expanded into individual occurrences in the restricted set.
                    // GetFirst and GetNext then walk that set in ascending start order.
                    outlookCalendarItems.InvokeMethod("Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    outlookCalendarItems.InvokeMethod("IncludeRecurrences", BindingFlags.SetProperty, true);
                    var restrictedItems = outlookCalendarItems.InvokeMethod("Restrict", BindingFlags.InvokeMethod, filter);
                    var calendarItem = restrictedItems.InvokeMethod("GetFirst", BindingFlags.InvokeMethod);

                    // A new dictionary per calendar means the same subject in two calendars
                    // produces two separate groups.
                    var filterGroups = new Dictionary<string, Group>();

                    while (calendarItem != null)
                    {
                        DateTime calendarItemStart = (DateTime)calendarItem.InvokeMethod("Start", BindingFlags.GetProperty);
                        DateTime calendarItemEnd = (DateTime)calendarItem.InvokeMethod("End", BindingFlags.GetProperty);
                        bool isAllDayEvent = (bool)calendarItem.InvokeMethod("AllDayEvent", BindingFlags.GetProperty);

                        // Timed items are skipped when they fall outside from..to or have zero or
                        // negative length. All-day items are kept only when their unshifted start
                        // is not after the shifted start of the from day.
                        if (!isAllDayEvent && (calendarItemStart > to || calendarItemEnd < from || calendarItemStart >= calendarItemEnd) ||
                            isAllDayEvent && DateTimeHelper.FromUnshiftedDateTime(calendarItemStart) > from.AsStartDate(dayStartShift))
                        {
                            // Not in our time, need to continue;
                            Marshal.ReleaseComObject(calendarItem);
                            calendarItem = restrictedItems.InvokeMethod("GetNext", BindingFlags.InvokeMethod);
                            continue;
                        }

                        string calendarItemSubject = calendarItem.InvokeMethod("Subject", BindingFlags.GetProperty).ToString();
                        string calendarItemOrganizer = calendarItem.InvokeMethod("Organizer", BindingFlags.GetProperty).ToString();
                        string calendarItemLocation = calendarItem.InvokeMethod("Location", BindingFlags.GetProperty).ToString();
                        string calendarItemId = calendarItem.InvokeMethod("EntryID", BindingFlags.GetProperty).ToString();
                        string calendarItemBody = calendarItem.InvokeMethod("Body", BindingFlags.GetProperty).ToString();
                        Activity activity = getNewActivity();
                        activity.SourceId = calendarItemId;
                        // When a location is present it is appended in parentheses; subject Sync
                        // with location Room 2 gives "Sync (Room 2)".
                        activity.DisplayName = calendarItemSubject + (!string.IsNullOrEmpty(calendarItemLocation) ? " (" + calendarItemLocation + ")" : "");

                        string categories = calendarItem.InvokeMethod("Categories", BindingFlags.GetProperty).ToString();
                        if (useCategories)
                            activity.Group = outlookGroups.GetGroup(categories);
                        else
                        {
                            // Keys are lower-cased, so "Standup" and "standup" share one group.
                            // Its display name and colour come from the first spelling seen.
                            if (!filterGroups.ContainsKey(calendarItemSubject.ToLower()))
                            {
                                var filterGroup = getNewGroup();
                                filterGroup.DisplayName = calendarItemSubject;
                                filterGroup.DisplayKey = filterGroup.DisplayName;
                                filterGroup.Color = RandomColorGenerator.GetRandomColor(calendarItemSubject);
                                filterGroup.SourceId = calendarItemSubject;
                                filterGroups.Add(calendarItemSubject.ToLower(), filterGroup);
                            }

                            activity.Group = filterGroups[calendarItemSubject.ToLower()];
                        }

                        // Both organizer and body empty gives an empty string, and only a body
                        // gives the body. Only organizer X gives "Organizer: X", and both give the
                        // organizer line, a newline, then the body.
                        string calendarItemDescription = string.IsNullOrEmpty(calendarItemOrganizer) && string.IsNullOrEmpty(calendarItemBody) ? "" : string.IsNullOrEmpty(calendarItemOrganizer) ? calendarItemBody : !string.IsNullOrEmpty(calendarItemBody) ? "Organizer: " + calendarItemOrganizer + Environment.NewLine + calendarItemBody : "Organizer: " + calendarItemOrganizer;
                        activity.TooltipDescription = calendarItemDescription;
                        // Both the details and the tooltip text are formatted from the display
                        // name plus the description built above.
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calendarItemDescription);
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(calendarItemDescription);

                        // All-day events span the whole requested window and are marked inactive;
                        // Outlook's own start and end for them are not used.
                        if (isAllDayEvent)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            // Timed events are clipped to the window; an 08:00–10:00 item against
                            // a 09:00–17:00 window becomes 09:00–10:00.
                            activity.StartTime = calendarItemStart > from ? calendarItemStart : from;
                            activity.EndTime = calendarItemEnd < to ? calendarItemEnd : to;
                        }

                        events.Add(activity);

                        // Each item is released before the next is fetched, so the loop holds one
                        // item reference at a time.
                        Marshal.ReleaseComObject(calendarItem);
                        calendarItem = restrictedItems.InvokeMethod("GetNext", BindingFlags.InvokeMethod);
                    }

                    // Per-calendar COM objects are released once that calendar's items are
                    // exhausted.
                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(outlookCalendarItems);
                    Marshal.ReleaseComObject(outlookEventFolder);
                }

                Marshal.ReleaseComObject(nameSpace);
                Marshal.ReleaseComObject(session);
                return events.ToArray();
            }
            finally
            {
                // This sits in finally so the application reference is dropped even when a call
                // above throws.
                if (outlookApp != null)
                {
                    Marshal.ReleaseComObject(outlookApp);
                }
            }
        }
        #endregion

        /// <summary>
        /// Lists calendar folders across all stores with their entry IDs. It always goes through
        /// Activator.CreateInstance rather than looking for a running instance, and throws
        /// InvalidOperationException when the ProgID is not registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookNs = null;
            object outlookApp = null;

            try
            {
                var outlookAppType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookAppType == null)
                    throw new InvalidOperationException("Could not find a type named Outlook.Application on your machine");

                outlookApp = Activator.CreateInstance(outlookAppType);

                outlookNs = outlookApp.InvokeMethod("Session", BindingFlags.GetProperty);
                var outlookFolders = outlookNs.InvokeMethod("Folders", BindingFlags.GetProperty);

                var folders = new List<OutlookCalendarFolder>();
                // The walk starts at depth 0 with no parent name, so top-level folder names appear
                // without a prefix.
                AddOutlookCalendars(folders, "", outlookFolders, 0);

                Marshal.ReleaseComObject(outlookNs);
                Marshal.ReleaseComObject(outlookFolders);

                return folders;
            }
            finally
            {
                if (outlookApp != null)
                {
                    Marshal.ReleaseComObject(outlookApp);
                }
            }
        }

        /// <summary>
        /// Walks one folder collection and recurses into the children. Folders whose DefaultView is
        /// 1 are added with a path name such as "Top &gt; Child". Children are always descended
        /// while recursionDepth is 0 or 1, but deeper levels are entered only beneath folders whose
        /// DefaultView is 1. A failure on one folder is logged and the walk moves on to its
        /// sibling.
        /// </summary>
        private static void AddOutlookCalendars(List<OutlookCalendarFolder> folders, string parentDisplayName, object parentFolders, int recursionDepth)
        {
            var childFolder = parentFolders.InvokeMethod("GetFirst", BindingFlags.InvokeMethod);
            while (childFolder != null)
            {
                try
                {
                    var view = childFolder.InvokeMethod("DefaultView", BindingFlags.GetProperty);
                    var childName = childFolder.InvokeMethod("Name", BindingFlags.GetProperty);

                    if ((int)view == 1)
                    {
                        var childId = childFolder.InvokeMethod("EntryID", BindingFlags.GetProperty);

                        folders.Add(new OutlookCalendarFolder
                        {
                            Name = string.IsNullOrEmpty(parentDisplayName) ? childName.ToString() : $"{parentDisplayName} > {childName}",
                            Id = childId.ToString(),
                        });
                    }

                    var subfolders = childFolder.InvokeMethod("Folders", BindingFlags.GetProperty);
                    if ((int)view == 1 || recursionDepth <= 1)
                    {
                        AddOutlookCalendars(folders, string.IsNullOrEmpty(parentDisplayName) ? childName.ToString() : $"{parentDisplayName} > {childName}", subfolders, recursionDepth + 1);
                    }

                    Marshal.ReleaseComObject(subfolders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Releasing and advancing both happen in finally, so an exception in the body
                    // cannot leave the loop stuck on the same folder.
                    Marshal.ReleaseComObject(childFolder);
                    childFolder = parentFolders.InvokeMethod("GetNext", BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Gives late-bound access to Outlook members through reflection. The binding flags select
        /// a property get, a property set or a method call, and values are passed as the arguments.
        /// </summary>
        private static object InvokeMethod(this object obj, string methodName, BindingFlags binding, params object[] values)
        {
            return obj.GetType().InvokeMember(methodName, binding, null, obj, values);
        }
    }
}
