// Stand-in for the host teleport plug-in: a BepInEx plug-in whose TeleportService moves a player (the mover)
// to another (the anchor), with its guards, its cooldown stamp and its arrival point.
using BepInEx;
using UnityEngine;

namespace SimpleTeleport
{
    [BepInPlugin("zalnoro.SimpleTeleport", "SimpleTeleport", "1.0.0")]
    public class SimpleTeleportPlugin : BaseUnityPlugin { }

    public enum TeleportError { None, MoverDead, CoolingDown }

    public static class TeleportService
    {
        public const float Cooldown = 5f;
        private static float _lastTeleportTime = -Cooldown;

        public static TeleportError Validate(Character mover, Character anchor)
        {
            if (mover.data.dead || mover.IsGhost) return TeleportError.MoverDead;
            if (Time.unscaledTime - _lastTeleportTime < Cooldown) return TeleportError.CoolingDown;
            return TeleportError.None;
        }

        public static string Describe(TeleportError error, Character mover) => error switch
        {
            TeleportError.MoverDead => $"{mover.characterName} cannot be teleported now",
            TeleportError.CoolingDown => "Teleport is cooling down",
            _ => "",
        };

        /// <summary>A dead anchor has no position to go to.</summary>
        public static bool TryGetAnchorPosition(Character anchor, out Vector3 position)
        {
            position = anchor.Center;
            return !anchor.data.dead;
        }

        /// <summary>One metre beside the anchor, so that the mover does not land inside it.</summary>
        public static Vector3 ResolveArrivalPoint(Character mover, Character anchor, Vector3 position) =>
            position + new Vector3(1f, 0f, 0f);

        public static bool Teleport(Character mover, Character anchor, out string message)
        {
            var error = Validate(mover, anchor);
            if (error != TeleportError.None) { message = Describe(error, mover); return false; }
            if (!TryGetAnchorPosition(anchor, out var position)) { message = "Anchor position unknown"; return false; }
            _lastTeleportTime = Time.unscaledTime;
            mover.WarpPlayer(ResolveArrivalPoint(mover, anchor, position), true);
            message = null;
            return true;
        }
    }
}
