// Start of the HSM stand-in (see HsmServer.cs):
//   HsmStub.exe PORT                     listen on 127.0.0.1:PORT until stopped
//   HsmStub.exe pinblock ZPK ACCOUNT PIN  print the ISO format 0 PIN block under that ZPK (a key
//                                         under the stand-in's LMK), for making test input
//   HsmStub.exe encrypt KEY HEX           print HEX (zero-padded to 8-byte blocks) encrypted
//                                         under KEY (a key under the LMK), as VH.DCRP reads it
namespace HsmStub
{
    using System;
    using System.Threading;

    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "pinblock")
            {
                byte[] zpk = HsmServer.Decrypt(HsmServer.Lmk, HsmServer.Hex(args[1].TrimStart('U')));
                Console.WriteLine(HsmServer.Encrypt(zpk, HsmServer.Hex(HsmServer.Iso0(args[3], args[2]))));
                return 0;
            }
            if (args.Length == 3 && args[0] == "encrypt")
            {
                byte[] key = HsmServer.Decrypt(HsmServer.Lmk, HsmServer.Hex(args[1].TrimStart('U')));
                string hex = args[2].Length % 16 == 0 ? args[2] : args[2].PadRight(args[2].Length + 16 - args[2].Length % 16, '0');
                Console.WriteLine(HsmServer.Encrypt(key, HsmServer.Hex(hex)));
                return 0;
            }
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: HsmStub.exe PORT | HsmStub.exe pinblock ZPK ACCOUNT PIN | HsmStub.exe encrypt KEY HEX");
                return 1;
            }
            HsmServer server = new HsmServer(port);
            server.Start();
            Console.WriteLine("HSM stand-in on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
