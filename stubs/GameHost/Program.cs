// Stand-in for the game's start, written for Saga: `GameHost [config folder]`. Starts the plug-ins
// and a local world, passes every line of standard input to the game's console (which prints what
// commands print) and shuts down at end of input.
namespace GameHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host();
            host.Start(args.Length > 0 ? args[0] : "config");
            host.Frame();
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                host.Console(line);
                host.Frame();
            }
            host.Stop();
        }
    }
}
