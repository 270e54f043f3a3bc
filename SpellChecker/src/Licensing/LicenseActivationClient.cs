/*
 * Asks a remote activation endpoint whether a license key may be activated on this machine,
 * sending the key and DeviceId.Current as JSON in one POST. The result is a denial only when the
 * response has no truthy "ok" and the server returns HTTP 409 with an "error" field. Every other
 * outcome yields Allowed = true, including unparsable bodies, other statuses, network failures,
 * timeouts and cancellation.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SpellChecker.Licensing
{
    /// <summary>
    /// Rakto aktyvacija kompiuteryje. Sprendžia serveris.
    /// </summary>
    public static class LicenseActivationClient
    {
        /// <summary>
        /// When this is set and not blank, it replaces the built-in endpoint address.
        /// </summary>
        public static string EndpointOverride { get; set; }

        private static string Endpoint
        {
            get { return !string.IsNullOrWhiteSpace(EndpointOverride) ? EndpointOverride : "https://activation.example/api/activate"; }
        }

        /// <summary>
        /// Error is filled only on a denial, and then carries the server's error text.
        /// </summary>
        public sealed class ActivationResult
        {
            public bool Allowed { get; set; }
            public string Error { get; set; }
        }

        // Raktas aktyvuojamas šiam kompiuteriui: HTTP 409 = raktas jau pilnai aktyvuotas. Kitoks atsakas priimamas.
        public static async Task<ActivationResult> TryActivateAsync(string licenseKey, CancellationToken cancellationToken)
        {
            try
            {
                // A new HttpClient is created per call with a 12-second timeout. Exceeding the
                // timeout throws, and the exception lands in the outer catch.
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(12);
                    string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    {
                        { "licenseKey", licenseKey }, { "deviceId", DeviceId.Current }
                    });
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (var response = await http.PostAsync(Endpoint, content, cancellationToken).ConfigureAwait(false))
                    {
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Dictionary<string, object> obj = null;
                        // A body that is not a JSON object leaves obj null, which skips both the
                        // ok check and the 409 check.
                        try { obj = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; } catch { }
                        // "ok" must be present and convert to true. A value that Convert.ToBoolean
                        // cannot handle throws into the outer catch.
                        bool ok = obj != null && obj.ContainsKey("ok") && Convert.ToBoolean(obj["ok"]);
                        if (ok) { return new ActivationResult { Allowed = true }; }
                        if (response.StatusCode == HttpStatusCode.Conflict && obj != null && obj.ContainsKey("error"))
                        {
                            return new ActivationResult { Allowed = false, Error = Convert.ToString(obj["error"]) };
                        }
                        return new ActivationResult { Allowed = true }; // kitaip — nenusmukdom
                    }
                }
            }
            catch { return new ActivationResult { Allowed = true }; } // tinklo klaidos nenusmukdome
        }
    }
}
