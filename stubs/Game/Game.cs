// Stand-in for the game's own classes that the plugin patches or reads, with the parameter names
// that the patches bind: plain bodies that let the plugin run, not the game.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>
/// Minimal character, status and map types whose movement helpers all shift the character's
/// transform position directly instead of applying physics forces. Climbing, rope, vine, grab,
/// hook, cannon and launch components each reach Character.AddForce, which scales the move by the
/// mean of its two multipliers. Statuses sit in a four-slot float array indexed by the status enum,
/// and the map returns a segment object by index.
/// </summary>
public enum Segment { Stage1, Stage2, Stage3, Stage4, Stage5, Stage6 }

public class CharacterData
{
    public bool dead;
}

public class Character : MonoBehaviour
{
    public static Character observedCharacter, localCharacter;
    public CharacterData data = new CharacterData();
    public bool isBot, isZombie;

    public PhotonView photonView => GetComponent<PhotonView>();
    public Vector3 Center => transform.position;

    public void AddForce(Vector3 move, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f)
    {
        transform.position += move * ((minRandomMultiplier + maxRandomMultiplier) / 2f);
    }

    public void AddForceAtPosition(Vector3 force, Vector3 position, float radius) { transform.position += force; }
    public void RPCA_AddForceAtPosition(Vector3 force, Vector3 position, float radius) { transform.position += force; }

    public void AddForceToBodyPart(Rigidbody part, Vector3 partForce, Vector3 wholeBodyForce)
    {
        transform.position += partForce + wholeBodyForce;
    }

    public void RPCA_AddForceToBodyPart(int part, Vector3 force, Vector3 wholeBodyForce)
    {
        transform.position += force + wholeBodyForce;
    }

    public void DragTowards(Vector3 position, float force) { AddForce((position - Center) * force); }
}

public class CharacterAfflictions
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison }

    public Character character;
    private readonly float[] values = new float[4];

    public bool AddStatus(STATUSTYPE statusType, float amount)
    {
        values[(int)statusType] += amount;
        return true;
    }

    public void AdjustStatus(STATUSTYPE statusType, float amount) { values[(int)statusType] += amount; }
    public void SetStatus(STATUSTYPE statusType, float amount) { values[(int)statusType] = amount; }
    public float GetCurrentStatus(STATUSTYPE statusType) => values[(int)statusType];
}

public class MapHandler : Singleton<MapHandler>
{
    public GameObject[] segments;
    public Segment currentSegment;

    public Segment GetCurrentSegment() => currentSegment;
    public static GameObject GetCampfireRoot(int segment) => Instance.segments[segment];
}

public class Campfire : MonoBehaviour
{
    public Segment advanceToSegment;
    public bool Lit;

    public Vector3 Center() => transform.position;
}

public static class PlayerHandler
{
    public static List<Character> GetAllPlayerCharacters() => Behaviour.live.OfType<Character>().ToList();
}

public class StaminaBar : MonoBehaviour
{
    public GameObject shield;

    private void Update() { }
}

public class CharacterMovement : MonoBehaviour { }

public class CharacterClimbing : MonoBehaviour
{
    private Character character;

    private void Awake() { character = GetComponent<Character>(); }

    public void Climbing() { character.AddForce(new Vector3(0f, 1f, 0f)); }
    public void HandleClimbHandle() { character.AddForce(new Vector3(0f, 1f, 0f)); }
}

public class CharacterRopeHandling : MonoBehaviour
{
    public void Climbing() { GetComponent<Character>().AddForce(new Vector3(0f, 1f, 0f)); }
}

public class CharacterVineClimbing : MonoBehaviour
{
    public void Climbing() { GetComponent<Character>().AddForce(new Vector3(1f, 0f, 0f)); }
}

public class CharacterGrabbing : MonoBehaviour
{
    public void EnviroGrab(GameObject target, float force)
    {
        GetComponent<Character>().DragTowards(target.transform.position, force);
    }
}

/// <summary>
/// Reels in the character it is fastened to, every physics step.
/// </summary>
public class RescueHook : MonoBehaviour
{
    private void FixedUpdate() { GetComponent<Character>().AddForce(new Vector3(0f, 1f, 0f)); }
}

public class ScoutCannon : MonoBehaviour
{
    public void RPCA_LaunchTarget(int viewID)
    {
        PlayerHandler.GetAllPlayerCharacters().Find(c => c.photonView.ViewID == viewID).AddForce(new Vector3(0f, 10f, 10f));
    }
}

public class Action_LaunchPlayer : MonoBehaviour
{
    public void RunAction() { GetComponent<Character>().AddForce(new Vector3(0f, 20f, 0f)); }
}
