/*
 * Three-valued enumeration of bootup types: Internal, Cloud and External.
 */
namespace SoltaDor
{
    public enum SOSBootupType
    {
        Internal,
        Cloud,
        External
    }
}
