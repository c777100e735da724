namespace PelveRa
{
    /// <summary>
    /// The numbering runs from Sun at 0 to Sat at 6, the same values as System.DayOfWeek.
    /// </summary>
    public enum enDayOfWeek// Summary:
    //     Specifies the day of the week.
    {
        Sun = 0
        ,

        Mon = 1,

        Tue = 2,

        Wed = 3,

        Thu = 4,

        Fri = 5,

        Sat = 6,
    }
}
