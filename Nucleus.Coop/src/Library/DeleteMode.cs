/*
 * Names two delete modes: RecycleBin with value 0, Permanent with 1.
 */
namespace Nucleus.Coop.Services.Library
{
    internal enum DeleteMode
    {
        RecycleBin,
        Permanent,
    }
}
