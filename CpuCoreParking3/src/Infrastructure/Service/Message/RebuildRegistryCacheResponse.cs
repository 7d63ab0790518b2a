/*
 * A Response that also carries lodctr's output text when the run succeeds.
 */
using MelneZo.CommonTypes;

namespace Melnezo.Quickcpu.Infrastructure.Service.Message
{
    public class RebuildRegistryCacheResponse : Response
    {
        public string Output { get; set; }
    }
}
