// Stand-in for a LAN instrument, a device that is not rebuilt here: it takes SCPI-style lines over
// TCP on 127.0.0.1. "NAME value" stores a value, "NAME?" answers it, "*IDN?" answers an identity
// that names the port; a query for a name never stored gets no answer.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

public class lanInstrument
{
    static void Main(string[] args){
        Console.WriteLine("Instrument listening on port " + listen(args.Length > 0 ? int.Parse(args[0]) : 5025));
        Thread.Sleep(Timeout.Infinite);
    }

    /// Listens on 127.0.0.1 at port (0: any free port), serves in the background and returns the port.
    public static int listen(int port){
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Task.Run(() => {
            while(true){
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => serve(client, values, port));
            }
        });
        return port;
    }

    static void serve(TcpClient client, ConcurrentDictionary<string, string> values, int port){
        using(client){
            StreamReader reader = new StreamReader(client.GetStream());
            StreamWriter writer = new StreamWriter(client.GetStream()){ AutoFlush = true, NewLine = "\n" };
            string line;
            while((line = reader.ReadLine()) != null){
                string[] parts = line.Trim().Split(' ', 2);
                if(parts[0] == "*IDN?"){
                    writer.WriteLine("Stand-in,Instrument," + port + ",1.0");
                }else if(parts.Length == 2){
                    values[parts[0]] = parts[1];
                }else if(parts[0].EndsWith('?') && values.TryGetValue(parts[0].TrimEnd('?'), out string value)){
                    writer.WriteLine(value);
                }
            }
        }
    }
}
