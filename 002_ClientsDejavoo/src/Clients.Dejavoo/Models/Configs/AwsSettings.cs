/*
 * Settings for a storage bucket: its name, an access and secret key pair, and a list of tpn
 * values.
 */
using System.Collections.Generic;

namespace Clients.Dejavoo.Models.Configs
{
    public sealed class AwsSettings
    {
        public string BucketName { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public IEnumerable<string> TpnList { get; set; }
    }
}
