/*
 * Declares host platform queries: identity, name, version, app id and the app, data and temp
 * folders. It also declares setting the system time and handling a named mutex. EnterMutex reports
 * through createdNew whether the mutex was new, and the returned Mutex is handed to ExitMutex.
 */
using System;
using System.Threading;

namespace QuasaVo.RDService.Services
{
    internal interface IPlatformService
    {
        string GetId();

        string GetName();

        Version GetVersion();

        string GetAppId();

        string GetAppFolder();

        string GetDataFolder();

        string GetTempFolder();

        void SetTime(DateTime dateTime);

        Mutex EnterMutex(string mutexId, out bool createdNew);

        void ExitMutex(Mutex mutex);
    }
}
