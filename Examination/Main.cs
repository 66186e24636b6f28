using BoneLib;
using Examination.Medical;
using MelonLoader;

[assembly: MelonInfo(typeof(Examination.Main), "Examination", "1.0.0", "SYTEVIK")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace Examination;

// The start of the first part: loads the user files, builds the menu and runs each frame's work.
public class Main : MelonMod
{
    public static Main? Instance { get; private set; }

    public override void OnInitializeMelon()
    {
        Instance = this;
        Data.Load();
        Teams.Load();
        Toc.LoadConfig();
        Crates.Ensure();
        PalletIndex.Scan();
        ClassSelection.Build();
        // A new level reloads the sounds folder: the reset drops the clips and the lookup scans
        // the folder again (making it when it is missing).
        Hooking.OnLevelLoaded += _ => { BootAudio.Reset(); BootAudio.LengthOf("power_on"); };
    }

    public override void OnUpdate()
    {
        Crates.Tick();
        ClassApplier.Tick();
        Minimap.Update();
        Nvg.Tick();
        Nametags.Update();
        Toc.Update();
        MedicalSystem.Update();
        FusionSync.Tick((int)Teams.PlayerTeam, ClassSelection.LockedClass, MedicalSystem.LocalStateName, MedicalSystem.LocalVitals);
    }
}
