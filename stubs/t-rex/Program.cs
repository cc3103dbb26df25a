// Stand-in for the T-Rex GPU miner (t-rex.exe), which needs an NVIDIA GPU and a mining pool and
// so cannot run here. It answers only the two calls that SyneVo makes and never opens a network
// connection. On a real machine the real t-rex.exe goes beside SyneVo.exe instead.
using System;
using System.Threading;

namespace TRexStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--devices-info")
            {
                Console.WriteLine("GPU #0: stand-in device - no GPU here (t-rex.exe stand-in)");
                return 0;
            }
            // Mining call: prints each value it was given, then runs until it is killed.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                Console.WriteLine(Label(args[i]) + ": " + args[i + 1]);
            }
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static string Label(string option)
        {
            switch (option)
            {
                case "-a": return "algorithm";
                case "-o": return "pool";
                case "-u": return "user";
                case "-p": return "password";
                case "--nonce-start": return "nonce start";
                case "--nonce-range-size": return "nonce range size";
                default: return option;
            }
        }
    }
}
