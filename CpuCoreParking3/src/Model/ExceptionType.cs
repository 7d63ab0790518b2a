/*
 * Names the kinds of exception; Error is its only member.
 */
namespace CpuCoreParking3.Model
{
    public enum ExceptionType
    {
        Error
    }
}
