/*
 * How the core graphs are sized; the default of 2 for CpuGraphSizeType equals Dynamic.
 */
namespace CpuCoreParking3.Model
{
    public enum CpuGraphSizeOptionType
    {
        Default = 0,
        Custom = 1,
        Dynamic = 2
    }
}
