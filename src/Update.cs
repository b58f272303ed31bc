/*
 * Holds constant values: a license-related key string, plus service addresses and identifiers used
 * by other code. Nothing here performs any checks itself.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Norneto
{
    internal static class LicenseKeys
    {
        public const string PublicKey = "RUNTMSAAAAAhk9SZWyLsNmiHPnfdMTaGSeuKe+qJq6VhDo938i+/8RVirzqF2vYV2EY3EIxRF1YY8JsLL1ZNZ6ADF8gObcOU";
    }

    internal static class UpdateConfig
    {
        public const string BaseUrl = "https://licensing.example";

        public const string FallbackUrl = "";
        public const string DiscordAppId = "";

        public const string NameServer = "https://licensing.example";
    }
}
