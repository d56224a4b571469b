/*
 * The game host's part: authorizes with the player's approval, connects, calls Update about every
 * 50 ms, prints each event and sends each line read from standard input until it ends.
 * Arguments: origin, channel id, game name.
 */
using System;
using System.Threading.Tasks;
using Orb.Chat;

namespace Orb.Chat.Example
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            using (var authorization = new Authorization(args[0]))
            using (var client = new ChatClient()) {
                Console.WriteLine("Open " + await authorization.BeginAsync(args[1], args[2]));
                var session = await authorization.WaitAsync();
                client.Event += (name, json) => Console.WriteLine(name + " " + json);
                await client.ConnectAsync(args[0], session);
                var line = Task.Run(Console.ReadLine);
                while (!line.IsCompleted || line.Result != null) {
                    if (line.IsCompleted) {
                        try {
                            client.Send(line.Result);
                        } catch (InvalidOperationException error) {
                            Console.WriteLine(error.Message);
                        }
                        line = Task.Run(Console.ReadLine);
                    }
                    client.Update();
                    await Task.Delay(50);
                }
            }
        }
    }
}
