using System;

namespace BriteRa.Example
{
    /// <summary>
    /// Does the native caller's part: hands the path on the command line to DSTY_Select and prints
    /// what it returns.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("DSTY_Select returned " + UnmanagedAccess.DSTY_Select(args.Length > 0 ? args[0] : ""));
        }
    }
}
