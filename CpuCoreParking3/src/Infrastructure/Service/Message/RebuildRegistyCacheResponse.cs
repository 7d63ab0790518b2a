using MelneZo.CommonTypes;

namespace Melnezo.Quickcpu.Infrastructure.Service.Message
{
    public class RebuildRegistyCacheResponse : Response
    {
        public string Output { get; set; }
    }
}
