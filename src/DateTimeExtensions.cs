using System;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService
{
   internal static class DateTimeExtensions
   {
      /// <summary>
      /// Holt den letzten angegebenen Wochentag im Monat des Datums (Days of the Week sind "Monday", "Tuesday", etc.)
      /// </summary>
      public static DateTime GetLastWeekdayOfMonth(this DateTime date, DayOfWeek day)
      {
         // Starting from the first of the month and adding one month then subtracting one day
         // gives the month's last day without knowing its length. December rolls into January of
         // the next year.
         var nextMonth = new DateTime(date.Year, date.Month, 1);
         nextMonth = nextMonth.AddMonths(1);
         var lastDayThisMonth = nextMonth.AddDays(-1);

         var dayOfWeek = (int)day;
         var lastDayOfWeek = (int)lastDayThisMonth.DayOfWeek;

         // Example: the last day is a Friday (5) and Monday (1) is asked for, so the offset is 4.
         // A negative offset wraps by adding 7.
         var offset = lastDayOfWeek - dayOfWeek;
         if (offset < 0) offset += 7;

         return lastDayThisMonth.AddDays(-offset);
      }
   }
}
