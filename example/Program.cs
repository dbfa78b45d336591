/*
 * Parses a process id from the first argument, applies a default ProcessRule to it and prints the
 * result.
 */
using System;
using CoreAffinity;

if (args.Length < 1 || !int.TryParse(args[0], out int pid))
{
    Console.Error.WriteLine("usage: CoreAffinity.Example <pid>");
    return 1;
}

var rule = new ProcessRule();
var planner = new AffinityPlanner();
Console.WriteLine(planner.ApplyToProcess(pid, rule));
return 0;
