/*
 * Declares one call that returns the current time from some source.
 */
using System;

namespace QuasaVo.RDService.Misc
{
    internal interface ITimeServer
    {
        DateTime GetTime();
    }
}
