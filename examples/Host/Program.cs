// The mod loader's part and no more: starts the game stand-in on a scenario file (the game runs
// before the loader starts plug-ins), creates the plug-in, calls Load, lets the game play for the
// given number of seconds and returns. Process exit then stops the plug-in's worker.
using System;
using System.Globalization;
using System.Threading;
using BidKingVisibleProbe;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Host <scenario.json> <seconds>");
    return 2;
}

StandIn.ScenarioRunner.Start(args[0]);
new Plugin().Load();
Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[1], CultureInfo.InvariantCulture)));
return 0;
