// Runs the meeting server stand-in on 127.0.0.1 (port from the first argument, default 8790)
// until the process is stopped. Point the app at it with ZENMETIX_MEETING_SERVER.
using Zenmetix.Stubs.MeetingServer;

using var server = new MeetingServerStub(args.Length > 0 && int.TryParse(args[0], out var port) ? port : 8790);
Console.WriteLine(server.BaseUrl);
await Task.Delay(Timeout.Infinite);
