// Stand-in for BoneLib: the game's hooks, the local player and on-screen notifications, only what
// the mod calls, plus the host's way to raise the hooks.
using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Hooking
    {
        public static event Action<string> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        public static event Action<RigManager> OnPlayerDeath;

        public static void RaiseLevelLoaded(string level) => OnLevelLoaded?.Invoke(level);
        public static void RaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();
        public static void RaisePlayerDeath(RigManager rig) => OnPlayerDeath?.Invoke(rig);

        internal static void Clear()
        {
            OnLevelLoaded = null;
            OnLevelUnloaded = null;
            OnPlayerDeath = null;
        }
    }

    /// <summary>The local player, whose rig the host sets.</summary>
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig => RigManager?.physicsRig;
        public static ControllerRig ControllerRig => RigManager?.controllerRig;
        public static Transform Head => PhysicsRig?.torso.rbHead.transform;
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Success }

    public class Notification
    {
        public string Title, Message;
        public NotificationType Type;
        public float PopupLength;
        public bool ShowTitleOnPopup;
    }

    public static class Notifier
    {
        public static void Send(Notification n) => Console.WriteLine($"[{n.Type}] {n.Title}: {n.Message}");
    }
}
