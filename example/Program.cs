// Starts the example host and feeds it the player's actions from standard input, one a line; after each line it
// prints what the player sees.
using System;
using EntitiesPlus.Example;

using (var host = new Host())
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        Console.WriteLine("> " + line);
        host.Do(line);
        foreach (var seen in host.Report()) Console.WriteLine("  " + seen);
    }
}
