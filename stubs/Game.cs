// Stand-in for the game (Il2CppSLZ.* and Il2CppSystem): the player rig, NPCs and the quick menu,
// only what the mod calls, plus helpers for the host to build a scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Il2CppSystem
{
    public class Action
    {
        private readonly System.Action _action;

        public Action(System.Action action) => _action = action;

        public void Invoke() => _action();

        public static implicit operator Action(System.Action action) => new Action(action);
    }
}

namespace Il2CppSLZ.Marrow
{
    public class Torso
    {
        public Rigidbody rbPelvis, rbSpine, rbChest, rbNeck, rbHead;
    }

    public class PhysicsRig : Component
    {
        public Torso torso;
        public Rigidbody rbKnee, rbFeet;
        // Walking velocity that the host gives; it moves the bodies only with ball locomotion on.
        public Vector3 walk;
        public bool ballLocoEnabled { get; private set; } = true;

        public void EnableBallLoco() => ballLocoEnabled = true;
        public void DisableBallLoco() => ballLocoEnabled = false;

        internal void Walk()
        {
            if (ballLocoEnabled) foreach (var rb in GetComponentsInChildren<Rigidbody>(true)) rb.velocity = walk;
        }
    }

    public class ControllerRig : Component
    {
        public Transform vrRoot;
        // Degrees a second at full stick: 0 leaves the rig still, a negative speed turns it the wrong way.
        public float turnSpeed = 120f;

        /// <summary>Turns the whole rig about its head.</summary>
        public void SmoothRotate(float axis, float dt)
            => transform.RotateAround(gameObject.GetComponent<RigManager>().physicsRig.torso.rbHead.position, Vector3.up, axis * turnSpeed * dt);
    }

    public class RigManager : Component
    {
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;

        /// <summary>Moves the rig so that its feet stand at position (pelvis 0.9 m above), facing forward.</summary>
        public void Teleport(Vector3 position, Vector3 forward, bool zeroVelocity)
        {
            Place(position + Vector3.up * 0.9f, Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg);
            if (zeroVelocity) foreach (var rb in physicsRig.GetComponentsInChildren<Rigidbody>(true)) rb.velocity = Vector3.zero;
        }

        /// <summary>Puts the pelvis at pelvisPosition and turns the rig to yaw, the bodies keeping their places on it.</summary>
        public void Place(Vector3 pelvisPosition, float yaw)
        {
            transform.position += pelvisPosition - physicsRig.torso.rbPelvis.position;
            transform.RotateAround(pelvisPosition, Vector3.up, Mathf.DeltaAngle(transform.eulerAngles.y, yaw));
        }

        /// <summary>Host helper: a player's rig with its feet at feet, turned to yaw.</summary>
        public static RigManager Spawn(Vector3 feet, float yaw, string name)
        {
            var root = new GameObject(name);
            root.transform.position = feet;
            var rig = root.AddComponent<RigManager>();
            rig.controllerRig = root.AddComponent<ControllerRig>();
            var phys = new GameObject("PhysicsRig", root.transform);
            rig.physicsRig = phys.AddComponent<PhysicsRig>();
            rig.physicsRig.torso = new Torso
            {
                rbPelvis = Body(phys, "Pelvis", 0.9f), rbSpine = Body(phys, "Spine", 1.05f), rbChest = Body(phys, "Chest", 1.25f),
                rbNeck = Body(phys, "Neck", 1.45f), rbHead = Body(phys, "Head", 1.6f)
            };
            rig.physicsRig.rbKnee = Body(phys, "Knee", 0.45f);
            rig.physicsRig.rbFeet = Body(phys, "Feet", 0.05f);
            root.transform.RotateAround(feet, Vector3.up, yaw);
            return rig;
        }

        /// <summary>A body with a collider, height metres above its parent.</summary>
        internal static Rigidbody Body(GameObject parent, string name, float height, float mass = 1f)
        {
            var go = new GameObject(name, parent.transform);
            go.transform.position += Vector3.up * height;
            go.AddComponent<Collider>();
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            return rb;
        }
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : Component
    {
        /// <summary>Host helper: an NPC whose ragdoll bodies (name, mass) stand 0.3 m apart from 0.9 m up.</summary>
        public static AIBrain Spawn(Vector3 feet, params (string name, float mass)[] bodies)
        {
            if (bodies.Length == 0) bodies = new[] { ("Pelvis", 10f), ("Chest", 8f), ("Head", 4f), ("Legs", 14f) };
            var go = new GameObject("NPC");
            go.transform.position = feet;
            for (int i = 0; i < bodies.Length; i++) RigManager.Body(go, bodies[i].name, 0.9f + 0.3f * i, bodies[i].mass);
            return go.AddComponent<AIBrain>();
        }
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class UIRig
    {
        public static UIRig Instance { get; internal set; }
        public PopUpMenuView popUpMenu = new PopUpMenuView();

        /// <summary>Host helper: the quick menu, with the game's own entries on its home page.</summary>
        public static UIRig Create(params string[] entries)
        {
            Instance = new UIRig();
            var items = Instance.popUpMenu.radialPageView.m_HomePage.items;
            foreach (var entry in entries)
                items.Add(new PageItem(entry, (PageItem.Directions)items.Count, (System.Action)(() => Console.WriteLine("(" + entry + ")"))));
            return Instance;
        }
    }

    public class PopUpMenuView
    {
        public bool isActive;
        public PageView radialPageView = new PageView();

        /// <summary>The player picks an entry of the home page; false when it is not there.</summary>
        public bool Press(string name)
        {
            var item = radialPageView.m_HomePage.items.FirstOrDefault(i => i != null && i.name == name);
            item?.action.Invoke();
            return item != null;
        }
    }

    public class PageView
    {
        public Page m_HomePage = new Page();

        /// <summary>Shows the page as the player sees it, one entry a direction.</summary>
        public void Render(Page page)
            => Console.WriteLine("[Menu rapide] " + string.Join(" · ", page.items.Select(i => i.direction + ": " + i.name)));
    }

    public class Page
    {
        public List<PageItem> items = new List<PageItem>();
    }

    public class PageItem
    {
        public enum Directions { N, NE, E, SE, S, SW, W, NW }

        public string name;
        public Directions direction;
        public Il2CppSystem.Action action;

        public PageItem(string name, Directions direction, Il2CppSystem.Action action)
        {
            this.name = name;
            this.direction = direction;
            this.action = action;
        }
    }
}
