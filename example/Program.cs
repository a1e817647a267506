// Starts the multiplayer screen as Unity would: `dotnet run --project example -- NAME [offline]`,
// then one command a line on standard input (see Host.Do). It prints the screen after each.
using System;
using UnityEngine.SceneManagement;

string account = args.Length > 0 ? args[0] : null;
Host host = new Host(account, online: !(args.Length > 1 && args[1] == "offline"));
host.Frame();
Console.WriteLine(host.Screen());

string line;
while (SceneManager.loadedScene == null && (line = Console.ReadLine()) != null)
{
    if (line.Trim() == "") continue;
    Console.WriteLine("> " + line);
    host.Do(line);
    Console.WriteLine(host.Screen());
}
if (SceneManager.loadedScene != null) Console.WriteLine("scene: " + SceneManager.loadedScene);
