/*
 * The version and download URL of a newer release, read from the update service's JSON answer.
 */
using System.Runtime.Serialization;

namespace Melnezo.Quickcpu.Infrastructure.Model
{
    [DataContract]
    public class UpdateDetails
    {
        [DataMember]
        public string ApplicationVersion { get; set; }

        [DataMember]
        public string UpdateUrl { get; set; }
    }
}
