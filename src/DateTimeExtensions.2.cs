using System;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService
{
    static class DateTimeExtensions
    {
        /// <summary>
        /// Example: for any date in a 31-day month ending on a Wednesday, asking for Friday gives
        /// 31 + (5 - 3 - 7) = the 26th.
        /// </summary>
        public static DateTime GetLastWeekdayOfMonth(this DateTime date, DayOfWeek day)
        {
            DateTime lastDayOfMonth = new DateTime(date.Year, date.Month, 1).AddMonths(1).AddDays(-1);
            var wantedDay = (int)day;
            var lastDay = (int)lastDayOfMonth.DayOfWeek;
            return lastDayOfMonth.AddDays(lastDay >= wantedDay ? wantedDay - lastDay : wantedDay - lastDay - 7);
        }
    }
}
