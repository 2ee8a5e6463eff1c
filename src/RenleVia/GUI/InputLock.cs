using GameNetcodeStuff;
using UnityEngine;

namespace RenleVia
{
    // One screen at a time holds the player's input: while it does, the cursor is free and the
    // player neither looks around nor walks.
    internal static class InputLock
    {
        private static object owner;
        private static PlayerControllerB player;

        internal static bool Acquire(object who, PlayerControllerB target)
        {
            if (owner != null && owner != who)
                return false;
            owner = who;
            player = target;
            player.disableLookInput = true;
            player.disableMoveInput = true;
            KeepCursor();
            return true;
        }

        internal static void Release(object who)
        {
            if (owner != who)
                return;
            owner = null;
            if (player != null)
            {
                player.disableLookInput = false;
                player.disableMoveInput = false;
            }
            player = null;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        // The game locks the cursor again each frame; while a screen is open it stays free.
        internal static void KeepCursor()
        {
            if (owner == null)
                return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        internal static bool PauseMenuOpen(PlayerControllerB player)
        {
            return player.quickMenuManager != null && player.quickMenuManager.isMenuOpen;
        }
    }
}
