// Stand-in for the product's own account and chat server (it can't be had): run it on loopback
// for the app with `dotnet run --project stubs/ChatServer -- [port]`, then point the app at it with
// ZENMETIX_ACCOUNT_URL=http://127.0.0.1:<port>/. Verification codes are printed here instead of
// being mailed.
using Zenmetix.Stubs.ChatServer;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5380;
await using var server = ChatServer.Start(port, Console.WriteLine);
Console.WriteLine($"Zenmetix hesap/sohbet sunucusu: {server.BaseUrl}");
await Task.Delay(Timeout.Infinite);
