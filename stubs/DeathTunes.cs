// Stand-in for the optional DeathTunes mod, which plays its own music on death through one static AudioSource.
namespace DeathTunes
{
    public static class DeathTunesPlugin
    {
        public static UnityEngine.AudioSource AudioSource { get; set; }
    }
}
