using System.Diagnostics;
using BepInEx;

/// <summary>
/// What BepInEx starts: the runner, with the profile of the game whose process this is.
/// UnityLiveTrainer refuses a profile that differs from the game it asks for.
/// </summary>
[BepInPlugin("sacktrainer.live", "SackTrainer Live", "1.0.0")]
public sealed class SackTrainerPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        string profile;
        switch (Paths.ProcessName)
        {
            case "REPO": profile = "repo"; break;
            case "WereCleaner": profile = "werecleaner"; break;
            case "60 Parsecs": profile = "parsecs"; break;
            case "60 Seconds": profile = "seconds"; break;
            case "Subnautica": profile = "subnautica"; break;
            case "SubnauticaZero": profile = "belowzero"; break;
            default: return;
        }
        SackTrainerRunner.Initialize(profile, Process.GetCurrentProcess().Id, Logger);
    }
}
