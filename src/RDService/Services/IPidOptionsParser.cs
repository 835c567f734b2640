/*
 * Declares the step that turns raw PID options text into a PidOptions object.
 */
using QuasaVo.RDService.Entities;

namespace QuasaVo.RDService.Services
{
    internal interface IPidOptionsParser
    {
        PidOptions Parse(string pidOptions);
    }
}
