namespace Asteroids
{
    static class Program
    {
        public static void Main(string[] args)
        {
            // Game1.Run disposes the game on exit and shows ExceptionGame on a crash.
            Game1.Run<Game1>();
        }

    }
}
