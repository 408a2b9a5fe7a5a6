/*
 * Sets the mod up in every scene it runs in. At game start, in the editor, at the space centre and
 * in flight, a component calls Setup, which registers the settings page with the Keystone kit and
 * fills the static fields that the other components read. The editor, space centre and flight
 * components also add Ink, and flight adds Squash as well. Each of those three polls the keys
 * every frame through Keys. Setup runs again at each scene load, but it builds the page only when
 * the kit no longer holds the one it made. The page's status line joins what Squash and Ink last
 * reported.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

using KSP.UI.Screens;

using Keystone;

namespace AnimeLook
{
    // Registers the settings page once, as the game starts.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class AnimeAtStart : MonoBehaviour
    {
        void Awake()
        {
            Anime.Setup();
            // Once Setup has run, the object has no further use. With its second attribute
            // argument true, this addon is made only once.
            Destroy(gameObject);
        }
    }

    // While a craft is being built: ink and paint, and the key that switches the look.
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public sealed class AnimeInEditor : MonoBehaviour
    {
        void Awake()
        {
            Anime.Setup();
            // Only ink and paint are added here. The squash belongs to flight alone, so Keys gets
            // false and the hold key is ignored.
            gameObject.AddComponent<Ink>();
        }

        void Update() { Anime.Keys(false); }
    }

    // At the space centre: ink and paint, and the key that switches the look.
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public sealed class AnimeAtCentre : MonoBehaviour
    {
        void Awake()
        {
            Anime.Setup();
            gameObject.AddComponent<Ink>();
        }

        void Update() { Anime.Keys(false); }
    }

    // The whole mod: its settings page, and in flight the squash with ink and paint.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Anime : MonoBehaviour
    {
        public const string Version = "0.1.0";

        /// <summary>
        /// The page made last. Setup compares it with what the kit finds under the same name to
        /// tell whether the page must be made again.
        /// </summary>
        static Mod mod;

        // The settings, made once by Setup below.
        internal static Toggle On, SquashOn, CrewOn, FlamesOn, InkOn, PaintOn;
        internal static Slider Depth, Shrink, Work, Reach;
        internal static Choice Shadows;
        internal static Hotkey HoldKey, OnKey;

        internal static Slider InkWidth, InkStrength, Fold, InkReach;
        internal static Slider Bands, Tones, PaintStrength, Patch, Colour;

        // The slider's value, or the one given while there is no slider.
        internal static float Of(Slider slider, float fallback)
        {
            // A slider converts to its float value here. Callers in Ink pass the slider's own
            // default as the fallback, so before Setup has run the look matches the page's
            // defaults.
            return slider == null ? fallback : slider;
        }

        // Switches the rows that follow between the detailed and the plain ones; does nothing if
        // the kit cannot.
        static void Fine(bool fine)
        {
            try { if (fine) Advanced(mod); else Simple(mod); }
            catch (Exception) { }
        }

        // Not inlined, so that a call the kit lacks fails inside the try in `Fine`.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Advanced(Mod page) { page.Advanced(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Simple(Mod page) { page.Simple(); }

        public static void Setup()
        {
            // Returns early while the page made earlier is still the one registered under this
            // name. If the kit has dropped or replaced it, a new page is registered and every
            // settings field below is overwritten.
            if (mod != null && Kit.Find("Anime Look") == mod) return;
            mod = Kit.Register("Anime Look", Anime.Version,
                "Every craft and kerbal squashed flat toward the camera, as the 3D models of drawn "
                + "animation are: from where you look nothing seems flat, but the perspective inside "
                + "each model is gone and it reads as a drawing. With ink lines and flat paint over "
                + "the picture.");

            On = mod.Toggle("on", "Anime look", true, "Off: the game as it is.");

            mod.Heading("The squash");
            SquashOn = mod.Toggle("squash", "Squash craft and kerbals", true,
                "Each craft and each kerbal is flattened along the line from the camera to its middle."
                + " Off: they keep their depth.");
            // The default 0.2 keeps a fifth of each model's depth, between the paper-thin 0.02 and
            // the untouched 1.
            Depth = mod.Slider("depth", "Depth kept", 0.2f, 0.02f, 1f, "", 2,
                "How much of a model's depth is left: 1 is untouched, 0.02 is paper.");
            CrewOn = mod.Toggle("crew", "The crew in their portraits", true,
                "Each of the crew inside the craft is flattened toward its own portrait's camera,"
                + " about its head, and the portraits are drawn in ink and paint with the rest."
                + " Off: the portraits as the game has them.");
            FlamesOn = mod.Toggle("flames", "Flames and smoke with the craft", true,
                "The game's flames, smoke and puffs are moved with the craft they come from, so that a"
                + " flame leaves the engine where the engine is drawn. Off: they are drawn where they"
                + " truly are, a little off from a squashed engine.");
            // Read only in flight, where Keys is called with true.
            HoldKey = mod.Hotkey("hold", "Hold the squash where it is", KeyCode.J, true,
                "Holds every model flattened toward where the camera stands now. Move the camera after"
                + " it and you see them for the flat cut-outs they are. The same key lets go.");
            // KeyCode.None leaves this key unbound until the player picks one.
            OnKey = mod.Hotkey("onkey", "Anime look on and off", KeyCode.None, true,
                "A key for the first switch on this page.");

            // Index 0 picks the first of the two entries, the shadows of the true shape.
            Shadows = mod.Choice("shadows", "Shadows", 0,
                new[] { "of the true shape, on the ground", "of the squashed shape" },
                "A flattened model's own shadow is a sliver whenever the sun is to one side. The first"
                + " keeps each craft's shadow on the ground as it was and has no craft shade itself or"
                + " another. The second casts and takes the squashed shapes' shadows.");
            // The rows between Fine(true) and Fine(false) are the detailed ones: Shrink, Reach and
            // Work here. Each Fine(true) must be followed by a Fine(false) so that the rows after
            // it are plain again.
            Fine(true);
            Shrink = mod.Slider("shrink", "Nearest part never smaller than", 0.6f, 0.2f, 1f, "x", 2,
                "Squashing moves what is near the camera away from it, so it is drawn smaller. With the"
                + " camera close to one end of a long craft that end would shrink to a fraction. The"
                + " squash eases off so that nothing is drawn smaller than this against its true size.");
            Reach = mod.Slider("reach", "Out to", 40f, 5f, 200f, " widths", 0,
                "A craft farther off than this many times its own size is left alone: from there no"
                + " difference could be seen.");
            // Shown in thousands, so the default of 300 stands for 300,000 vertices a frame.
            Work = mod.Slider("work", "Vertices reshaped a frame", 300f, 50f, 3000f, " thousand", 0,
                "The models' shapes are worked out again as the camera goes round them, at most this many"
                + " vertices a frame. Their places on the screen are right in every frame whatever this"
                + " is. Only their shading can lag on a very large craft.");
            Fine(false);

            mod.Heading("Ink and paint");
            InkOn = mod.Toggle("ink", "Ink lines", true,
                "Lines drawn round every shape and along its hard edges.");
            // Ink scales this by the picture's height over 1080, counting no less than 360. So 1.2
            // px on a picture 2160 high is drawn 2.4 px wide, and on any picture under 360 high it
            // is drawn 0.4 px wide.
            InkWidth = mod.Slider("inkwidth", "Line width", 1.2f, 0.5f, 4f, " px", 1,
                "How wide the lines are, on a picture 1080 high (wider on a larger one).");
            InkStrength = mod.Slider("inkstrength", "Line strength", 0.6f, 0f, 1f, "", 2,
                "How dark the lines are: 1 is black ink.");
            Fine(true);
            // Four decimals, because the whole range runs only from 0.0003 to 0.01.
            Fold = mod.Slider("fold", "A line from how sharp an edge", 0.002f, 0.0003f, 0.01f, "", 4,
                "How sharp a fold in a shape, or how large a step from one thing to the one behind,"
                + " is drawn as a line: less, more lines (and specks far off); more, outlines only.");
            // Ink begins the fade at a quarter of this distance, so with the default of 300 m,
            // lines start to fade at 75 m.
            InkReach = mod.Slider("inkreach", "Lines out to", 300f, 50f, 20000f, " m", 0,
                "Lines fade out toward this distance, from a quarter of it on: the craft and what"
                + " stands near are drawn in ink, the landscape is left to its colours.");

            Fine(false);
            PaintOn = mod.Toggle("paint", "Flat paint", true,
                "The grain of every texture smoothed into flat patches of colour, and the shading"
                + " drawn a little toward a few steps of brightness, as paint on a cel.");
            Tones = mod.Slider("tones", "Steps of brightness", 0.3f, 0f, 1f, "", 2,
                "How strongly the shading is drawn toward flat steps of brightness: 0 leaves it smooth,"
                + " 1 is hard steps (and darker shade).");
            // Ink turns this into a step of 4 / Bands stops, with Bands clamped to 2..12. The
            // default of 6 gives steps of about 0.67 stops, and 2 gives steps of 2 stops.
            Bands = mod.Slider("bands", "How many steps", 6f, 2f, 12f, "", 0,
                "How many steps there are to four stops of brightness.");
            PaintStrength = mod.Slider("paintstrength", "Smoothing", 0.7f, 0f, 1f, "", 2,
                "How much of the smoothing into patches is laid on: 0 leaves every texture its grain.");
            Fine(true);
            // Ink scales this by height like the line width, and never below 2 px. The default 4
            // stays 4 at 1080 high, and at 540 high it comes to 2.
            Patch = mod.Slider("patch", "Patches of paint", 4f, 1f, 10f, " px", 1,
                "How far the smoothing of a texture's grain reaches, on a picture 1080 high: more,"
                + " larger and flatter patches, and a softer picture.");

            Fine(false);
            Colour = mod.Slider("colour", "Colour", 1.15f, 0.5f, 2f, "x", 2,
                "How strong the colours are: 1 as the game has them.");

            // Evaluated each time it is read, so it always reflects the latest reports. It shows
            // "off" while the main switch is missing or off. Otherwise it shows Squash's report,
            // with Ink's on a second line only when Ink has something to say.
            mod.Status = () =>
                On == null || !(bool)On ? "off"
                : Squash.Said + (Ink.Said.Length > 0 ? "\n" + Ink.Said : "");
        }

        void Awake()
        {
            Setup();
            // Only flight gets the squash, which is why this class alone calls Keys with true.
            gameObject.AddComponent<Squash>();
            gameObject.AddComponent<Ink>();
        }

        void Update() { Keys(true); }

        // Switches the look; with `squashes`, in flight, the hold key too.
        internal static void Keys(bool squashes)
        {
            // Exceptions from the key checks or the screen messages are swallowed, so a failure
            // here never breaks Update.
            try
            {
                if (OnKey != null && OnKey.Pressed && On != null)
                {
                    // Flips the setting itself, so the key and the switch on the page always share
                    // one state.
                    On.Value = !On.Value;
                    ScreenMessages.PostScreenMessage("Anime look " + (On.Value ? "on" : "off"), 2f,
                        ScreenMessageStyle.UPPER_CENTER);
                }
                // The hold key works only while the look is on. Turning the look off leaves
                // Squash.Held as it was.
                if (squashes && HoldKey != null && HoldKey.Pressed && On != null && On.Value)
                {
                    Squash.Held = !Squash.Held;
                    // HoldKey.Shown puts the bound key's name in the message, so the player knows
                    // which key lets go.
                    ScreenMessages.PostScreenMessage(
                        Squash.Held ? "Squash held where the camera stood: look round it (" + HoldKey.Shown + " lets go)" : "Squash follows the camera again",
                        3f, ScreenMessageStyle.UPPER_CENTER);
                }
            }
            catch (Exception) { }
        }
    }
}
