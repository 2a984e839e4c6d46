/*
 * Names the three possible outcomes of reading a stored death location.
 */
namespace SolvaVik.Backpacks
{
    internal enum DeathLocationRead
    {
        Legacy,
        Valid,
        Invalid
    }
}
