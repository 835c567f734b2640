/*
 * Lists the four NTP leap indicator states, numbered 0 to 3 in declaration order.
 */
namespace QuasaVo.RDService.Misc.Ntp
{
    internal enum NtpLeapIndicator
    {
        NoLeap,
        OneSecondMore,
        OneSecondLess,
        AlarmCondition,
    }
}
