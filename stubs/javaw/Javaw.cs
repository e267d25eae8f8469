// Stand-in for the Java runtime's javaw.exe running the game client, neither of which can be had
// here. Given "-Xmx… -jar CLIENT [--repair]" it reports its arguments and that the client is
// ready, as the client does once its login screen has loaded.
using System;
using System.IO;

public static class Javaw
{
    public static int Main(string[] args)
    {
        int jar = Array.IndexOf(args, "-jar");
        if (jar < 0 || jar + 1 >= args.Length || !File.Exists(args[jar + 1]))
        {
            Console.Error.WriteLine("Error: Unable to access jarfile " + (jar < 0 || jar + 1 >= args.Length ? "(none given)" : args[jar + 1]));
            return 1;
        }
        Console.WriteLine("javaw stand-in started with: " + string.Join(" ", args));
        Console.WriteLine("CYVALIO_CLIENT_READY");
        return 0;
    }
}
