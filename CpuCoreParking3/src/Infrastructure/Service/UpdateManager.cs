/*
 * Sends an HTTP GET to the configured update URL, passing the install id, version, check type,
 * autostart flag and processor fields as query parameters, then deserializes the JSON reply. Any
 * failure becomes a response with IsSuccess false instead of an exception.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using Melnezo.Quickcpu.Infrastructure.Model;
using Melnezo.Quickcpu.Infrastructure.Service.Message;

namespace Melnezo.Quickcpu.Infrastructure.Service
{
    /// <summary>
    /// Asks the update service whether a newer version exists.
    /// </summary>
    public class UpdateManager
    {
        public IsUpdateAvailableResponse IsUpdateAvailable(Guid id, Version version, UpdateCheckType type, bool autostart,
            int vendor, string family, string model, string modelEx, string stepping)
        {
            try
            {
                // Pair escapes each value and turns null into an empty one. The parameterless
                // FormUpdate check therefore sends "family=&model=&modelEx=&stepping=". The bool
                // is sent as True or False.
                var query = string.Join("&",
                    Pair("id", id.ToString()), Pair("version", version.ToString()), Pair("type", type.ToString()),
                    Pair("autostart", autostart.ToString()), Pair("vendor", vendor.ToString()), Pair("family", family),
                    Pair("model", model), Pair("modelEx", modelEx), Pair("stepping", stepping));
                var request = WebRequest.Create($"{new AppSettingsManager().UpdateServiceUrl}?{query}");
                // The timeout is in milliseconds, so ten seconds; a timeout throws and ends in the
                // catch below.
                request.Timeout = 10000;
                using (var answer = request.GetResponse())
                using (var stream = answer.GetResponseStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(IsUpdateAvailableResponse));
                    var response = (IsUpdateAvailableResponse)serializer.ReadObject(stream);
                    // Set here because IsSuccess is not part of the JSON contract.
                    response.IsSuccess = true;
                    return response;
                }
            }
            catch (Exception)
            {
                // Network, HTTP status, timeout and parse errors are all handled the same way; the
                // caller only learns that the check failed.
                return new IsUpdateAvailableResponse { IsSuccess = false };
            }
        }

        private static string Pair(string name, string value)
        {
            return $"{name}={Uri.EscapeDataString(value ?? string.Empty)}";
        }
    }
}
