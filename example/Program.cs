// The start: the host's part only, what Android does when the launcher activity starts and stops.
// The app itself (MainActivity, App, the board server) runs as it would on the tablet.
using System;
using iCarTablet.Droid;

var activity = new MainActivity();
activity.PerformCreate(null);
activity.PerformResume();
Console.WriteLine("iCarTablet is running; board server at ws://127.0.0.1:2020. Enter or end of input stops it.");
Console.ReadLine();
activity.PerformPause();
activity.PerformDestroy();
