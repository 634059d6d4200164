using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Asteroids;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Asteroids.Tests
{
    /// <summary>
    /// The one Game1 of the test process, run frame by frame on its own thread (MonoGame binds to
    /// the thread that first touches it). Keys are pressed through MonoGame's own keyboard state.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        readonly Thread thread;
        List<Keys> keys;
        object platform;

        public GameHost()
        {
            thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            });
            thread.Start();
            Run(() =>
            {
                Game = new Game1();
                keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                platform = typeof(Game).GetField("Platform", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game);
                // The first frames take the window's own events (size, focus).
                for (int i = 0; i < 10; i++)
                    Frame();
            });
        }

        /// <summary>
        /// Runs one frame with the window counted as focused: under Xvfb no window manager gives
        /// it focus, and the menus act only while the game is active.
        /// </summary>
        void Frame()
        {
            platform.GetType().GetProperty("IsActive").SetValue(platform, true);
            Game.RunOneFrame();
        }

        public Game1 Game { get; private set; }

        public static GlobalHelpers Helpers
        {
            get { return Game1.globalHelpers; }
        }

        public void Run(Action action)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public T Run<T>(Func<T> function)
        {
            T result = default(T);
            Run(() => { result = function(); });
            return result;
        }

        public void Frames(int count)
        {
            Run(() =>
            {
                for (int i = 0; i < count; i++)
                    Frame();
            });
        }

        /// <summary>Holds the key down for some frames, then releases it for one frame.</summary>
        public void Press(Keys key, int frames = 1)
        {
            Run(() =>
            {
                keys.Clear();
                keys.Add(key);
                for (int i = 0; i < frames; i++)
                    Frame();
                keys.Clear();
                Frame();
            });
        }

        /// <summary>Brings the game back to the title menu with the controller picked.</summary>
        public void ToTitle()
        {
            Run(() =>
            {
                HelpMenu.Active = false;
                ScoreMenu.Active = false;
                Helpers.showCredits = false;
                if (Helpers.networkSession != null)
                    Helpers.gameManager.RestartAtMenu();
                keys.Clear();
                Frame();
            });
            if (!Helpers.foundPlayerController)
                Press(Keys.A);
        }

        /// <summary>From the title menu: creates a session and readies the host, starting a match.</summary>
        public void StartMatch()
        {
            ToTitle();
            Press(Keys.A);
            Press(Keys.Enter);
            Frames(3);
        }

        public void Dispose()
        {
            Run(() => Game.Dispose());
            work.CompleteAdding();
            thread.Join();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameHost>
    {
    }
}
