/*
 * The kind of update check sent to the update service; Application is its only member.
 */
namespace Melnezo.Quickcpu.Infrastructure.Model
{
    public enum UpdateCheckType
    {
        Application
    }
}
