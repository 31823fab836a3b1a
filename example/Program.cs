// The start: does Android's part and no more. It gives the app its home folder (the first
// argument, else a folder in the temp folder), starts the web services' stand-in (its folder beside
// the home), launches MainActivity and prints the screen.
// Environment.SpecialFolder.Personal, the app's folder, is $XDG_DOCUMENTS_DIR on Linux.
using System;
using System.IO;
using Android.App;
using RunToRace.Droid;

string home = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "runtorace-home");
Directory.CreateDirectory(home);
Environment.SetEnvironmentVariable("HOME", home);
Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", home);
Web.Services.Start(home + "-web");

var activity = Activity.Launch<MainActivity>();
Console.WriteLine(activity.DumpScreen());
