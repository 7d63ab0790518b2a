/*
 * The update service's JSON answer. IsSuccess has no DataMember, so the JSON never sets it;
 * UpdateManager sets it locally.
 */
using System.Runtime.Serialization;
using Melnezo.Quickcpu.Infrastructure.Model;

namespace Melnezo.Quickcpu.Infrastructure.Service.Message
{
    [DataContract]
    public class IsUpdateAvailableResponse
    {
        public bool IsSuccess { get; set; }

        [DataMember]
        public bool IsUpdateAvailable { get; set; }

        [DataMember]
        public UpdateDetails Details { get; set; }
    }
}
