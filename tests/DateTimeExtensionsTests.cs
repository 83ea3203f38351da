using System;
using Xunit;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Tests
{
    public class DateTimeExtensionsTests
    {
        [Theory]
        [InlineData(2026, 10, 25)] // October 2026 ends on a Saturday
        [InlineData(2026, 5, 31)]  // May 2026 ends on the Sunday asked for
        [InlineData(2026, 12, 27)] // December: the next month is in the next year
        public void GetLastWeekdayOfMonth_GivesTheLastSunday(int year, int month, int expectedDay)
        {
            var lastSunday = new DateTime(year, month, 3).GetLastWeekdayOfMonth(DayOfWeek.Sunday);

            Assert.Equal(new DateTime(year, month, expectedDay), lastSunday);
        }
    }
}
