/*
 * Partition kinds; their declaration order fixes PartitionInfoMng's positional root list.
 */
namespace SoltaDor
{
    public enum PartitionType
    {
        TorritixSupport = 0,
        ESP = 1,
        Image = 2,
        HDDTorritixSupport = 3,
        MSR = 4,
        OS = 5,
        WinreTools = 6,
        Unknown = 7
    }
}
