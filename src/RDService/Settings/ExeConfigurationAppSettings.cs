/*
 * Reads the appSettings of the entry executable's .config file and exposes each entry as a typed
 * property. The constructor opens the file once and keeps its collection. Every getter looks its
 * key up again and parses it on each read, so nothing is cached. A key absent from the file makes
 * the indexer give null, so the .Value access throws NullReferenceException. Text that cannot be
 * converted throws from Convert.ToBoolean or Convert.ToInt32. The constructor also changes
 * process-wide ServicePointManager settings, which affect every later HTTP request in the process.
 */
using QuasaVo.Uidai;
using System;
using System.Configuration;
using System.Net;
using System.Reflection;

namespace QuasaVo.RDService.Settings
{
    internal class ExeConfigurationAppSettings : IAppSettings
    {
        /// <summary>
        /// Holds the entries as read when the constructor ran; edits to the file after that are not
        /// seen by this instance.
        /// </summary>
        private KeyValueConfigurationCollection keyValues;

        public ExeConfigurationAppSettings()
        {
            //IF TLS last update is not installed, add TLS 1.1 and 1.2
            //https://blogs.technet.microsoft.com/askpfeplat/2014/01/15/enabling-tls-1-1-and-tls-1-2-as-a-default-secure-protocols-in-winhttp-in-windows/
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Setting the callback to null removes any process-wide certificate validation
            // callback, so .NET applies its default server certificate checks.
            ServicePointManager.ServerCertificateValidationCallback = null;

            // Resolves the .config beside the entry assembly's file path, so the settings follow
            // the started executable rather than the assembly holding this class.
            var configuration = ConfigurationManager.OpenExeConfiguration(Assembly.GetEntryAssembly().Location);
            keyValues = configuration.AppSettings.Settings;
        }

        #region properties

        /// <summary>
        /// The text is compared ignoring case, so production and PRODUCTION both give Production.
        /// Any other text, such as Prod or an empty value, falls through to Staging.
        /// </summary>
        public ValviVioEnvironment Environment
        {
            get
            {
                var environment = keyValues["Environment"].Value;
                if (environment.Equals("Staging", StringComparison.InvariantCultureIgnoreCase))
                {
                    return ValviVioEnvironment.Staging;
                }
                else if (environment.Equals("PreProduction", StringComparison.InvariantCultureIgnoreCase))
                {
                    return ValviVioEnvironment.PreProduction;
                }
                else if (environment.Equals("Production", StringComparison.InvariantCultureIgnoreCase))
                {
                    return ValviVioEnvironment.Production;
                }
                return ValviVioEnvironment.Staging;
            }
        }

        public bool UseHttps
        {
            get
            {
                // Convert.ToBoolean accepts only True or False, in any letter case and with
                // surrounding whitespace allowed. Text such as 1 or yes throws FormatException.
                // The same holds for every boolean getter below.
                return Convert.ToBoolean(keyValues["UseHttps"].Value);
            }
        }

        public string Host
        {
            get
            {
                // Returned exactly as stored; an empty value stays empty and nothing is trimmed.
                return keyValues["Host"].Value;
            }
        }

        /// <summary>
        /// Returns null both for an empty value and for text that is not a whole number within int
        /// range. A missing port and a malformed one therefore look the same to callers. For
        /// example, 8005 gives 8005, while abc or an empty value gives null. No range check is
        /// done, so -1 comes back as -1.
        /// </summary>
        public int? Port
        {
            get
            {
                int port;
                if (!string.IsNullOrEmpty(keyValues["Port"].Value))
                    if (int.TryParse(keyValues["Port"].Value, out port))
                        return port;
                    else
                        return null;
                else
                    return null;
            }
        }

        public string PublicKeyDirectory
        {
            get
            {
                return keyValues["PublicKeyDirectory"].Value;
            }
        }

        public string PrivateKeyDirectory
        {
            get
            {
                return keyValues["PrivateKeyDirectory"].Value;
            }
        }

        public bool AllowOptionsHeader
        {
            get
            {
                return Convert.ToBoolean(keyValues["AllowOptionsHeader"].Value);
            }
        }

        public bool EnableAntilatent
        {
            get
            {
                return Convert.ToBoolean(keyValues["EnableAntilatent"].Value);
            }
        }

        public bool EnableAntispoofing
        {
            get
            {
                return Convert.ToBoolean(keyValues["EnableAntispoofing"].Value);
            }
        }

        public int AntispoofingThreshold
        {
            get
            {
                // Unlike Port, there is no null fallback here. Convert.ToInt32 throws
                // FormatException on empty or non-numeric text and OverflowException beyond the
                // int range.
                return Convert.ToInt32(keyValues["AntispoofingThreshold"].Value);
            }
        }

        public string AllowOptionsHeaders
        {
            get
            {
                // Returned as raw text without splitting. It is a separate key from the boolean
                // AllowOptionsHeader above.
                return keyValues["AllowOptionsHeaders"].Value;
            }
        }

        public string AllowOrigin
        {
            get
            {
                return keyValues["AllowOrigin"].Value;
            }
        }

        public bool AllowAdditionalInfo
        {
            get
            {
                return Convert.ToBoolean(keyValues["AllowAdditionalInfo"].Value);
            }
        }

        public bool AllowHttpCommands
        {
            get
            {
                return Convert.ToBoolean(keyValues["AllowHttpCommands"].Value);
            }
        }

        public bool VerifyCertificates
        {
            get
            {
                return Convert.ToBoolean(keyValues["VerifyCertificates"].Value);
            }
        }

        public bool AutoUpgrade
        {
            get
            {
                return Convert.ToBoolean(keyValues["AutoUpgrade"].Value);
            }
        }

        public TimeSpan KeepAliveSleep
        {
            get
            {
                // The setting is in whole seconds; for example, 30 gives a TimeSpan of 00:00:30,
                // and a negative number gives a negative TimeSpan.
                int seconds = Convert.ToInt32(keyValues["KeepAliveSleep"].Value);
                return TimeSpan.FromSeconds(seconds);
            }
        }

        public string NtpHost
        {
            get
            {
                return keyValues["NtpHost"].Value;
            }
        }

        public TimeSpan NtpTimeout
        {
            get
            {
                // Unlike KeepAliveSleep, this value is in milliseconds; for example, 5000 gives
                // five seconds.
                int milliseconds = Convert.ToInt32(keyValues["NtpTimeout"].Value);
                return TimeSpan.FromMilliseconds(milliseconds);
            }
        }

        public bool UseProxy
        {
            get
            {
                return Convert.ToBoolean(keyValues["UseProxy"].Value);
            }
        }

        public string ProxyAddress
        {
            get
            {
                return keyValues["ProxyAddress"].Value;
            }
        }

        public string ProxyUserName
        {
            get
            {
                return keyValues["ProxyUserName"].Value;
            }
        }

        public string ProxyPassword
        {
            get
            {
                return keyValues["ProxyPassword"].Value;
            }
        }

        public bool EnableUart
        {
            get
            {
                return Convert.ToBoolean(keyValues["EnableUart"].Value);
            }
        }

        public int UartPort
        {
            get
            {
                // Parsed like AntispoofingThreshold, so an empty value throws rather than giving a
                // default port.
                return Convert.ToInt32(keyValues["UartPort"].Value);
            }
        }

        #endregion
    }
}
