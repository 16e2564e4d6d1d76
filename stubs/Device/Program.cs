// Stand-in for an Android phone (console): reads input lines from standard input, typed or piped, and prints the screen after each.
using System;
using Device;

var screenOut = Console.Out;
var echo = Console.IsInputRedirected;
using var phone = new Phone();
Console.CancelKeyPress += (_, e) =>
{
    phone.Quit();
};

screenOut.WriteLine(phone.Launch());
screenOut.WriteLine();
string line;
while ((line = Console.In.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#"))
    {
        continue;
    }

    if (echo)
    {
        screenOut.WriteLine("> " + line.Trim());
    }

    var screen = phone.Send(line);
    screenOut.WriteLine(screen);
    screenOut.WriteLine();
    if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase))
    {
        break;
    }
}

phone.Quit();
