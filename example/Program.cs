// The start: plays the BepInEx loader and the game around the plug-in. Usage:
//   dotnet run --project example -- example/home.json < example/commands.txt
// It loads the plug-in, then the home of the world file, and runs one command a line from
// standard input, printing what the page is told, what the player is shown and the log.
using PackageBank.Example;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: example <world.json> < commands");
    return 2;
}
using var host = new Host(args[0], Console.WriteLine);
host.Start();
while (Console.ReadLine() is { } line) host.Run(line);
return 0;
