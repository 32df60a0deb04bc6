using MelonLoader;
using NpcCards.Host;
using NpcCards.Menu;
using WelteNia;

[assembly: MelonInfo(typeof(NpcCards.Core), "NpcCards", ModVersion.Current, "WelteNia")]

namespace NpcCards;

/// <summary>
/// The start: MelonLoader creates this and runs it with the game.
/// </summary>
[SourceNotice("NpcCards by WelteNia, MIT License. Please read and reuse the source code at " +
              "https://npccards.example/source, not decompiled code.")]
public sealed class Core : MelonMod
{
    internal static MelonLogger.Instance Log;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        Strings.Register();
        // Without Personnel there are no cards to take a snapshot of; the app then only shows a notice.
        if (PersonnelCheck.Detect()) Library.Start();
        Calls.RegisterPhone();
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        if (sceneName == "Menu") MenuSurface.Open(null);
    }

    // The page belongs to the main menu only, so it goes when another scene comes.
    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        if (sceneName != "Menu") MenuSurface.Close("scene " + sceneName + " loaded");
    }

    public override void OnUpdate()
    {
        MainThread.Drain();
        MenuSurface.Tick();
    }
}
