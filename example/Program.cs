using System;
using System.Linq;
using System.Threading;
using Garvovex.Proto;
using Grpc.Core;

namespace IxroRa.Qvx.QvxLibrary.Example
{
    /// <summary>
    /// The library's caller: serves the Connector and HostedDrive services over a folder of CSV
    /// files on 127.0.0.1.
    /// </summary>
    public static class Program
    {
        public const int DefaultPort = 50051;

        /// <summary>
        /// Starts a gRPC server with both services over the folder. Port 0 picks a free port.
        /// </summary>
        /// <param name="folder">folder of CSV files</param>
        /// <param name="port">port on 127.0.0.1</param>
        /// <returns>the started server</returns>
        public static Server StartServer(string folder, int port)
        {
            var grpcConfigInfo = new GrpcConfigInfo();
            var connector = new CsvConnector(folder);

            var server = new Server()
            {
                Services =
                {
                    Connector.BindService(new ConnectorGrpcService(connector.ExecuteGenericCommand, grpcConfigInfo, connector.CreateGetDataTask)),
                    HostedDrive.BindService(new ConnectorFileHostingGrpcService(grpcConfigInfo, new FolderFileHostingProvider(folder))),
                },
                Ports = { new ServerPort("127.0.0.1", port, ServerCredentials.Insecure) },
            };
            server.Start();
            return server;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <folder> [port]");
                Environment.Exit(2);
            }

            var server = StartServer(args[0], args.Length > 1 ? int.Parse(args[1]) : DefaultPort);
            Console.WriteLine($"Serving {args[0]} on 127.0.0.1:{server.Ports.First().BoundPort}, Ctrl+C stops");

            // Runs until Ctrl+C, not until standard input closes, so it can run in the background.
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
            server.ShutdownAsync().Wait();
        }
    }
}
