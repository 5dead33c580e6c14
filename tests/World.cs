/*
 * Builds a minimal scene for each test: a map whose first segment holds one campfire set to
 * advance to Stage2, and rigid-body players with Photon view IDs. Every object is made through
 * Make so Dispose can destroy it, and Dispose also deletes the settings file that Settings may
 * have written. Tests construct a World, optionally write settings first, call Load to add the
 * plugin and run the first scan, then step frames and read results through Protected, PatchedBy
 * and Capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

// Harmony patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CampfireSanctuary.Tests
{
    /// <summary>
    /// The host's part: one stage whose unlit campfire at the origin leads to the next segment, and
    /// players with view IDs 1, 2, ...; the first is the observed and local character.
    /// </summary>
    internal sealed class World : IDisposable
    {
        /// <summary>
        /// Inside lies 5 m from the campfire at the origin (a 3-4-5 triangle), Outside 30 m along
        /// x.
        /// </summary>
        internal static readonly Vector3 Inside = new Vector3(3f, 0f, 4f), Outside = new Vector3(30f, 0f, 0f);
        /// <summary>
        /// Relative path, resolved against the current directory; the static constructor creates
        /// its folder.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine("BepInEx", "config", "local.peak.campfireSanctuary.cfg");
        internal readonly MapHandler Map;
        internal readonly GameObject Root;
        internal readonly Campfire Camp;
        internal readonly List<Character> Players = new List<Character>();
        internal GameObject Host;
        private readonly List<GameObject> objects = new List<GameObject>();

        static World()
        {
            // Loads TrueFinalAscent.dll from the test output directory once, before any World is
            // built.
            Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TrueFinalAscent.dll"));
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        }

        internal World(params Vector3[] players)
        {
            Map = Make("MapHandler").AddComponent<MapHandler>();
            Root = Make("Campfires");
            // The camp is parented under Root, the first segment, so deactivating Root takes it
            // out; NextCampfires only fills the second slot.
            Map.segments = new[] { Root, Make("NextCampfires") };
            GameObject fire = Make("Campfire");
            fire.transform.SetParent(Root.transform);
            Camp = fire.AddComponent<Campfire>();
            Camp.advanceToSegment = Segment.Stage2;
            // With no positions given, two players are made, at Inside and Outside.
            foreach (Vector3 at in players.Length > 0 ? players : new[] { Inside, Outside }) {
                GameObject body = Make("Player");
                body.transform.position = at;
                // View IDs start at 1 because a player with ID 0 is expected never to be
                // protected.
                body.AddComponent<PhotonView>().ViewID = Players.Count + 1;
                body.AddComponent<Rigidbody>();
                Players.Add(body.AddComponent<Character>());
            }
            Character.observedCharacter = Character.localCharacter = Players[0];
        }

        internal GameObject Make(string name)
        {
            var made = new GameObject(name);
            objects.Add(made);
            return made;
        }

        /// <summary>
        /// Adds the plugin as the mod loader does and runs one frame, so the zone is scanned.
        /// </summary>
        internal void Load()
        {
            Host = Make("BepInEx_Manager");
            Host.AddComponent<Plugin>();
            Frame();
        }

        internal static void Frame() { Engine.Frame(0.1f); }

        /// <summary>
        /// One entry per player, in Players order, read from the zone's current result.
        /// </summary>
        internal bool[] Protected() => Players.Select(player => SanctuaryZone.IsProtected(player)).ToArray();

        /// <summary>
        /// Tests call this before building the World; the text is placed under a [Sanctuary]
        /// section header.
        /// </summary>
        internal static void Settings(string text) { File.WriteAllText(SettingsPath, "[Sanctuary]\n" + text + "\n"); }

        internal static IEnumerable<MethodBase> PatchedBy(string owner) =>
            Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains(owner));

        internal static string Capture(Action run)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Console output is restored even if run throws, so a failing action cannot leave
            // later output redirected.
            try { run(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        public void Dispose()
        {
            if (Host != null) UnityEngine.Object.Destroy(Host);
            objects.ForEach(UnityEngine.Object.Destroy);
            // Removes the settings file so the next test starts with defaults; File.Delete does
            // not throw when the file is absent.
            File.Delete(SettingsPath);
        }
    }
}
