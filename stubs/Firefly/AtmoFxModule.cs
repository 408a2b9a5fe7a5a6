// Stand-in for the Firefly mod: its craft module, holding only the strength of the glow it last
// showed.
namespace Firefly
{
    public class AtmoFxModule : VesselModule
    {
        public float lastStrength;
    }
}
