// The mod loader's part and no more: creates the plug-in, calls Load, lets the game run for the
// given number of seconds and returns. Process exit then stops the plug-in's worker.
using System;
using System.Globalization;
using System.Threading;
using BidKingVisibleProbe;

var seconds = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 15;
new Plugin().Load();
Thread.Sleep(TimeSpan.FromSeconds(seconds));
