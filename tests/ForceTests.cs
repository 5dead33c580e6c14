/*
 * Checks what protection near a lit campfire means for movement. Six outside force entry points
 * must leave a protected player at World.Inside while still moving an unprotected player. The
 * player's own climbing, grabbing, launching and rescue-hook moves must still move a protected
 * player.
 */
using System;
using UnityEngine;
using Xunit;

namespace CampfireSanctuary.Tests
{
    public class ForceTests
    {
        private static readonly Vector3 Push = new Vector3(1f, 0f, 0f);

        [Fact]
        public void OutsideForcesLeaveProtectedPlayersWhereTheyStand()
        {
            using var world = new World();
            world.Load();
            Character inside = world.Players[0], outside = world.Players[1];
            // Each entry point is applied to both players in turn; the unprotected player changing
            // position shows the call itself does move characters.
            foreach (Action<Character> force in new Action<Character>[] {
                c => c.AddForce(Push),
                c => c.AddForceAtPosition(Push, c.Center, 1f),
                c => c.RPCA_AddForceAtPosition(Push, c.Center, 1f),
                c => c.AddForceToBodyPart(null, Push, Push),
                c => c.RPCA_AddForceToBodyPart(0, Push, Push),
                c => c.DragTowards(Vector3.zero, 0.1f),
            }) {
                Vector3 outsideBefore = outside.Center;
                force(inside);
                force(outside);
                // The position is compared exactly, so even a tiny shift of the protected player
                // fails.
                Assert.Equal(World.Inside, inside.Center);
                Assert.NotEqual(outsideBefore, outside.Center);
            }
        }

        [Fact]
        public void OwnMovementStillMovesProtectedPlayers()
        {
            using var world = new World();
            Character player = world.Players[0];
            GameObject body = player.gameObject;
            var climbing = body.AddComponent<CharacterClimbing>();
            var rope = body.AddComponent<CharacterRopeHandling>();
            var vine = body.AddComponent<CharacterVineClimbing>();
            var grabbing = body.AddComponent<CharacterGrabbing>();
            // The cannon sits on its own object. RPCA_LaunchTarget(1) below looks up the character
            // whose view ID is 1, the player under test.
            var cannon = world.Make("ScoutCannon").AddComponent<ScoutCannon>();
            var launch = body.AddComponent<Action_LaunchPlayer>();
            // The movement components are added before load so that they exist when the plugin
            // loads.
            world.Load();
            foreach (Action move in new Action[] {
                climbing.Climbing, climbing.HandleClimbHandle, rope.Climbing, vine.Climbing,
                () => grabbing.EnviroGrab(world.Camp.gameObject, 0.1f),
                () => cannon.RPCA_LaunchTarget(1),
                launch.RunAction,
                () => { body.AddComponent<RescueHook>(); World.Frame(); },
            }) {
                // Each move starts from the protected spot, and the assertion confirms the player
                // really is protected before moving.
                player.transform.position = World.Inside;
                Assert.True(SanctuaryZone.IsProtected(player));
                move();
                Assert.NotEqual(World.Inside, player.Center);
            }
        }
    }
}
