using System;
using Example;

//the start: the plug-in loaded as the loader does, the game around it, and one command a line on standard input
var host = new Host(args);
host.Print();
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";) {
    host.Run(line);
    host.Print();
}

host.Quit();
