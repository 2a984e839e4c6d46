/*
 * Holds stateless server-side rules as pure static functions, each taking plain values and
 * returning a clamped number or a yes/no decision. Callers pass in settings and game state. They
 * get back door delays, auto-process and auto-store ranges, refill and protection decisions,
 * counts left above a reserve, and backpack slot counts with their grid shape. The only outside
 * dependency is GroundStoreRules.IsEligible, which settles item eligibility for auto-store. No
 * call order matters, since nothing is stored between calls.
 */
using SolvaVik.Automation;

namespace SolvaVik.ServerQoL
{
    internal static class ServerQoLRules
    {
        internal const float MinDoorDelay = 0.5f;
        internal const float MaxDoorDelay = 120f;
        internal const float FuelEpsilon = 0.001f;
        internal const float MinAutoProcessRange = 1f;
        internal const float MaxAutoProcessRange = 64f;
        internal const float MinAutoStoreRange = 1f;
        internal const float MaxAutoStoreRange = 64f;

        /// <summary>
        /// Out-of-range values snap to the nearest bound. A NaN fails both comparisons and is
        /// returned unchanged, and the two range clamps below behave the same way.
        /// </summary>
        internal static float ClampDoorDelay(float value)
        {
            if (value < MinDoorDelay) return MinDoorDelay;
            if (value > MaxDoorDelay) return MaxDoorDelay;
            return value;
        }

        internal static float ClampAutoProcessRange(float value)
        {
            if (value < MinAutoProcessRange) return MinAutoProcessRange;
            if (value > MaxAutoProcessRange) return MaxAutoProcessRange;
            return value;
        }

        internal static float ClampAutoStoreRange(float value)
        {
            if (value < MinAutoStoreRange) return MinAutoStoreRange;
            if (value > MaxAutoStoreRange) return MaxAutoStoreRange;
            return value;
        }

        internal static bool ShouldAutoStoreItem(bool enabled, bool autoPickup, bool isPiece,
            int maxStackSize, bool isConsumable)
        {
            // The enabled and autoPickup flags short-circuit, so eligibility is only checked when
            // both are true.
            return enabled && autoPickup && GroundStoreRules.IsEligible(isPiece, maxStackSize, isConsumable);
        }

        internal static bool ShouldUseMatchingAutoStoreTarget(bool matchingAvailable,
            bool capacityAvailable)
        {
            return matchingAvailable && capacityAvailable;
        }

        /// <summary>
        /// A protection time of zero or less disables protection entirely. The age comparison is
        /// strict, so an age of 5 with a protection time of 5 is already unprotected.
        /// </summary>
        internal static bool IsPlayerProtectionActive(float ageSeconds, float protectionSeconds,
            bool playerInRange)
        {
            if (!playerInRange)
            {
                return false;
            }

            if (protectionSeconds <= 0f)
            {
                return false;
            }

            return ageSeconds < protectionSeconds;
        }

        internal static bool ShouldTrackDoor(bool enabled, bool canNotBeClosed, int state)
        {
            // A state of 0 is never tracked, whatever the other flags say.
            return enabled && !canNotBeClosed && state != 0;
        }

        internal static bool ShouldRefillFire(bool enabled, float currentFuel, float maxFuel)
        {
            if (!enabled)
            {
                return false;
            }

            if (maxFuel <= 0f)
            {
                return false;
            }

            // The epsilon stops refills caused by float rounding. With a max of 10, a fuel level
            // of 9.9995 is not below 9.999, so no refill happens.
            return currentFuel < maxFuel - FuelEpsilon;
        }

        /// <summary>
        /// Count 10 with reserve 3 gives 7, and count 2 with reserve 5 gives 0. A negative reserve
        /// counts as 0.
        /// </summary>
        internal static int AvailableAboveReserve(int count, int reserve)
        {
            if (count <= 0)
            {
                return 0;
            }

            if (reserve < 0)
            {
                reserve = 0;
            }

            int available = count - reserve;
            return available > 0 ? available : 0;
        }

        /// <summary>
        /// The float overload allows an epsilon of slack, while the int overload below compares
        /// strictly.
        /// </summary>
        internal static bool HasProcessorCapacity(int maxCapacity, float current)
        {
            if (maxCapacity <= 0)
            {
                return false;
            }

            return current < maxCapacity - FuelEpsilon;
        }

        internal static bool HasProcessorCapacity(int maxCapacity, int current)
        {
            if (maxCapacity <= 0)
            {
                return false;
            }

            return current < maxCapacity;
        }

        internal static bool CanActivateBackpack(bool enabled, bool argusBackpackPresent)
        {
            return enabled && !argusBackpackPresent;
        }

        internal static int CalculateBackpackSlots(int initialSlots, int slotsPerBoss,
            int defeatedBosses)
        {
            if (initialSlots < 1)
            {
                initialSlots = 1;
            }

            if (slotsPerBoss < 0)
            {
                slotsPerBoss = 0;
            }

            if (defeatedBosses < 0)
            {
                defeatedBosses = 0;
            }

            // At most two defeated bosses count toward extra slots.
            if (defeatedBosses > 2)
            {
                defeatedBosses = 2;
            }

            // The product is computed in long so a huge slotsPerBoss cannot overflow before
            // clamping. For example, 8 initial slots, 4 per boss and 5 bosses (capped to 2) give
            // 16.
            long total = initialSlots + (long)slotsPerBoss * defeatedBosses;
            if (total < 1)
            {
                total = 1;
            }

            if (total > 32)
            {
                total = 32;
            }

            return (int)total;
        }

        internal static void GetBackpackInventorySize(int slots, out int width, out int height)
        {
            if (slots < 1)
            {
                slots = 1;
            }

            if (slots > 32)
            {
                slots = 32;
            }

            width = 8;
            // Ceiling division: 17 slots give (17+7)/8 = 3 rows, and the 32-slot maximum gives 4
            // rows.
            height = (slots + width - 1) / width;
        }
    }
}
