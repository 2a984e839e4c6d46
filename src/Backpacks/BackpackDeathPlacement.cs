/*
 * Carries a player's death position and the grave linked to it through a ZPackage, checks it on
 * the way back in, and picks the point where a backpack should go. Write and Read must keep the
 * same field order: marker, character id, death point, grave id, grave point. Read's result feeds
 * Resolve. Resolve returns either the saved death point or a spot 1.25 m along world X from a
 * grave it could check.
 */
using System;
using UnityEngine;

namespace SolvaVik.Backpacks
{
    /// <summary>
    /// Death and grave positions sent together, plus the grave's id; GraveId stays ZDOID.None when
    /// no grave is linked.
    /// </summary>
    internal sealed class BackpackDeathLocation
    {
        internal Vector3 DeathPoint;
        internal Vector3 GravePoint;
        internal ZDOID GraveId = ZDOID.None;
    }

    internal static class BackpackDeathPlacement
    {
        internal const string AnchorKey = "RHSQOL_RustyBackpack_DeathAnchor";
        internal const float GraveSpacing = 1.25f;
        private const int WireMarker = 0x52484231; // "RHB1"
        /// <summary>
        /// True only when all three coordinates pass Coordinate, which rejects NaN, infinity and
        /// any magnitude of 100000 or more.
        /// </summary>
        internal static bool Finite(Vector3 point)
        {
            return Coordinate(point.x) && Coordinate(point.y) && Coordinate(point.z);
        }
        private static bool Coordinate(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < 100000f;
        }
        /// <summary>
        /// Offsets along world X only, so (10, 0, 5) becomes (11.25, 0, 5) regardless of the
        /// grave's rotation.
        /// </summary>
        internal static Vector3 Beside(Vector3 point)
        {
            return point + Vector3.right * GraveSpacing;
        }
        internal static void Write(ZPackage report, ZDOID character, BackpackDeathLocation location)
        {
            report.Write(WireMarker);
            report.Write(character);
            report.Write(location.DeathPoint);
            report.Write(location.GraveId);
            report.Write(location.GravePoint);
        }
        internal static DeathLocationRead Read(ZPackage report, ZDOID character, out BackpackDeathLocation location)
        {
            location = null;
            // Nothing left to read means the sender wrote no location block, so this is reported
            // as Legacy with location left null.
            if (report.GetPos() == report.Size()) return DeathLocationRead.Legacy;
            try
            {
                // The id written by the sender must equal the character this report is being read
                // for, or the whole block is rejected.
                if (report.ReadInt() != WireMarker || report.ReadZDOID() != character) return DeathLocationRead.Invalid;
                var resolved = new BackpackDeathLocation
                {
                    DeathPoint = report.ReadVector3(),
                    GraveId = report.ReadZDOID(),
                    GravePoint = report.ReadVector3()
                };
                // Trailing bytes after the grave point, or any coordinate failing Finite, make the
                // block Invalid.
                if (report.GetPos() != report.Size() || !Finite(resolved.DeathPoint) || !Finite(resolved.GravePoint))
                    return DeathLocationRead.Invalid;
                // 16 is a squared distance, so a linked grave must lie within 4 m of the death
                // point; with no grave id the grave point is not checked against it.
                if (!resolved.GraveId.IsNone() && (resolved.GravePoint - resolved.DeathPoint).sqrMagnitude > 16f)
                    return DeathLocationRead.Invalid;
                location = resolved;
                return DeathLocationRead.Valid;
            }
            catch
            {
                // Reads past the end of a short package throw; they land here as Invalid rather
                // than escaping.
                return DeathLocationRead.Invalid;
            }
        }
        internal static bool IsInventoryGrave(ZDO grave, long playerId)
        {
            // Accepts only a player tombstone owned by playerId, and excludes backpack graves,
            // matched either by their flag or by the owner-name suffix.
            return grave != null && grave.IsValid() && playerId != 0
                && grave.GetPrefab() == "Player_tombstone".GetStableHashCode()
                && grave.GetLong(ZDOVars.s_owner) == playerId
                && !grave.GetBool("RHSQOL_RustyBackpack_Grave")
                && !grave.GetString(ZDOVars.s_ownerName).EndsWith(" - Rusty Backpack", StringComparison.Ordinal);
        }
        internal static Vector3 Resolve(
            BackpackDeathLocation location,
            Vector3 frozenDeathPoint,
            ZDO grave,
            long playerId,
            out ZDOID anchor)
        {
            anchor = ZDOID.None;
            // No decoded location, as with a Legacy report, falls back to the death point captured
            // by the caller; anchor stays None.
            if (location == null) return frozenDeathPoint;
            if (location.GraveId.IsNone()) return location.DeathPoint;
            if (grave != null)
            {
                // A loaded grave that has a different id, no longer qualifies as this player's
                // inventory grave, or sits at a bad position is ignored, and the plain death point
                // is used without an anchor.
                if (grave.m_uid != location.GraveId || !IsInventoryGrave(grave, playerId) || !Finite(grave.GetPosition()))
                    return location.DeathPoint;
                anchor = grave.m_uid;
                return Beside(grave.GetPosition());
            }
            // When the grave object isn't available, the reported grave point and id are used as
            // sent, since Read already bounded them.
            anchor = location.GraveId;
            return Beside(location.GravePoint);
        }
    }
}
