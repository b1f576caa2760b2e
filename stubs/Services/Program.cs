// Stands in for the account website and the live-event relay when the game is run by hand: starts
// ServicesServer on loopback and turns typed lines into live events sent to the connected feed.
// No typed command changes the subscription.

using System;
using System.Threading;

namespace Services
{
    public static class Program
    {
        private const string Help =
            "commands:\n" +
            "  gift NAME COINS REPEAT TEAM   a gift (NAME may have spaces, TEAM is Blue or Red)\n" +
            "  like N                        N likes\n" +
            "  follow NAME                   a new follower\n" +
            "  share NAME                    a share\n" +
            "  help                          this list\n" +
            "  quit                          stop";

        public static int Main()
        {
            using (var server = new ServicesServer())
            {
                server.Start();
                Console.WriteLine(Help);

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line == "quit") return 0;
                    if (line.Length > 0 && !Run(server, line)) Console.WriteLine(Help);
                }

                // No console input (for example started in the background): keep serving.
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }

        private static bool Run(ServicesServer server, string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(words[0].Length).Trim();

            switch (words[0])
            {
                case "gift":
                    if (words.Length < 5
                        || !int.TryParse(words[words.Length - 3], out int coins)
                        || !int.TryParse(words[words.Length - 2], out int repeat))
                        return false;
                    server.SendGift(string.Join(" ", words, 1, words.Length - 4), coins, repeat, words[words.Length - 1]);
                    return true;
                case "like":
                    if (words.Length != 2 || !int.TryParse(words[1], out int count)) return false;
                    server.SendLikes(count);
                    return true;
                case "follow":
                    if (rest.Length == 0) return false;
                    server.SendFollow(rest);
                    return true;
                case "share":
                    if (rest.Length == 0) return false;
                    server.SendShare(rest);
                    return true;
                default:
                    return false;
            }
        }
    }
}
