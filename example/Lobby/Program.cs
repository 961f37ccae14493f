// Usage: dotnet run --project example/Lobby -- [--data DIR] [SCRIPT]
var data = args.Length >= 2 && args[0] == "--data" ? args[1] : null;
var script = args.Skip(data == null ? 0 : 2).FirstOrDefault();
var lobby = new Lobby.Lobby(data, Console.Out);
using var input = script == null ? Console.In : new StreamReader(script);
while (input.ReadLine() is { } line) lobby.Run(line);
