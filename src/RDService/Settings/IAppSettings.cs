/*
 * Declares the read-only settings the service consumes. They cover the environment, the web server
 * host, port and protocol, key folders, options and origin headers, antispoofing switches,
 * keep-alive and NTP timing, proxy details and the UART port. Port is the only nullable member, so
 * an implementation can report an unset or unreadable port as null.
 */
using QuasaVo.Uidai;
using System;

namespace QuasaVo.RDService.Settings
{
    internal interface IAppSettings
    {
        ValviVioEnvironment Environment { get; }

        bool UseHttps { get; }

        string Host { get; }

        int? Port { get; }

        string PublicKeyDirectory { get; }

        string PrivateKeyDirectory { get; }

        bool AllowOptionsHeader { get; }

        bool EnableAntilatent { get; }

        bool EnableAntispoofing { get; }

        int AntispoofingThreshold { get; }

        string AllowOptionsHeaders { get; }

        string AllowOrigin { get; }

        bool AllowAdditionalInfo { get; }

        bool AllowHttpCommands { get; }

        bool VerifyCertificates { get; }

        bool AutoUpgrade { get; }

        TimeSpan KeepAliveSleep { get; }

        string NtpHost { get; }

        TimeSpan NtpTimeout { get; }

        bool UseProxy { get; }

        string ProxyAddress { get; }

        string ProxyUserName { get; }

        string ProxyPassword { get; }

        bool EnableUart { get; }

        int UartPort { get; }
    }
}
