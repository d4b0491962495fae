// Stand-in for MelonLoader: the mod's base class, its logger and attribute, only what the mod calls,
// and the loader's part as the host: loading a mod and running the game's frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using BoneLib;
using Il2CppSLZ.Bonelab;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; } = new MelonLogger.Instance();

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
    }

    /// <summary>Writes to the console, behind the loaded mod's name.</summary>
    public static class MelonLogger
    {
        internal static string ModName = "";

        public static void Msg(string text) => Console.WriteLine("[" + ModName + "] " + text);
        public static void Error(string text) => Console.WriteLine("[" + ModName + "] [ERROR] " + text);

        public class Instance
        {
            public void Msg(string text) => MelonLogger.Msg(text);
            public void Error(string text) => MelonLogger.Error(text);
        }
    }

    /// <summary>The loader as the host: loads mods and runs the game's frames.</summary>
    public static class MelonHost
    {
        private static readonly List<MelonMod> Mods = new List<MelonMod>();

        /// <summary>
        /// Loads a mod from its assembly file through its MelonInfo attribute, then initialises it.
        /// Each load gets a fresh copy of the mod, as each start of the game does.
        /// </summary>
        public static void Load(string path)
        {
            var assembly = new AssemblyLoadContext(path).LoadFromAssemblyPath(Path.GetFullPath(path));
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            MelonLogger.ModName = info.Name;
            Mods.Add(mod);
            mod.OnInitializeMelon();
            mod.OnLateInitializeMelon();
        }

        /// <summary>One frame of the game, dt seconds long.</summary>
        public static void Frame(float dt = 0.02f)
        {
            Time.time += dt;
            Time.deltaTime = Time.fixedDeltaTime = dt;
            Lobby.Receive();
            BoneLib.Player.PhysicsRig?.Walk();
            foreach (var mod in Mods) mod.OnFixedUpdate();
            Physics.Simulate(dt);
            foreach (var mod in Mods) mod.OnUpdate();
            Lobby.SendPose();
        }

        /// <summary>A new game in the same process: leaves the lobby, forgets the mods, hooks and scene.</summary>
        public static void Reset()
        {
            Lobby.Leave();
            NetworkPlayerManager.players.Clear();
            PlayerIDManager.PlayerIDs.Clear();
            Mods.Clear();
            Hooking.Clear();
            ModuleMessageManager.handlers.Clear();
            GameObject.scene.Clear();
            Physics.ignored.Clear();
            BoneLib.Player.RigManager = null;
            UIRig.Instance = null;
            Time.time = 0f;
        }
    }
}
