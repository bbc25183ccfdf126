// Stands in for the UV detector, a device: listens on 127.0.0.1:PORT and answers each request frame.
// Frame: '!', device id (2), AI (1), PFC (2), value (6), byte sum of those 12 mod 256 (3 digits), '\n'.
// Start: dotnet run --project stubs/UVDetector -- PORT A1 A2 A3 (absorbances of channels 0..2 in mAU).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelteTor.Stubs.UVDetector
{
    public class Program
    {
        static double[] absorbances = new double[3];
        static Dictionary<char, string> waveLengths = new Dictionary<char, string>();
        static bool lampOn;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            for (int i = 0; i < 3 && i + 1 < args.Length; i++)
            {
                absorbances[i] = double.Parse(args[i + 1]);
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"UV detector stand-in on 127.0.0.1:{port}, absorbances {string.Join(", ", absorbances)} mAU");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Console.WriteLine($"connected: {client.Client.RemoteEndPoint}");
                Task.Run(() => Serve(client));
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                List<byte> buffer = new List<byte>();
                byte[] chunk = new byte[256];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.AddRange(chunk.Take(read));
                    int start;
                    while ((start = buffer.IndexOf((byte)'!')) >= 0 && buffer.Count - start >= 16)
                    {
                        string frame = Encoding.ASCII.GetString(buffer.GetRange(start, 16).ToArray());
                        if (frame[15] != '\n')
                        {
                            buffer.RemoveRange(0, start + 1);
                            continue;
                        }
                        buffer.RemoveRange(0, start + 16);
                        Console.WriteLine($"request: {frame.TrimEnd()}");
                        if (Checksum(frame.Substring(0, 12)) != frame.Substring(12, 3))
                        {
                            Console.WriteLine("checksum failed, no answer");
                            continue;
                        }
                        string answer = Answer(frame);
                        Console.WriteLine($"answer:  {answer.TrimEnd()}");
                        stream.Write(Encoding.ASCII.GetBytes(answer));
                    }
                }
            }
            Console.WriteLine("disconnected");
        }

        static string Answer(string frame)
        {
            char ai = frame[3];
            string pfc = frame.Substring(4, 2);
            string value = frame.Substring(6, 6);
            lock (waveLengths)
            {
                switch (pfc)
                {
                    case "90":
                        int micro = (int)Math.Round(absorbances[ai - '0'] * 1000);
                        value = (micro & 0xFFFFFF).ToString("X6");
                        break;
                    case "04":
                        string text = waveLengths.GetValueOrDefault('0', "000000");
                        value = (lampOn ? "01" : "00") + int.Parse(text.Substring(3, 3)).ToString("D4");
                        break;
                    case "09":
                        value = waveLengths.GetValueOrDefault(ai, "000000");
                        break;
                    case "10":
                        waveLengths[ai] = value;
                        break;
                    case "14":
                        lampOn = true;
                        break;
                    case "15":
                        lampOn = false;
                        break;
                }
            }
            string body = frame.Substring(0, 6) + value;
            return body + Checksum(body) + "\n";
        }

        static string Checksum(string body)
        {
            return (Encoding.ASCII.GetBytes(body).Sum(b => b) % 256).ToString("D3");
        }
    }
}
