/*
 * Translates an Outlook recurrence pattern into the model's EventRecurrenceRule. The base class
 * picks one of two shared, stateless converters by the pattern's Regenerate flag. A single Convert
 * routine then sets interval, frequency and end, and calls one abstract hook per recurrence type
 * to fill days, months and set positions. The standard converter fills those from the pattern's
 * day mask, day of month, month and instance, while the regenerating converter's hooks add
 * nothing, so such a rule carries only frequency, interval and end.
 */
using System;
using System.Collections.Generic;
using SystemMigration.Data.Models;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace SystemMigration.Data.Providers.Outlook
{
        internal abstract class RecurrenceRuleConverter
        {
                /// <summary>
                /// Both converters hold no state, so one instance of each is shared across all
                /// calls.
                /// </summary>
                private static readonly RecurrenceRuleConverter StandardRuleConverter = new StandardRecurrenceRuleConverter();
                private static readonly RecurrenceRuleConverter RegeneratingRuleConverter = new RegeneratingRecurrenceRuleConverter();

                public static EventRecurrenceRule FromRecurrencePattern(OutlookInterop.RecurrencePattern pattern)
                {
                    if (pattern.Regenerate == false)
                    {
                        return StandardRuleConverter.Convert(pattern);
                    }

                    return RegeneratingRuleConverter.Convert(pattern);
                }

                private EventRecurrenceRule Convert(OutlookInterop.RecurrencePattern pattern)
                {
                    // An Interval of zero or less becomes 1; for example 0 gives 1 and 3 stays 3.
                    var rule = new EventRecurrenceRule { Interval = Math.Max(pattern.Interval, 1) };

                    // Recurrence types outside these six cases leave Frequency at its default and
                    // call no hook.
                    switch (pattern.RecurrenceType)
                    {
                        case OutlookInterop.OlRecurrenceType.olRecursDaily:
                            rule.Frequency = EventRecurrenceFrequency.Daily;
                            break;

                        case OutlookInterop.OlRecurrenceType.olRecursWeekly:
                            rule.Frequency = EventRecurrenceFrequency.Weekly;
                            ProcessWeeklyPattern(pattern, ref rule);
                            break;

                        case OutlookInterop.OlRecurrenceType.olRecursMonthly:
                            rule.Frequency = EventRecurrenceFrequency.Monthly;
                            ProcessMonthlyPattern(pattern, ref rule);
                            break;

                        // MonthNth and YearNth patterns reuse the Monthly and Yearly frequencies
                        // and are told apart only by the days of the week and the set positions
                        // their hooks add.
                        case OutlookInterop.OlRecurrenceType.olRecursMonthNth:
                            rule.Frequency = EventRecurrenceFrequency.Monthly;
                            ProcessMonthNthPattern(pattern, ref rule);
                            break;

                        case OutlookInterop.OlRecurrenceType.olRecursYearly:
                            rule.Frequency = EventRecurrenceFrequency.Yearly;
                            ProcessYearlyPattern(pattern, ref rule);

                            // Runs after the clamp above, so the clamped interval is the value
                            // divided by 12; for example 12 gives 1 and 24 gives 2.
                            FixIntervalForYearlyRecurrence(rule);
                            break;

                        case OutlookInterop.OlRecurrenceType.olRecursYearNth:
                            rule.Frequency = EventRecurrenceFrequency.Yearly;
                            ProcessYearNthPattern(pattern, ref rule);

                            FixIntervalForYearlyRecurrence(rule);
                            break;
                    }

                    // When the pattern has an end, a positive occurrence count wins over the end
                    // date; for example Occurrences 10 gives a count of 10 and no end date. With
                    // NoEndDate true, End is never set.
                    if (pattern.NoEndDate == false)
                    {
                        rule.End = pattern.Occurrences > 0
                            ? new EventRecurrenceEnd { RecurrenceCount = pattern.Occurrences }
                            : new EventRecurrenceEnd { EndDate = pattern.PatternEndDate };
                    }

                    return rule;
                }

                private static void FixIntervalForYearlyRecurrence(EventRecurrenceRule rule)
                {
                    // Integer division drops any remainder, so 30 becomes 2.
                    rule.Interval = rule.Interval / 12;
                }

                /// <summary>
                /// Each hook receives the rule after Interval and Frequency are set and adds its
                /// recurrence type's details to the rule's lists.
                /// </summary>
                protected abstract void ProcessWeeklyPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule);

                protected abstract void ProcessMonthlyPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule);

                protected abstract void ProcessMonthNthPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule);

                protected abstract void ProcessYearlyPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule);

                protected abstract void ProcessYearNthPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule);
        }

        internal class StandardRecurrenceRuleConverter : RecurrenceRuleConverter
        {
                protected override void ProcessWeeklyPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule)
                {
                    rule.DaysOfTheWeek.AddRange(GetDaysOfWeek(pattern));
                }

                protected override void ProcessMonthlyPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule)
                {
                    // A plain monthly pattern repeats on the single day of the month taken from
                    // DayOfMonth.
                    rule.DaysOfTheMonth.Add(pattern.DayOfMonth);
                }

                protected override void ProcessMonthNthPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule)
                {
                    rule.DaysOfTheWeek.AddRange(GetDaysOfWeek(pattern));
                    // A MonthNth pattern combines the weekday mask with a single set position; for
                    // example the second Tuesday gives Tuesday plus position 2.
                    rule.SetPositions.AddRange(GetSetPositions(pattern));
                }

                protected override void ProcessYearlyPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule)
                {
                    rule.DaysOfTheMonth.Add(pattern.DayOfMonth);
                    // A yearly pattern records one day and one month, for example day 15 of month
                    // 3.
                    rule.MonthsOfTheYear.Add(pattern.MonthOfYear);
                }

                protected override void ProcessYearNthPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule)
                {
                    rule.MonthsOfTheYear.Add(pattern.MonthOfYear);
                    rule.DaysOfTheWeek.AddRange(GetDaysOfWeek(pattern));
                    rule.SetPositions.AddRange(GetSetPositions(pattern));
                }

                /// <summary>
                /// Days are tested in order from Sunday to Saturday, so a mask with Friday and
                /// Monday set yields Monday then Friday, and an empty mask gives an empty list.
                /// </summary>
                private static List<EventRecurrenceDayOfWeek> GetDaysOfWeek(OutlookInterop.RecurrencePattern pattern)
                {
                    var days = new List<EventRecurrenceDayOfWeek>();

                    if (IsDayOfWeekSet(pattern, OutlookInterop.OlDaysOfWeek.olSunday))
                        days.Add(new EventRecurrenceDayOfWeek { DayOfWeek = EventWeekDay.Sunday });

                    if (IsDayOfWeekSet(pattern, OutlookInterop.OlDaysOfWeek.olMonday))
                        days.Add(new EventRecurrenceDayOfWeek { DayOfWeek = EventWeekDay.Monday });

                    if (IsDayOfWeekSet(pattern, OutlookInterop.OlDaysOfWeek.olTuesday))
                        days.Add(new EventRecurrenceDayOfWeek { DayOfWeek = EventWeekDay.Tuesday });

                    if (IsDayOfWeekSet(pattern, OutlookInterop.OlDaysOfWeek.olWednesday))
                        days.Add(new EventRecurrenceDayOfWeek { DayOfWeek = EventWeekDay.Wednesday });

                    if (IsDayOfWeekSet(pattern, OutlookInterop.OlDaysOfWeek.olThursday))
                        days.Add(new EventRecurrenceDayOfWeek { DayOfWeek = EventWeekDay.Thursday });

                    if (IsDayOfWeekSet(pattern, OutlookInterop.OlDaysOfWeek.olFriday))
                        days.Add(new EventRecurrenceDayOfWeek { DayOfWeek = EventWeekDay.Friday });

                    if (IsDayOfWeekSet(pattern, OutlookInterop.OlDaysOfWeek.olSaturday))
                        days.Add(new EventRecurrenceDayOfWeek { DayOfWeek = EventWeekDay.Saturday });

                    return days;
                }

                private static bool IsDayOfWeekSet(OutlookInterop.RecurrencePattern pattern, OutlookInterop.OlDaysOfWeek day)
                    => (pattern.DayOfWeekMask & day) == day;

                private static List<int> GetSetPositions(OutlookInterop.RecurrencePattern pattern)
                    => new List<int>(new[] { pattern.Instance < 5 ? pattern.Instance : -1 });
        }

        /// <summary>
        /// Leaves every list empty for each recurrence type, so the rule is returned exactly as
        /// Convert built it, including the yearly division of the interval.
        /// </summary>
        internal class RegeneratingRecurrenceRuleConverter : RecurrenceRuleConverter
        {
                protected override void ProcessWeeklyPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule)
                {
                }

                protected override void ProcessMonthlyPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule)
                {
                }

                protected override void ProcessMonthNthPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule)
                {
                }

                protected override void ProcessYearlyPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule)
                {
                }

                protected override void ProcessYearNthPattern(OutlookInterop.RecurrencePattern pattern, ref EventRecurrenceRule rule)
                {
                }
        }
}
