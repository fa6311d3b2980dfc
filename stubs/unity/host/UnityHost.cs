// Stand-in for a Unity game's player with BepInEx: it does their part and no more. Usage:
//   mono UnityHost.exe <process name> <game folder> <plug-ins folder> [nitrox]
// The process name is what BepInEx's Paths.ProcessName gives (REPO, WereCleaner, 60 Parsecs,
// 60 Seconds, Subnautica, SubnauticaZero). It loads the game's assemblies from the game folder and
// its scene (the game's Level class), then BepInEx's chainloader part: each plug-in class in the
// plug-ins folder is created on its own game object, which calls its Awake. Then it runs the player
// loop about 30 times a second. Each line on standard input is an event for the game's Level (what
// the player does in the game); the game's state (Level.State) is printed when it changes. "nitrox"
// loads an assembly named NitroxModel, as the multiplayer mod would. At the end of standard input
// or at "quit" it raises Application.quitting and exits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;

internal static class UnityHost
{
    private static int Main(string[] args)
    {
        Paths.ProcessName = args[0];
        Assembly[] game = Directory.GetFiles(args[1], "*.dll").Select(Assembly.LoadFrom).ToArray();
        AppDomain.CurrentDomain.AssemblyResolve += (_, request) => game.FirstOrDefault(assembly => assembly.GetName().Name == new AssemblyName(request.Name).Name);
        if (args.Contains("nitrox")) AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("NitroxModel"), AssemblyBuilderAccess.Run);
        Type level = game.Select(assembly => assembly.GetType("Level")).First(type => type != null);
        level.GetMethod("Load").Invoke(null, null);

        foreach (string file in Directory.GetFiles(args[2], "*.dll", SearchOption.AllDirectories))
        {
            foreach (Type type in Assembly.LoadFrom(file).GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract))
            {
                if (!(Attribute.GetCustomAttribute(type, typeof(BepInPlugin)) is BepInPlugin plugin)) continue;
                Chainloader.PluginInfos[plugin.GUID] = new PluginInfo();
                new GameObject().AddComponent(type);
            }
        }
        SceneManager.Load("Main");

        BlockingCollection<string> events = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line = Console.ReadLine(); line != null && line != "quit"; line = Console.ReadLine()) events.Add(line);
            events.CompleteAdding();
        }) { IsBackground = true }.Start();
        MethodInfo onEvent = level.GetMethod("Event"), state = level.GetMethod("State");
        string shown = null;
        Stopwatch clock = Stopwatch.StartNew();
        while (!events.IsCompleted)
        {
            Thread.Sleep(33);
            float delta = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            PlayerLoop.Frame(delta);
            while (events.TryTake(out string name)) onEvent?.Invoke(null, new object[] { name });
            string now = (string)state?.Invoke(null, null);
            if (now != null && now != shown) Console.WriteLine(shown = now);
        }
        Application.Quit();
        return 0;
    }
}
