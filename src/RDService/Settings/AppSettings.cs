/*
 * Exposes the service's settings by looking up each value in ConfigurationManager.AppSettings
 * every time a property is read, and parsing the string inside that property's getter. A missing
 * or empty entry falls back to a default. The two key directories default to locations under the
 * data folder supplied by the injected platform service. A malformed boolean, integer or enum
 * value throws from its getter instead of falling back. A few numeric settings replace
 * out-of-range values with defaults, and KeepAliveSleep chooses its default from Environment.
 */
using System;
using System.Configuration;
using System.IO;
using QuasaVo.RDService.Misc;
using QuasaVo.RDService.Services;
using QuasaVo.Uidai;

namespace QuasaVo.RDService.Settings
{
    internal class AppSettings : IAppSettings
    {
        /// <summary>
        /// Used only to build the default key directories.
        /// </summary>
        private readonly IPlatformService _platformService;
        public AppSettings(IPlatformService platformService)
        {
            _platformService = platformService;
        }

        public ValviVioEnvironment Environment
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(Environment)];
                if (String.IsNullOrEmpty(value))
                {
                    return ValviVioEnvironment.Production;
                }
                // Enum.Parse is case-sensitive here and throws for an unknown name. A numeric
                // string is accepted even when no member has that value.
                return (ValviVioEnvironment) Enum.Parse(typeof(ValviVioEnvironment), value);
            }
        }

        public bool UseHttps
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(UseHttps)];
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }
                // bool.Parse accepts "true" or "false" in any letter case; values such as "1" or
                // "yes" throw FormatException.
                return bool.Parse(value);
            }
        }

        public string Host
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(Host)];
                if (string.IsNullOrEmpty(value))
                {
                    return "127.0.0.1";
                }
                return value;
            }
        }

        public int? Port
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(Port)];
                // An out-of-range port such as "70000" or "-1" yields null, but a non-numeric
                // value like "abc" throws FormatException rather than returning null. Callers must
                // supply their own port when null comes back.
                if (string.IsNullOrEmpty(value) || int.Parse(value) < 0 || int.Parse(value) > 65535)
                {
                    return null;
                }
                return int.Parse(value);
            }
        }

        public string PublicKeyDirectory
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(PublicKeyDirectory)];
                if (string.IsNullOrEmpty(value))
                {
                    // With no entry, public keys default to the data folder itself, while private
                    // keys go to its "Private" subfolder.
                    return _platformService.GetDataFolder();
                }
                return value;
            }
        }

        public string PrivateKeyDirectory
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(PrivateKeyDirectory)];
                if (string.IsNullOrEmpty(value))
                {
                    return Path.Combine(_platformService.GetDataFolder(), "Private");
                }
                return value;
            }
        }

        public string AllowOrigin
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(AllowOrigin)];
                if (string.IsNullOrEmpty(value))
                {
                    // An empty or missing entry becomes null, not an empty string.
                    return null;
                }
                return value;
            }
        }

        public string AllowOptionsHeaders
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(AllowOptionsHeaders)];
                if (string.IsNullOrEmpty(value))
                {
                    return "Content-Type";
                }
                return value;
            }
        }

        public bool AllowOptionsHeader
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(AllowOptionsHeader)];
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }
                return bool.Parse(value);
            }
        }

        public bool EnableAntilatent
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(EnableAntilatent)];
                if (string.IsNullOrEmpty(value))
                {
                    return true;
                }
                return bool.Parse(value);
            }
        }

        public bool EnableAntispoofing
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(EnableAntispoofing)];
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }
                return bool.Parse(value);
            }
        }

        public int AntispoofingThreshold
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(AntispoofingThreshold)];
                if (string.IsNullOrEmpty(value))
                {
                    // When the entry is missing this returns -1; a configured value is used
                    // without any range check.
                    return -1;
                }
                return int.Parse(value);
            }
        }

        public bool AllowAdditionalInfo
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(AllowAdditionalInfo)];
                if (string.IsNullOrEmpty(value))
                {
                    return true;
                }
                return bool.Parse(value);
            }
        }

        public bool AllowHttpCommands
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(AllowHttpCommands)];
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }
                return bool.Parse(value);
            }
        }

        public bool VerifyCertificates
        {
            get
            {
                // Unlike the other settings, which use nameof, the appSettings key here is
                // computed at runtime by Encryption.EncryptDecrypt from this byte array.
                string key = Encryption.EncryptDecrypt(new byte[]
                {
                    0x17, 0x04, 0x30, 0x0b, 0x25, 0x1a, 0x07, 0x01, 0x37, 0x11, 0x2f, 0x00, 0x2e, 0x04, 0x29, 0x1c,
                    0x2c, 0x1a
                });
                string value = ConfigurationManager.AppSettings[key];
                if (string.IsNullOrEmpty(value))
                {
                    // When no entry exists, this setting reads as true.
                    return true;
                }
                return bool.Parse(value);
            }
        }

        public bool AutoUpgrade
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(AutoUpgrade)];
                if (string.IsNullOrEmpty(value))
                {
                    return true;
                }
                return bool.Parse(value);
            }
        }

        public TimeSpan KeepAliveSleep
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(KeepAliveSleep)];
                // The value is in minutes and must not exceed 24 hours: "1440" is used as-is,
                // while "1441" falls back to the default. A non-numeric value throws.
                if (string.IsNullOrEmpty(value) || TimeSpan.FromMinutes(int.Parse(value)).TotalHours > 24)
                {
                    // Falls back to 60 minutes outside Production and 180 minutes in Production.
                    // Because this reads Environment, an invalid Environment entry also makes this
                    // getter throw.
                    if (Environment != ValviVioEnvironment.Production)
                    {
                        return TimeSpan.FromMinutes(60);
                    }
                    return TimeSpan.FromMinutes(180);
                }
                return TimeSpan.FromMinutes(int.Parse(value));
            }
        }

        public string NtpHost
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(NtpHost)];
                if (string.IsNullOrEmpty(value))
                {
                    return "in.pool.ntp.org";
                }
                return value;
            }
        }

        public TimeSpan NtpTimeout
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(NtpTimeout)];
                // The value is in seconds and is capped at five minutes: "300" is used, while
                // "301" or an empty entry gives 5 seconds.
                if (string.IsNullOrEmpty(value) || TimeSpan.FromSeconds(int.Parse(value)).TotalMinutes > 5)
                {
                    return TimeSpan.FromSeconds(5);
                }
                return TimeSpan.FromSeconds(int.Parse(value));
            }
        }

        public bool UseProxy
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(UseProxy)];
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }
                return bool.Parse(value);
            }
        }

        public string ProxyAddress
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(ProxyAddress)];
                if (string.IsNullOrEmpty(value))
                {
                    // Unset proxy settings return an empty string, unlike AllowOrigin, which
                    // returns null.
                    return string.Empty;
                }
                return value;
            }
        }

        public string ProxyUserName
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(ProxyUserName)];
                if (string.IsNullOrEmpty(value))
                {
                    return string.Empty;
                }
                return value;
            }
        }

        public string ProxyPassword
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(ProxyPassword)];
                if (string.IsNullOrEmpty(value))
                {
                    return string.Empty;
                }
                return value;
            }
        }

        public bool EnableUart
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(EnableUart)];
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }
                return bool.Parse(value);
            }
        }

        public int UartPort
        {
            get
            {
                string value = ConfigurationManager.AppSettings[nameof(UartPort)];
                if (string.IsNullOrEmpty(value))
                {
                    // When the entry is missing this returns -1; configured values are not
                    // range-checked.
                    return -1;
                }
                return int.Parse(value);
            }
        }
    }
}
