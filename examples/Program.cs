// Signs in, enters the world, walks forward for a few seconds and says hello.
// Usage: dotnet run --project examples -- [accountUrl] [username] [password]

using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Sim.Core;

// Signs in over HTTP to get a ticket and a world address, then attaches handlers that print or
// answer server events. A fixed-rate loop then pumps the client, sends the ticket once and walks
// while in the world.
string url = args.ElementAtOrDefault(0) ?? "http://127.0.0.1:5080";
using var api = new AccountApi(url);
var signIn = await api.LoginAsync(args.ElementAtOrDefault(1) ?? "ann", args.ElementAtOrDefault(2) ?? "ann-secret");
if (!signIn.Ok) { Console.WriteLine("Sign-in failed: " + signIn.Error); return 1; }
var world = signIn.Value!.Worlds[0];
Console.WriteLine($"Signed in as {signIn.Value.Account}; world {world.Name} at {world.Host}:{world.Port}.");

var transport = new LiteNetClient();
using var client = new GameClient(transport);
client.LoginResult += r => Console.WriteLine($"Login: {r.Success} {r.Message}");
client.CharacterList += list =>
{
    // With no characters, it creates one named Wanderer plus a number from 0 to 999; otherwise it
    // enters with the first listed.
    if (list.Count == 0) client.CreateCharacter("Wanderer" + Random.Shared.Next(1000));
    else client.SelectCharacter(list[0].Id);
};
client.EnteredWorld += e => Console.WriteLine($"Entered {e.MapName} as entity {e.EntityId}.");
client.SystemMessage += text => Console.WriteLine("System: " + text);
client.ChatMessage += (who, text) => Console.WriteLine($"Chat from {who}: {text}");
transport.Connect(world.Host, world.Port);

// Connect, log in with the ticket and enter; then walk forward (+Z) for three seconds.
bool loggedIn = false, chatted = false;
int walked = 0;
var forward = (int _) => new InputCmd { MoveZ = 127 };
var clock = System.Diagnostics.Stopwatch.StartNew();
// Stops after 600 frames or after 120 in-world frames: three seconds at 30 ticks, plus 30 more
// after the chat.
for (int frame = 0; frame < 600 && walked < 3 * Tick.Rate + 30; frame++)
{
    double dt = clock.Elapsed.TotalSeconds;
    clock.Restart();
    client.Update(dt, forward);
    if (client.Phase == ClientPhase.Login && !loggedIn) { loggedIn = true; client.LoginWithTicket(signIn.Value.Ticket); }
    // walked counts only frames spent in the world, because ++ runs only after the phase test
    // passes; at 90 it sends the one chat.
    if (client.Phase == ClientPhase.InWorld && ++walked == 3 * Tick.Rate && !chatted) { chatted = true; client.Chat("Hello from the example!"); }
    Thread.Sleep(TimeSpan.FromSeconds(Tick.Seconds));
}

Console.WriteLine($"Phase {client.Phase}, position {client.Predicted.Position}, corrections {client.Corrections}, round trip {client.RoundTripMs} ms.");
client.Dispose();
return client.Phase == ClientPhase.InWorld ? 0 : 1;
