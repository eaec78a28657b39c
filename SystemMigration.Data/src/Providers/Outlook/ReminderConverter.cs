/*
 * Converts an Outlook task into the model's Reminder. Title, notes and priority are always copied;
 * start and due dates only when set; completion state; at most one alarm; and a recurrence rule
 * only for recurring tasks that are not yet complete.
 */
using SystemMigration.Data.Models;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace SystemMigration.Data.Providers.Outlook
{
        internal static class ReminderConverter
        {
                public static Reminder FromTaskItem(OutlookInterop.TaskItem task)
                {
                    var reminder = new Reminder
                    {
                        Title = task.Subject,
                        Notes = task.Body,
                        Priority = task.Importance.ToReminderPriority(),
                    };

                    // A date equal to Dates.NotSet counts as absent and leaves its date components
                    // unset.
                    if (task.StartDate != Dates.NotSet)
                        reminder.StartDateComponents = new DateComponents(task.StartDate);

                    if (task.DueDate != Dates.NotSet)
                        reminder.DueDateComponents = new DateComponents(task.DueDate);

                    if (task.Complete)
                    {
                        reminder.Completed = true;
                        reminder.CompletedDate = task.DateCompleted;
                    }

                    if (task.ReminderSet)
                    {
                        var alarm = new EventAlarm();

                        alarm.PlaySound = task.ReminderPlaySound;

                        // A recurring task with a due date gets an offset from the due date in
                        // seconds; for example a reminder one hour before the due time gives
                        // -3600. Every other task stores the reminder time as an absolute date.
                        if (task.IsRecurring && task.DueDate != Dates.NotSet)
                        {
                            alarm.RelativeOffset = (task.ReminderTime - task.DueDate).TotalSeconds;
                        }
                        else
                        {
                            alarm.AbsoluteDate = task.ReminderTime;
                        }

                        reminder.Alarms.Add(alarm);
                    }

                    // A completed recurring task gets no recurrence rule, so the migrated reminder
                    // does not repeat.
                    if (task.IsRecurring && !task.Complete)
                    {
                        var recurrenceRule = RecurrenceRuleConverter.FromRecurrencePattern(task.GetRecurrencePattern());
                        reminder.RecurrenceRules.Add(recurrenceRule);
                    }

                    return reminder;
                }

                private static ReminderPriority ToReminderPriority(this OutlookInterop.OlImportance importance)
                {
                    switch (importance)
                    {
                        case OutlookInterop.OlImportance.olImportanceLow: return ReminderPriority.Low;
                        case OutlookInterop.OlImportance.olImportanceHigh: return ReminderPriority.High;
                        // Normal importance, and any other value, maps to no priority.
                        default: return ReminderPriority.None;
                    }
                }
        }
}
