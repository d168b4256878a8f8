/*
 * The streamer settings shown on the settings page, as one value: what a preset stores and what
 * Enregistrer writes into the session.
 */
namespace LunaQuest
{
    /// <summary>Settings page values, copied into an AlvrSession by ApplyTo.</summary>
    class AlvrValues
    {
        public double Fps;
        /// <summary>Constant bitrate in Mbit/s.</summary>
        public int Bitrate;
        public string Codec;
        /// <summary>Width per eye in pixels, 0 for no chosen width.</summary>
        public int EyeWidth;
        public bool GameAudio, Mic, Skeleton, Foveation, ZoneMemory;
        /// <summary>Hostname typed to register a headset for the cable, "" for none.</summary>
        public string NewClient;

        /// <summary>Widest Quest screen per eye: beyond it the headset must downscale.</summary>
        const int ScreenWidth = 2064;

        /// <summary>
        /// Copies the page into the session. A width of 0 leaves the resolution and super sampling
        /// as they are; otherwise super sampling is on exactly when the width passes the screen.
        /// </summary>
        public void ApplyTo(AlvrSession s)
        {
            s.Fps = Fps;
            s.BitrateMbps = Bitrate;
            s.Codec = Codec;
            s.GameAudio = GameAudio;
            s.Microphone = Mic;
            s.HandSkeleton = Skeleton;
            s.Foveation = Foveation;
            s.ZoneMemory = ZoneMemory;
            if (EyeWidth > 0)
            {
                s.EyeWidth = EyeWidth;
                s.SuperSampling = EyeWidth > ScreenWidth;
            }
            if (!string.IsNullOrEmpty(NewClient)) s.AddWiredClient(NewClient);
        }
    }
}
