/*
 * Headset stand-in: the headset is a device this machine lacks. This program opens a
 * pseudo-terminal, links it under the port name it is given (e.g. COM1) in the current folder and
 * plays a session file into it as protocol packets, at the headset's pace of 512 Raw packets a
 * second, looping until stopped (or once with --once). It prints every byte sequence the
 * application writes to the port.
 *
 *   dotnet run --project stubs/Headset -- COM1 [session file] [--once]
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Headset
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool once = args.Contains("--once");
            string[] names = args.Where(a => a != "--once").ToArray();
            if (names.Length < 1 || names.Length > 2)
            {
                Console.Error.WriteLine("usage: Headset <port name, e.g. COM1> [session file] [--once]");
                return 2;
            }
            string file = names.Length > 1 ? names[1] : Path.Combine(AppContext.BaseDirectory, "session.txt");
            List<SessionFile.Packet> packets = SessionFile.Load(file);

            using (PseudoTerminal terminal = new PseudoTerminal(names[0]))
            {
                Action<PosixSignalContext> unlink = delegate { File.Delete(terminal.LinkPath); };
                using PosixSignalRegistration onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, unlink);
                using PosixSignalRegistration onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, unlink);
                Console.WriteLine("Headset on {0}, playing {1}", terminal.LinkPath, file);
                Thread reader = new Thread(delegate ()
                {
                    while (true)
                    {
                        byte[] written = terminal.Read(200);
                        if (written.Length > 0)
                            Console.WriteLine("<- " + BitConverter.ToString(written).Replace('-', ' '));
                    }
                });
                reader.IsBackground = true;
                reader.Start();

                Stopwatch clock = Stopwatch.StartNew();
                long rawSent = 0;
                do
                {
                    foreach (SessionFile.Packet p in packets)
                    {
                        terminal.Write(p.Bytes);
                        rawSent += p.RawCount;
                        long ahead = rawSent - clock.ElapsedMilliseconds * 512 / 1000;
                        if (ahead >= 16)
                            Thread.Sleep((int)(ahead * 1000 / 512));
                        else if (ahead < -512)
                            rawSent -= ahead;   // writes blocked while no one read the port: don't catch up
                    }
                } while (!once);
                Thread.Sleep(500);
            }
            return 0;
        }
    }
}
