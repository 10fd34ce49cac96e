// The player: starts the scripts as Unity would and reads a user's commands, one a line.
using System;

Console.OutputEncoding = System.Text.Encoding.UTF8;
Host.Start();
Console.WriteLine("Word client player. Commands: click NAME, type NAME TEXT, keys TEXT, key KEYCODE, toggle NAME, wait SECONDS, scene NAME, pause, resume, show, quit");
Console.Write(Host.Show());
string line;
while (!Host.Quit && (line = Console.ReadLine()) != null)
    Console.Write(Host.Do(line));
