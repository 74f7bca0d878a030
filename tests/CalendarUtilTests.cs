/*
 * Checks that CalendarUtil reads its holiday XML and expands each entry into a dated NationalInfo
 * for a given year.
 */
using System.Collections;
using System.IO;
using EvsaVik;
using Xunit;

public class CalendarUtilTests
{
	[Fact]
	public void NationalDaysOfYear()
	{
		string f = Path.GetTempFileName();
		// Dates are given three ways: as MMDD, as month-week-weekday, and as a full date.
		File.WriteAllText(f, "<top>"
			+ "<day><date>0101</date><type>0</type><title>元日</title></day>"
			+ "<day><date>01-2-1</date><type>0</type><title>成人の日</title></day>"
			+ "<day><date>20240506</date><type>1</type><title>振替休日</title></day>"
			+ "</top>");
		ArrayList a = new CalendarUtil(f).GetNationalDayByYear(2024);
		Assert.Equal(3, a.Count);
		CalendarUtil.NationalInfo ni = (CalendarUtil.NationalInfo)a[1];
		// 01-2-1 resolves to the second Monday of January 2024, the 8th.
		Assert.Equal("20240108", ni.date);
		Assert.Equal("成人の日", ni.title);
		Assert.Equal("20240101", ((CalendarUtil.NationalInfo)a[0]).date);
		Assert.Equal(1, ((CalendarUtil.NationalInfo)a[2]).type);
		// The entry fixed to 2024 drops out in 2025.
		Assert.Equal(2, new CalendarUtil(f).GetNationalDayByYear(2025).Count);
		File.Delete(f);
	}
}
