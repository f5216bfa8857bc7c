// Starts the stand-in servers (SPIn cloud with its terminals, S3) until Enter is pressed.
// Usage: mono Servers.exe spin=5080 s3=5090 data=s3-data terminals=TPN1:AUTHKEY1,TPN2:AUTHKEY2 card=VISA:4242 fee=3.5 tip=15
using System;
using System.Globalization;
using System.Linq;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = args.Select(item => item.Split(new[] { '=' }, 2)).ToDictionary(item => item[0], item => item.Length > 1 ? item[1] : string.Empty);
            string Option(string name, string value) => options.TryGetValue(name, out var given) ? given : value;

            var terminals = Option("terminals", "TPN1:AUTHKEY1").Split(',').Select(item => item.Split(':')).ToDictionary(item => item[0], item => item[1]);
            var card = Option("card", "VISA:4242").Split(':');

            using (var spin = new SpinServer(int.Parse(Option("spin", "5080")), terminals, card[0], card[1],
                       decimal.Parse(Option("fee", "3.5"), CultureInfo.InvariantCulture), decimal.Parse(Option("tip", "15"), CultureInfo.InvariantCulture)))
            using (var s3 = new S3Server(int.Parse(Option("s3", "5090")), Option("data", "s3-data")))
            {
                spin.Start();
                s3.Start();
                Console.WriteLine($"SPIn stand-in: {spin.Url} (terminals: {string.Join(", ", terminals.Keys)})");
                Console.WriteLine($"S3 stand-in:   {s3.Url} (AWS_ENDPOINT_URL_S3={s3.Url.TrimEnd('/')})");
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
