// The example: plays the game and BepInEx for the plug-in, one command of standard input a frame.
namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            GameHost host = new GameHost(args.Length > 0 ? args[0] : "BepInEx");
            host.Load();
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                host.Run(line);
            }
            host.Unload();
        }
    }
}
