// Runs the OAuth stand-in on 127.0.0.1 (port from the first argument, default 18791) until the
// process is stopped. Point the app at it with ZENMETIX_OAUTH_MICROSOFT and ZENMETIX_OAUTH_GOOGLE.
using Zenmetix.Stubs.OAuthProvider;

using var server = new OAuthProviderStub(args.Length > 0 && int.TryParse(args[0], out var port) ? port : 18791);
Console.WriteLine(server.BaseUrl);
await Task.Delay(Timeout.Infinite);
