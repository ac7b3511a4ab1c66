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
host.Start();
reader.Start();
host.RunLoop();
