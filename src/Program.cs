namespace Asteroids
{
    static class Program
    {
        public static void Main(string[] args)
        {
            // Disposing the game on exit releases its graphics and content.
            using (Game1 game = new Game1())
            {
                game.Run();
            }
        }

    }
}
