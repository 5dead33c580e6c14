/*
 * Checks which players the sanctuary zone protects and what protection does. The tests cover the
 * radius around the campfire that advances to the next stage, the conditions that end protection,
 * the players who are never covered, the afflictions that are blocked, the enable switch, the
 * settings clamp and the verbose log. Each test builds its own World and loads the plugin, so the
 * first scan has run before any assertion, and later frames rescan.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Status = CharacterAfflictions.STATUSTYPE;

namespace CampfireSanctuary.Tests
{
    public class ZoneTests
    {
        /// <summary>
        /// 20 m from the origin (a 12-16-20 triangle), a point the first test expects to be
        /// covered.
        /// </summary>
        private static readonly Vector3 Boundary = new Vector3(12f, 0f, 16f);

        [Fact]
        public void PlayersWithinTheRadiusOfTheNextStageCampAreProtected()
        {
            using var world = new World(World.Inside, Boundary, World.Outside);
            world.Load();
            Assert.Equal(new[] { true, true, false }, world.Protected());
        }

        [Fact]
        public void ProtectionEndsAtOnceWithoutAnUnlitNextStageCampOrOutsideTheRadius()
        {
            // Each change breaks one condition for protection: the camp leads to Stage3 instead,
            // its segment root is inactive, the map is already at Stage2, the camp is lit, or the
            // player has left the radius.
            foreach (Action<World> change in new Action<World>[] {
                w => w.Camp.advanceToSegment = Segment.Stage3,
                w => w.Root.SetActive(false),
                w => w.Map.currentSegment = Segment.Stage2,
                w => w.Camp.Lit = true,
                w => w.Players[0].transform.position = World.Outside,
            }) {
                using var world = new World();
                world.Load();
                change(world);
                // Checked before any new frame, so protection must end at once, not only on the
                // next scan.
                Assert.False(SanctuaryZone.IsProtected(world.Players[0]));
                World.Frame();
                Assert.False(SanctuaryZone.IsProtected(world.Players[0]));
            }
        }

        [Fact]
        public void DeadBotZombieAndViewlessPlayersAreNeverProtected()
        {
            // All five stand inside; only the first is an ordinary living player with a view ID.
            using var world = new World(World.Inside, World.Inside, World.Inside, World.Inside, World.Inside);
            world.Players[1].data.dead = true;
            world.Players[2].isBot = true;
            world.Players[3].isZombie = true;
            world.Players[4].photonView.ViewID = 0;
            world.Load();
            Assert.Equal(new[] { true, false, false, false, false }, world.Protected());
        }

        [Fact]
        public void ProtectedPlayersGainNoInjuryHungerOrCold()
        {
            using var world = new World();
            world.Load();
            var inside = new CharacterAfflictions { character = world.Players[0] };
            var outside = new CharacterAfflictions { character = world.Players[1] };
            foreach (Status status in new[] { Status.Injury, Status.Hunger, Status.Cold }) {
                // For the protected player, additions are refused, and adjusting or setting a
                // positive value leaves the status at 0.
                Assert.False(inside.AddStatus(status, 0.5f));
                inside.AdjustStatus(status, 0.5f);
                inside.SetStatus(status, 0.5f);
                Assert.Equal(0f, inside.GetCurrentStatus(status));
                Assert.True(outside.AddStatus(status, 0.5f));
                outside.AdjustStatus(status, 0.25f);
                // 0.5 added, then 0.25 adjusted, gives 0.75 for the unprotected player.
                Assert.Equal(0.75f, outside.GetCurrentStatus(status));
            }
            // Poison is not among the blocked statuses, so it builds up to 0.75 even for the
            // protected player.
            Assert.True(inside.AddStatus(Status.Poison, 0.5f));
            inside.AdjustStatus(Status.Poison, 0.25f);
            Assert.Equal(0.75f, inside.GetCurrentStatus(Status.Poison));

            world.Players[1].transform.position = World.Inside;
            // The frame rescans, so the second player, now at Inside and at 0.75 in each status,
            // becomes protected.
            World.Frame();
            foreach (Status status in new[] { Status.Injury, Status.Hunger, Status.Cold }) {
                // Raising from 0.75 to 1 is refused, but lowering is allowed: 0.5, then 0.25 by
                // AddStatus, then 0 by AdjustStatus, and a zero addition is still accepted.
                outside.SetStatus(status, 1f);
                Assert.Equal(0.75f, outside.GetCurrentStatus(status));
                outside.SetStatus(status, 0.5f);
                Assert.True(outside.AddStatus(status, -0.25f));
                outside.AdjustStatus(status, -0.25f);
                Assert.True(outside.AddStatus(status, 0f));
                Assert.Equal(0f, outside.GetCurrentStatus(status));
            }
        }

        [Fact]
        public void DisablingEmptiesTheSetOnTheNextScan()
        {
            using var world = new World();
            world.Load();
            // Enabled is static settings state, so it is restored before the assertions; the frame
            // that ran while it was off already emptied the set, which refills only on the next
            // frame.
            Plugin.Enabled.Value = false;
            World.Frame();
            Plugin.Enabled.Value = true;
            Assert.False(SanctuaryZone.IsProtected(world.Players[0]));
            World.Frame();
            Assert.True(SanctuaryZone.IsProtected(world.Players[0]));
        }

        [Fact]
        public void TheSettingsFileRadiusIsHeldWithin1To100()
        {
            // 500 is held at 100: a player exactly 100 m out is covered, one at 101 m is not.
            World.Settings("RadiusMeters = 500");
            using (var world = new World(new Vector3(100f, 0f, 0f), new Vector3(0f, 0f, 101f))) {
                world.Load();
                Assert.Equal(new[] { true, false }, world.Protected());
            }
            // The value must still be read despite its trailing note: 0.2 is raised to 1, so 1 m
            // is covered and 1.5 m is not, whereas the default radius covers the 20 m Boundary.
            World.Settings("RadiusMeters = 0.2 # too small");
            using (var world = new World(new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 1.5f))) {
                world.Load();
                Assert.Equal(new[] { true, false }, world.Protected());
            }
        }

        [Fact]
        public void VerboseLogWritesOnlyWhenTheCampOrTheCountChanges()
        {
            World.Settings("VerboseLog = true");
            using var world = new World();
            // The scan in Load logs protected=1; the next frame changes nothing; moving the second
            // player in gives protected=2; lighting the camp gives the no-camp line; the frames in
            // between add no line.
            string log = World.Capture(() => {
                world.Load();
                World.Frame();
                world.Players[1].transform.position = World.Inside;
                World.Frame();
                World.Frame();
                world.Camp.Lit = true;
                World.Frame();
                World.Frame();
            });
            // The lookbehind keeps only the text after the mod's tag, and TrimEnd drops line
            // endings so the entries compare exactly.
            Assert.Equal(new[] { "camp=Campfire segment=0 protected=1", "camp=Campfire segment=0 protected=2",
                "no active unlit progression campfire." },
                Regex.Matches(log, @"(?<=\[camp-sanctuary\] )(camp=|no active).*").Select(m => m.Value.TrimEnd()));
        }
    }
}
