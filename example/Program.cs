// The start: does Android's part and no more. It gives the app its home folder (the first
// argument, else a folder in the temp folder), launches MainActivity and prints the screen.
using System;
using System.IO;
using Android.App;
using RunToRace.Droid;

string home = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "runtorace-home");
Directory.CreateDirectory(home);
Environment.SetEnvironmentVariable("HOME", home);
// .NET takes SpecialFolder.Personal, the app's folder, from XDG_DOCUMENTS_DIR (else $HOME/Documents).
Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", home);

var activity = Activity.Launch<MainActivity>();
Console.WriteLine(activity.DumpScreen());
