/*
 * Bar periods with fixed numeric values, from DC_TICK = 4 up to DC_YEAR = 17, which
 * Application.GetHistoryData hands to the native IApplication unchanged.
 */
namespace fox.api
{
    public enum PeriodType
    {
         DC_YEAR       =  17,
         DC_HALF_YEAR  =  16,
         DC_QUARTER    =  15,
         DC_MONTH      =  14,
         DC_WEEK       =  13,
         DC_DAY        =  12,
         DC_HOUR4      =  11,
         DC_HOUR1      =  10,
         DC_MIN60      =  9,
         DC_MIN30      =  8,
         DC_MIN15      =  7,
         DC_MIN5       =  6,
         DC_MIN1       =  5,
         DC_TICK       =  4
    }
}
