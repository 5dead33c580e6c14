// Stand-in for the TFA weather mod: the 23 methods that TfaWeatherCompat patches, each a plain
// weather effect on the character's own Rigidbody, with settings on the instance. Not that mod's code.
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class Weather
    {
        internal static void Push(Character character, Vector3 force)
        {
            character.GetComponent<Rigidbody>().AddForce(force, ForceMode.Impulse);
        }
    }

    public class FinalAscentHayFever : MonoBehaviour
    {
        public static Character _carried;
        public Vector3 drift = new Vector3(1f, 0f, 0f);

        private void FixedUpdate() { if (_carried != null) Weather.Push(_carried, drift); }

        public void Sneeze(Character character, bool covered) { if (!covered) Weather.Push(character, drift * 2f); }
        public void Push(Character character, Vector3 direction, bool strong) { Weather.Push(character, strong ? direction * 2f : direction); }
    }

    public class FinalAscentHayFeverLook
    {
        public static void Sneeze(Character character, Vector3 direction, byte strength)
        {
            character.GetComponent<Rigidbody>().AddForce(direction * strength, ForceMode.Impulse);
        }

        public void HeadJerk(Character character, int side) { Weather.Push(character, new Vector3(side, 0f, 0f)); }
    }

    public class FinalAscentWindStorm
    {
        public Vector3 wind = new Vector3(2f, 0f, 0f);
        public float drag = 0.4f;

        public void AddWindForceToCharacter(Character character, float strength) { Weather.Push(character, wind * strength); }
        public float SlideFor(CharacterClimbing climbing) => climbing == null ? 0f : -drag;
    }

    public class FinalAscentTsunami
    {
        public Vector3 wave = new Vector3(0f, 0f, -3f);

        public void Hit(Character character, float power) { Weather.Push(character, wave * power); }
        public void Carry(Character character, float deltaTime) { Weather.Push(character, wave * deltaTime); }
    }

    public class FinalAscentAvalanche
    {
        public void Carry(Character character, Vector3 flow, float deltaTime) { Weather.Push(character, flow * deltaTime); }
        public void Wobble(Character character) { Weather.Push(character, new Vector3(0.5f, 0f, 0f)); }
    }

    public class FinalAscentQuake
    {
        public float magnitude = 1f;

        public void Toss()
        {
            foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
                Weather.Push(character, new Vector3(0f, magnitude, 0f));
        }

        public void Push(Character character, float power) { Weather.Push(character, new Vector3(power * magnitude, 0f, 0f)); }
    }

    public class FinalAscentSlipSync
    {
        public void Push(Character character, Vector3 slip) { Weather.Push(character, slip); }
    }

    public class FinalAscentFlood
    {
        public float waterLevel = 1f;
        public Vector3 current = new Vector3(1f, 0f, 0f);
        private bool _gripOn, _gripKick;

        public float PullOn(Character character) => waterLevel - character.Center.y;
        public Vector3 TowPull(Character character, float deltaTime) => current * (PullOn(character) * deltaTime);
        public bool ClamCan(Character character) => character.Center.y < waterLevel;
        public void EelSinkStep() { Weather.Push(Character.localCharacter, new Vector3(0f, -1f, 0f)); }

        /// <summary>
        /// Pulls the local character while the grip is on; a pending kick doubles one pull.
        /// </summary>
        public void GripStep()
        {
            if (!_gripOn) return;
            Weather.Push(Character.localCharacter, _gripKick ? current * 2f : current);
            _gripKick = false;
        }

        public void ReleaseGrip(float time, string reason) { _gripOn = false; }
    }

    public class FinalAscentShockFrostSlide
    {
        public float iceLevel = 1f;
        public Vector3 glide = new Vector3(0f, 0f, 1f);

        public bool Pulls(Character character) => character.Center.y < iceLevel;

        public void Glide(CharacterMovement movement, Character character, CharacterData data, bool input, float deltaTime)
        {
            if (input && !data.dead) Weather.Push(character, glide * deltaTime);
        }
    }

    public class FinalAscentAntigrav
    {
        public float waterLevel = 1f;

        public bool Submerged(Character character) => character.Center.y < waterLevel;
        public void Surface(Character character, float lift) { Weather.Push(character, new Vector3(0f, lift, 0f)); }
    }
}
