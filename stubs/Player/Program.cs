/*
 * The executable both roles start: `-server` makes it the dedicated server, anything else the
 * client. Lines on standard input are the player's commands; the end of input quits a client,
 * while the server runs until it is stopped.
 */
using Casino.Common;
using Casino.Player;
using UnityEngine;

if (CommandLine.Get("-prefs") is { } prefs) PlayerPrefs.FilePath = Path.GetFullPath(prefs);
var host = new Host();
var reader = new Thread(() =>
{
    while (Console.In.ReadLine() is { } line) host.Enqueue(line);
    if (!NetworkRole.IsServer) host.Enqueue("quit");
}) { IsBackground = true };
// Ctrl-C or a stop signal ends the loop, so the server tells its clients it is going.
using var interrupt = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGINT, Stop);
using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, Stop);
host.Start();
reader.Start();
host.RunLoop();

static void Stop(System.Runtime.InteropServices.PosixSignalContext context)
{
    context.Cancel = true;
    PlayerLoop.Context.Post(_ => Application.Quit(), null);
}
