/*
 * Checks the silver border that the plugin adds to the stamina bar. It builds a bar with a fill
 * child and a hidden, tinted shield, then loads the plugin through World. It then checks the
 * border's place just before the shield, its silver colours with the shield's alphas, and that it
 * shows only while the shield is hidden, the observed player is inside and the bar is active.
 * Replacing the shield must yield a fresh border, and destroying the host must remove both the
 * border and its component.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CampfireSanctuary.Tests
{
    public class BorderTests
    {
        /// <summary>
        /// Alpha 0.5 on the graphic and 0.25 on the shadow are the values the border is expected to
        /// copy with its silver colour.
        /// </summary>
        private static GameObject Shield(World world, GameObject bar)
        {
            GameObject shield = world.Make("Shield");
            shield.transform.SetParent(bar.transform);
            shield.AddComponent<Graphic>().color = new Color(1f, 0.8f, 0f, 0.5f);
            shield.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.25f);
            shield.SetActive(false);
            return shield;
        }

        /// <summary>
        /// Inactive children are included so a hidden border is still found. SingleOrDefault throws
        /// if two borders exist, so every lookup also guards against duplicates.
        /// </summary>
        private static GameObject Border(GameObject bar) =>
            bar.GetComponentsInChildren<Graphic>(true).Select(g => g.gameObject)
                .SingleOrDefault(g => g.name == "CampfireSanctuary.SilverBorder");

        [Fact]
        public void ASilverBorderShowsBeforeTheShieldWhileTheObservedPlayerIsProtected()
        {
            using var world = new World();
            GameObject barObject = world.Make("StaminaBar");
            // The fill takes sibling index 0 and the shield index 1. After load, the border at 1
            // and the shield at 2 show that it was inserted directly before the shield.
            world.Make("Fill").transform.SetParent(barObject.transform);
            StaminaBar bar = barObject.AddComponent<StaminaBar>();
            bar.shield = Shield(world, barObject);
            world.Load();

            GameObject border = Border(barObject);
            Assert.True(border.activeSelf);
            Assert.Same(bar.shield.transform.parent, border.transform.parent);
            Assert.Equal(new[] { 1, 2 }, new[] { border.transform.GetSiblingIndex(), bar.shield.transform.GetSiblingIndex() });
            Graphic graphic = border.GetComponent<Graphic>();
            // The RGB is silver while the alpha is the shield's 0.5; the shadow likewise keeps the
            // shield shadow's 0.25.
            Assert.Equal(new Color(0.80f, 0.83f, 0.87f, 0.5f), graphic.color);
            Assert.False(graphic.raycastTarget);
            Assert.Equal(new Color(0.80f, 0.83f, 0.87f, 0.25f), border.GetComponent<Shadow>().effectColor);

            bar.shield.SetActive(true);
            World.Frame();
            Assert.False(border.activeSelf);
            bar.shield.SetActive(false);
            // Outside the protected area the border stays hidden, even though the shield is hidden
            // too.
            world.Players[0].transform.position = World.Outside;
            World.Frame();
            Assert.False(border.activeSelf);
            world.Players[0].transform.position = World.Inside;
            World.Frame();
            Assert.True(border.activeSelf);
            // No frame runs in between, so the border must be hidden during the deactivation
            // itself.
            barObject.SetActive(false);
            Assert.False(border.activeSelf);
            barObject.SetActive(true);
            World.Frame();
            // After reactivation the same border object must come back, not a second one.
            Assert.Same(border, Border(barObject));
            Assert.True(border.activeSelf);

            // The old shield stays as a child and the new one is appended after it. The old border
            // must be destroyed, and the fresh one must sit at the new shield's index minus one.
            bar.shield = Shield(world, barObject);
            World.Frame();
            Assert.True(border == null);
            GameObject fresh = Border(barObject);
            Assert.True(fresh.activeSelf);
            Assert.Equal(bar.shield.transform.GetSiblingIndex() - 1, fresh.transform.GetSiblingIndex());

            // Destroying the host must take both the SanctuaryBorder component and its border
            // object with it.
            UnityEngine.Object.Destroy(world.Host);
            Assert.Null(bar.GetComponent<SanctuaryBorder>());
            Assert.True(fresh == null);
        }
    }
}
