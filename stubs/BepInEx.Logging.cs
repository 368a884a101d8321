// Stand-in for the BepInEx loader's log: the console, with the plug-in's name.
namespace BepInEx.Logging;

public class ManualLogSource(string source)
{
    public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
    public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
}
