/*
 * Carries an upgrade notice in JSON: a System.Version and a download address, under the keys
 * upgradeVersion and downloadUrl.
 */
using Newtonsoft.Json;
using System;

namespace QuasaVo.RDService.Entities
{
    internal class UpgradeInfo
    {
        [JsonProperty("upgradeVersion")]
        public Version UpgradeVersion { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        internal UpgradeInfo()
        {
        }
    }
}
