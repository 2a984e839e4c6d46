/*
 * A ground item may be stored only if it is no piece and either stacks or is consumable.
 */
namespace SolvaVik.Automation
{
    internal static class GroundStoreRules
    {
        internal static bool IsEligible(bool isPiece, int maxStackSize, bool isConsumable)
        {
            return !isPiece && (maxStackSize > 1 || isConsumable);
        }
    }
}
