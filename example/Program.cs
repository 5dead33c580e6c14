// The start: plays the part of the mod loader and the game around the plugin, no more. It builds one
// stage with an unlit campfire at the origin, one player per argument "x,y,z", adds the plugin, lets
// every player take injury, hunger, cold and a push, then lights the campfire and does it again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using CampfireSanctuary;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Status = CharacterAfflictions.STATUSTYPE;

// Float interpolation in the printout below follows the current culture. Setting it to invariant
// keeps "." as the decimal mark whatever the machine's locale is.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// The assembly is loaded from the program's own folder before the plugin is added, so the weather
// mod's types are already in the process when the plugin starts.
Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TrueFinalAscent.dll"));

// AddComponent runs the singleton's Awake at once, which sets MapHandler.Instance. Segment index 0
// is the campfire root, matching the default currentSegment Stage1, whose enum value is 0.
MapHandler map = new GameObject("MapHandler").AddComponent<MapHandler>();
var root = new GameObject("Campfires");
map.segments = new[] { root };
var campObject = new GameObject("Campfire");
campObject.transform.SetParent(root.transform);
Campfire camp = campObject.AddComponent<Campfire>();
camp.advanceToSegment = Segment.Stage2;

// The stamina bar gets a shield child with a Graphic, hidden from the start. Round later looks for
// the border graphic among the bar's active children.
var barObject = new GameObject("StaminaBar");
StaminaBar bar = barObject.AddComponent<StaminaBar>();
bar.shield = new GameObject("Shield");
bar.shield.transform.SetParent(barObject.transform);
bar.shield.AddComponent<Graphic>();
bar.shield.SetActive(false);

var afflictions = new List<CharacterAfflictions>();
// With no arguments there are three default players, at distances 5, 20 and 30 from the campfire
// at the origin (for example, 3 and 4 give 5).
foreach (string arg in args.Length > 0 ? args : new[] { "3,0,4", "12,0,16", "30,0,0" }) {
    // A part that does not parse becomes NaN, so the check below rejects it. For example, "1,a,3"
    // gives a NaN and "1,2" gives only two values; both are skipped.
    float[] v = Array.ConvertAll(arg.Split(','),
        part => float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN);
    if (v.Length != 3 || Array.Exists(v, float.IsNaN)) {
        Console.WriteLine($"Skipped '{arg}': a player is x,y,z.");
        continue;
    }
    var body = new GameObject("Player" + (afflictions.Count + 1));
    body.transform.position = new Vector3(v[0], v[1], v[2]);
    // View IDs run 1, 2, 3 in argument order. The printout labels each player by this ID.
    body.AddComponent<PhotonView>().ViewID = afflictions.Count + 1;
    afflictions.Add(new CharacterAfflictions { character = body.AddComponent<Character>() });
}
// The first player is both the observed and the local character. The guard leaves both null when
// every argument was skipped.
if (afflictions.Count > 0) Character.observedCharacter = Character.localCharacter = afflictions[0].character;

// AddComponent runs the plugin's Awake immediately, before the first round.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
Round("unlit");
camp.Lit = true;
Round("lit");
// Destroy runs the plugin's OnDestroy at once here, so the unload message follows it directly.
UnityEngine.Object.Destroy(loader);
Console.WriteLine("Plugin unloaded.");

void Round(string state)
{
    // This first frame lets every live behaviour, the plugin's included, run its per-frame methods
    // with the current campfire state before anything happens to the players.
    Engine.Frame(0.1f);
    foreach (CharacterAfflictions affliction in afflictions) {
        // Each status gains 0.25 per round, so a status that nothing holds back reads 0.5 after
        // the second round.
        foreach (Status status in new[] { Status.Injury, Status.Hunger, Status.Cold }) affliction.AddStatus(status, 0.25f);
        // With the default multipliers of 1, Character.AddForce moves the position by exactly one
        // unit along x unless something intercepts it.
        affliction.character.AddForce(new Vector3(1f, 0f, 0f));
    }
    // The second frame lets the per-frame code react to the pushes and statuses before they are
    // printed.
    Engine.Frame(0.1f);
    Console.WriteLine($"Campfire {state}:");
    foreach (CharacterAfflictions affliction in afflictions) {
        Character player = affliction.character;
        Console.WriteLine(
            $"  Player {player.photonView.ViewID} at ({player.Center.x}, {player.Center.y}, {player.Center.z}): " +
            $"injury={affliction.GetCurrentStatus(Status.Injury)} hunger={affliction.GetCurrentStatus(Status.Hunger)} " +
            $"cold={affliction.GetCurrentStatus(Status.Cold)}");
    }
    // Passing false counts only graphics in active objects, so a border that exists but is hidden
    // prints "no".
    bool border = Array.Exists(barObject.GetComponentsInChildren<Graphic>(false),
        graphic => graphic.gameObject.name == "CampfireSanctuary.SilverBorder");
    Console.WriteLine($"  Silver border shown: {(border ? "yes" : "no")}");
}
