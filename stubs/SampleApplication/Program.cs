// Stand-in for the application that a user packs into the launcher. It prints its greeting, its
// arguments and its working directory, and exits with the number of its arguments.
using System;
using System.IO;

namespace SampleApplication
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "greeting.txt")).TrimEnd());
            foreach (string argument in args)
            {
                Console.WriteLine("[" + argument + "]");
            }
            Console.WriteLine(Environment.CurrentDirectory);
            return args.Length;
        }
    }
}
