using LabFusion.Network;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(Examination.FusionMain), "ExaminationFusion", "1.0.0", "SYTEVIK")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace Examination
{
    /// <summary>
    /// LabFusion (0.9.3) team/class sync. On start it loads our LabFusion module, whose registration loads the message handlers.
    /// </summary>
    public class FusionMain : MelonMod
    {
        public static FusionMain? Instance { get; private set; }

        public override void OnInitializeMelon()
        {
            Instance = this;
            FusionSync.Init();
            LoggerInstance.Msg("ExaminationFusion ready (LabFusion team/class sync).");
        }
    }
}
