/*
 * Checks that the mod's weather integration leaves a protected player untouched while the same
 * effect still reaches an unprotected one. Each test builds a World whose first player stands 5 m
 * from the next-stage campfire and whose second stands 30 m away. It then loads the plugin so one
 * scan marks the first player as protected, and calls the weather effects of the loaded
 * TrueFinalAscent types directly. The last test checks how TfaWeatherCompat installs and removes
 * its Harmony patches when some types cannot be resolved.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TrueFinalAscent;
using UnityEngine;
using Xunit;

namespace CampfireSanctuary.Tests
{
    public class WeatherTests
    {
        /// <summary>
        /// Unit push along x; flood.TowPull on the unprotected player at strength 1 is expected to
        /// return exactly this vector.
        /// </summary>
        private static readonly Vector3 Gust = new Vector3(1f, 0f, 0f);

        private static Vector3 Velocity(Character character) => character.GetComponent<Rigidbody>().velocity;

        [Fact]
        public void WeatherForcesSpareProtectedPlayersAndHitThoseOutside()
        {
            using var world = new World();
            world.Load();
            var fever = world.Make("HayFever").AddComponent<FinalAscentHayFever>();
            var look = new FinalAscentHayFeverLook();
            var tsunami = new FinalAscentTsunami();
            var avalanche = new FinalAscentAvalanche();
            var quake = new FinalAscentQuake();
            var frost = new FinalAscentShockFrostSlide();
            var antigrav = new FinalAscentAntigrav();
            Character inside = world.Players[0], outside = world.Players[1];
            foreach (Action<Character> effect in new Action<Character>[] {
                c => fever.Sneeze(c, false),
                c => fever.Push(c, Gust, false),
                c => FinalAscentHayFeverLook.Sneeze(c, Gust, 2),
                c => look.HeadJerk(c, 1),
                c => new FinalAscentWindStorm().AddWindForceToCharacter(c, 1f),
                c => tsunami.Hit(c, 1f),
                c => tsunami.Carry(c, 1f),
                c => avalanche.Carry(c, Gust, 1f),
                c => avalanche.Wobble(c),
                c => quake.Push(c, 1f),
                c => new FinalAscentSlipSync().Push(c, Gust),
                c => frost.Glide(null, c, c.data, true, 1f),
                c => antigrav.Surface(c, 1f),
            }) {
                // Both players start at rest, so a zero velocity on the inside player shows the
                // effect was blocked, while a nonzero velocity on the outside one shows the effect
                // itself works.
                effect(inside);
                effect(outside);
                Assert.Equal(Vector3.zero, Velocity(inside));
                Assert.NotEqual(Vector3.zero, Velocity(outside));
                // Resetting only the outside player lets the next effect prove it moves that
                // player on its own; the inside player is never reset, so a leak from any earlier
                // effect would also fail later checks.
                outside.GetComponent<Rigidbody>().velocity = Vector3.zero;
            }

            // Toss takes no player; the loop left the outside player at rest, so a nonzero
            // velocity here comes from Toss alone.
            quake.Toss();
            Assert.Equal(Vector3.zero, Velocity(inside));
            Assert.NotEqual(Vector3.zero, Velocity(outside));
        }

        [Fact]
        public void WeatherResultsAreNeutralForProtectedPlayers()
        {
            using var world = new World();
            var inside = world.Players[0].gameObject.AddComponent<CharacterClimbing>();
            var outside = world.Players[1].gameObject.AddComponent<CharacterClimbing>();
            world.Load();
            var wind = new FinalAscentWindStorm();
            // The protected climber gets no slide, the outside one gets -0.4.
            Assert.Equal(new[] { 0f, -0.4f }, new[] { wind.SlideFor(inside), wind.SlideFor(outside) });

            var flood = new FinalAscentFlood();
            var frost = new FinalAscentShockFrostSlide();
            var antigrav = new FinalAscentAntigrav { waterLevel = -1f };
            Character[] players = { world.Players[0], world.Players[1] };
            Assert.Equal(new[] { 0f, 1f }, players.Select(flood.PullOn));
            Assert.Equal(new[] { Vector3.zero, Gust }, players.Select(c => flood.TowPull(c, 1f)));
            Assert.Equal(new[] { false, true }, players.Select(flood.ClamCan));
            Assert.Equal(new[] { false, true }, players.Select(frost.Pulls));
            // Both players stand at y = 0, above the water level of -1, yet the protected one is
            // expected to report submerged and the outside one not.
            Assert.Equal(new[] { true, false }, players.Select(antigrav.Submerged));
        }

        [Fact]
        public void StepsOnTheLocalOrCarriedPlayerSpareProtectedOnes()
        {
            using var world = new World();
            world.Load();
            world.Make("HayFever").AddComponent<FinalAscentHayFever>();
            var flood = new FinalAscentFlood();
            var grip = Traverse.Create(flood);
            foreach (Character player in world.Players) {
                bool isProtected = player == world.Players[0];
                // Each pass makes the player both the local and the carried character and sets the
                // private grip flags through Traverse, so both steps act on that player after the
                // frame rescans.
                Character.localCharacter = FinalAscentHayFever._carried = player;
                grip.Field("_gripOn").SetValue(true);
                grip.Field("_gripKick").SetValue(true);
                World.Frame();
                flood.GripStep();
                flood.EelSinkStep();
                // Only the protected player (Players[0]) keeps zero velocity, is dropped from
                // _carried and has its grip released; the kick flag is expected cleared for both
                // players.
                Assert.Equal(isProtected, Velocity(player).Equals(Vector3.zero));
                Assert.Equal(isProtected, FinalAscentHayFever._carried == null);
                Assert.Equal(isProtected, !grip.Field("_gripOn").GetValue<bool>());
                Assert.False(grip.Field("_gripKick").GetValue<bool>());
            }
            // _carried is static and the unprotected pass leaves it set, so it is cleared here to
            // keep it out of other tests.
            FinalAscentHayFever._carried = null;
        }

        [Fact]
        public void InstallPatchesOnlyWhatTheModOffers()
        {
            using var world = new World();
            world.Load();
            // A resolver that finds no type must yield no console output and no patches.
            Assert.Equal("", World.Capture(() => TfaWeatherCompat.Install(name => null)));
            Assert.Empty(World.PatchedBy(TfaWeatherCompat.Owner));

            // Only the flood type is withheld: each of its 5 entries is reported as skipped, and
            // the other 18 of 23 are patched under the owner.
            string log = World.Capture(() => TfaWeatherCompat.Install(
                name => name.EndsWith(".FinalAscentFlood") ? null : AccessTools.TypeByName(name)));
            Assert.Equal(5, Regex.Matches(log, @"\[Warning:CampfireSanctuary\] \[camp-sanctuary\] TFA entry unavailable; skipped FinalAscentFlood\.").Count);
            Assert.Contains("TFA weather integration: 18/23 entries active.", log);
            Assert.Equal(18, World.PatchedBy(TfaWeatherCompat.Owner).Count());

            // Uninstall must remove every patch recorded under the owner.
            TfaWeatherCompat.Uninstall();
            Assert.Empty(World.PatchedBy(TfaWeatherCompat.Owner));
        }
    }
}
