// Stand-in for the fullbright mod that Nvg looks for among the loaded mods: its light boost is
// switched by two non-public methods, which here print what they do.
using MelonLoader;

[assembly: MelonInfo(typeof(NicebudArmMod.FullbrightToggle), "FullbrightToggle", "1.0.0", "stand-in")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace NicebudArmMod
{
    public class FullbrightToggle : MelonMod
    {
        private void EnableFullbright() => LoggerInstance.Msg("fullbright on: ambient light boosted");
        private void DisableFullbright() => LoggerInstance.Msg("fullbright off: ambient light restored");
    }
}
