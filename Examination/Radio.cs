using MelonLoader;

namespace Examination
{
    // Radio on/off state; switching it plays an on or off cue.
    public static class Radio
    {
        public static bool Active { get; private set; }

        public static void SetActive(bool value)
        {
            // Setting the current value again is a no-op, so no cue is replayed.
            if (value == Active) return;
            Active = value;
            BootAudio.Play(value ? "radio_on" : "radio_off");
        }
    }
}
