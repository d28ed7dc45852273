/*
 * Runs the installer and turns any exception into a message on standard error and exit code 1.
 */
using System;

internal static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            new Installer(new Options(args)).Run();
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("ERROR: " + e.Message);
            return 1;
        }
    }
}
