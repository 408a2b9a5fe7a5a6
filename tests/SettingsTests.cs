/*
 * Checks the settings page: its rows, headings, detailed rows and defaults at start, that one page
 * serves every scene until it is unregistered, that the on-key switches the look in every scene,
 * and that the hold key freezes the squash in flight only. Keys are fed through Frames, and each
 * switch posts a screen message, so the tests compare the posted list.
 */
using System.Linq;
using KSP.UI.Screens;
using Keystone;
using UnityEngine;
using Xunit;

namespace AnimeLook.Tests
{
    public class SettingsTests : Play
    {
        [Fact]
        public void ThePageIsMadeOnceAtStartWithItsRowsAndDefaults()
        {
            var page = Page;
            // Rows without an id, such as the headings, are filtered out before the ids are joined
            // in order.
            Assert.Equal("on squash depth crew flames hold onkey shadows shrink reach work ink inkwidth inkstrength fold inkreach "
                + "paint tones bands paintstrength patch colour", string.Join(" ", page.Rows.Select(r => r.Id).Where(id => id != null)));
            Assert.Equal(new[] { "The squash", "Ink and paint" }, page.Rows.OfType<Heading>().Select(h => h.Label));
            Assert.Equal(new[] { "shrink", "reach", "work", "fold", "inkreach", "patch" }, page.Rows.Where(r => r.Detailed).Select(r => r.Id));
            // Slider defaults in row order, printed with the invariant culture so the decimal
            // point does not depend on the machine's locale.
            Assert.Equal("0.2 0.6 40 300 1.2 0.6 0.002 300 0.3 6 0.7 4 1.15",
                string.Join(" ", page.Rows.OfType<Slider>().Select(s => s.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            Assert.All(page.Rows.OfType<Toggle>(), t => Assert.True(t.Value));
            Assert.Equal(new[] { KeyCode.J, KeyCode.None }, page.Rows.OfType<Hotkey>().Select(h => h.Value));
            Assert.Equal(0, Row<Choice>("shadows").Value);

            HighLogic.LoadScene(GameScenes.SPACECENTER);
            // A scene load keeps the same page; after it is unregistered under its name, the next
            // load builds a new one whose rows still drive Status().
            Assert.Same(page, Page);
            Kit.Unregister("Anime Look");
            HighLogic.LoadScene(GameScenes.EDITOR);
            Assert.NotNull(Page);
            Assert.NotSame(page, Page);
            Row<Toggle>("on").Value = false;
            Assert.Equal("off", Page.Status());
        }

        [Theory]
        [InlineData(GameScenes.SPACECENTER)]
        [InlineData(GameScenes.EDITOR)]
        [InlineData(GameScenes.FLIGHT)]
        public void TheOnKeySwitchesTheLookInEveryScene(GameScenes scene)
        {
            HighLogic.LoadScene(scene);
            Row<Hotkey>("onkey").Value = KeyCode.K;
            // Each frame with K pressed flips the on toggle once, posting the off message and then
            // the on message.
            Frames(1, KeyCode.K);
            Assert.False(Row<Toggle>("on").Value);
            Frames(1, KeyCode.K);
            Assert.True(Row<Toggle>("on").Value);
            Assert.Equal(new[] { "Anime look off", "Anime look on" }, ScreenMessages.Posted);
        }

        [Fact]
        public void TheHoldKeyHoldsTheSquashWhereTheCameraStoodInFlightOnly()
        {
            HighLogic.LoadScene(GameScenes.EDITOR);
            // In the editor the hold key does nothing and posts no message.
            Frames(1, KeyCode.J);
            Assert.Empty(ScreenMessages.Posted);

            Flight();
            // Eight frames let the squash finish fading in before it is held.
            Frames(8);
            Frames(1, KeyCode.J);
            HighLogic.Look(FlightCamera.fetch, new Vector3(30, 0, 0), Vector3.zero);
            Frames(2);
            // From the side, the held craft is still flat along the old view, and whole across it.
            Assert.Equal(2f, Depth(Main), 2);
            Assert.Equal(1.6f, Along(Main, Vector3.forward), 2);
            Frames(1, KeyCode.J);
            Frames(2);
            // Once released, the squash follows the side view, flattening the craft to 0.4 along
            // it.
            Assert.Equal(0.4f, Depth(Main), 2);
            Assert.Equal(new[] { "Squash held where the camera stood: look round it (J lets go)", "Squash follows the camera again" },
                ScreenMessages.Posted);

            // This third press posts its hold message; with the look off the fourth posts none,
            // leaving three in all.
            Frames(1, KeyCode.J);
            Row<Toggle>("on").Value = false;
            Frames(1, KeyCode.J);
            Assert.Equal(3, ScreenMessages.Posted.Count);
        }
    }
}
