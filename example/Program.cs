/*
 * Feeds each line of standard input to a Host on the given folder, then stops it at the end of
 * input.
 */
using System;
using CFChallenge.Example;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder>   (events on standard input, one a line)");
    return 1;
}

var host = new Host(args[0]);
while (Console.ReadLine() is { } line) host.Run(line);
host.Stop();
return 0;
