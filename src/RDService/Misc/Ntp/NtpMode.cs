/*
 * Lists the NTP association modes with their protocol numbers 1 to 5, held in a byte.
 */
namespace QuasaVo.RDService.Misc.Ntp
{
    internal enum NtpMode : byte
    {
        SymmetricActive = 1,
        SymmetricPassive = 2,
        Client = 3,
        Server = 4,
        Broadcast = 5,
    }
}
