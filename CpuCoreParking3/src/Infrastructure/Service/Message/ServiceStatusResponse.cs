/*
 * A Response plus whether sc reported the queried service as running.
 */
using MelneZo.CommonTypes;

namespace Melnezo.Quickcpu.Infrastructure.Service.Message
{
    public class ServiceStatusResponse : Response
    {
        public bool IsServiceRunning { get; set; }
    }
}
