// Stand-in for the PLANET9 application that the launcher starts: it prints the arguments it was
// given, stays open 5 seconds, prints that it closes, and exits.
using System;
using System.Threading;

namespace PLANET9
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("PLANET9 started with: {0}", string.Join(" ", args));
            Thread.Sleep(5000);
            Console.WriteLine("PLANET9 closes");
        }
    }
}
