using System;
using System.Collections.Generic;
using System.Linq;

namespace ActiveDirectoryToolkit.Toolkit.Forms
{
    public class NewScheduleTask
    {
        /// <summary>
        /// The number of days from the date to each chosen week day; the date's own week day
        /// counts a full week, never 0.
        /// </summary>
        public static List<int> Next(DateTime date, List<DayOfWeek> days)
        {
            return days.Select(d => ((int)d - (int)date.DayOfWeek + 6) % 7 + 1).ToList();
        }
    }
}
