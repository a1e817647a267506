// Stand-in for the game's web backend: an HTTP server on 127.0.0.1 that keeps, in memory and per
// username, the wins, losses, match searches and the items held with the time each lapses. The
// host points HttpClient's proxy at it, so the requests for the backend's host arrive here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;

public class Backend
{
    public class Player
    {
        public int wins, losses, searches;
        public readonly Dictionary<string, DateTime> items = new Dictionary<string, DateTime>();
    }

    public readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
    public readonly int port;
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public Backend()
    {
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>Gives the player an item (magazine5, boltfast or metaljacket) until the time it lapses.</summary>
    public void Grant(string username, string item, DateTime lapses) => PlayerNamed(username).items[item] = lapses;

    Player PlayerNamed(string username)
    {
        lock (players)
        {
            if (!players.TryGetValue(username, out Player player)) players[username] = player = new Player();
            return player;
        }
    }

    void Serve()
    {
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    StreamReader reader = new StreamReader(stream);
                    // A proxied request names the whole URL: GET http://host/path?query HTTP/1.1
                    Uri url = new Uri(new Uri("http://127.0.0.1/"), reader.ReadLine().Split(' ')[1]);
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    string body = Answer(url.AbsolutePath, HttpUtility.ParseQueryString(url.Query)["username"] ?? "");
                    byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                    string head = (body == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") +
                        "\r\nContent-Type: application/json\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n";
                    stream.Write(Encoding.ASCII.GetBytes(head));
                    stream.Write(bytes);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("backend: " + e.Message);
                }
            }
        }
    }

    string Answer(string path, string username)
    {
        Player player = PlayerNamed(username);
        lock (players)
        {
            switch (path)
            {
                case "/usapi/v1/getPlayerData.php": break;
                case "/usapi/v1/calculateExpiration.php":
                    foreach (string item in player.items.Where(i => i.Value <= DateTime.Now).Select(i => i.Key).ToList()) player.items.Remove(item);
                    break;
                case "/usapi/v1/recordMatchSearch.php": player.searches++; break;
                case "/usapi/v1/recordWin.php": player.wins++; break;
                case "/usapi/v1/recordLoss.php": player.losses++; break;
                default: return null;
            }
            // Players rank by wins once they have played 20 matches.
            List<Player> ranked = players.Values.Where(p => p.wins + p.losses >= 20).ToList();
            bool isRanked = ranked.Contains(player);
            return JsonSerializer.Serialize(new
            {
                wins = player.wins,
                losses = player.losses,
                winpct = player.wins + player.losses == 0 ? 0.0 : (double)player.wins / (player.wins + player.losses),
                canDisplayRank = isRanked ? 1 : 0,
                magazine5 = player.items.ContainsKey("magazine5") ? 1 : 0,
                boltfast = player.items.ContainsKey("boltfast") ? 1 : 0,
                metaljacket = player.items.ContainsKey("metaljacket") ? 1 : 0,
                globalRank = isRanked ? 1 + ranked.Count(p => p.wins > player.wins) : 0,
                totalRankedPlayers = ranked.Count,
            });
        }
    }
}
