// Part of the stand-in host (see Host.cs), not of RentaRel.
using System;

namespace RentaRel.ActionHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: ActionHost <project.json>");
                return 2;
            }
            Host host = new Host(Console.Out);
            // Ctrl+C stops the run as the host's stop button does, rather than killing the process.
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                host.Stop();
            };
            return host.Run(args[0]);
        }
    }
}
