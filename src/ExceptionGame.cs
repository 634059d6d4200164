using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Asteroids
{
    public class ExceptionGame : Game
    {
        /// <summary>
        /// The order matters: index 1 ("View Error Details") is the choice the message box callback
        /// turns into the details screen.
        /// </summary>
        private static readonly String[] errorButtons = new[] { "Exit to Dashboard", "View Error Details" };
        const string errorTitle = "Unexpected Error";
        const string errorMessage = "The game had an unexpected error and had to shut down. We're sorry for the inconvenience.";
        readonly Exception exception;
        /// <summary>
        /// Set only after BeginShowMessageBox returns without throwing, so a failed or deferred
        /// attempt is tried again on the next Update.
        /// </summary>
        bool shownMessage;
        /// <summary>
        /// Written by the message box callback and read by Draw, which stays a black screen until
        /// it becomes true.
        /// </summary>
        bool displayException;
        SpriteBatch batch;
        SpriteFont font;

        public ExceptionGame(Exception e)
        {
            // The manager is not stored; constructing it with this game is what attaches it and
            // applies the preferred back buffer size.
            new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = 1280,
                PreferredBackBufferHeight = 720
            };

            exception = e;
            Components.Add(new GamerServicesComponent(this));
            Content.RootDirectory = "Content";
        }

        protected override void LoadContent()
        {
            batch = new SpriteBatch(GraphicsDevice);
            font = Content.Load<SpriteFont>("Fonts/Kootenay");
        }

        protected override void Initialize()
        {
            // The component is added before base.Initialize only when Game1.GamerServices is null;
            // otherwise that existing instance is added afterwards.
            if (Game1.GamerServices == null)
                Components.Add(new GamerServicesComponent(this));

            base.Initialize();

            if (Game1.GamerServices != null)
                Components.Add(Game1.GamerServices);
        }

        protected override void Update(GameTime gameTime)
        {
            
            if (!shownMessage)
            {
                try
                {
                    // Show the exception error to the player
                    if (!Guide.IsVisible)
                    {
                        // Button 0 ("Exit to Dashboard") is the default, and the callback runs
                        // when the player closes the box.
                        Guide.BeginShowMessageBox(PlayerIndex.One, errorTitle, errorMessage, errorButtons, 0, MessageBoxIcon.Error, result =>
                        {
                            int? choice = Guide.EndShowMessageBox(result);
                            // A dismissed box gives a null choice and exits, as does choosing
                            // button 0; only choice 1 keeps the game running to show details.
                            if (choice.HasValue && choice.Value == 1)
                                displayException = true;
                            else
                                Exit();
                        }, null);

                        shownMessage = true;
                    }
                }
                catch
                {
                    // Something went wrong... in this case, we'll assume the Exception was a GPU Hang
                    // and there's nothing more we can do.
                }
            }

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);

            if (displayException)
            {
                // Drawing from the title-safe corner keeps the start of the text inside the area a
                // television is expected to show.
                var pos = new Vector2(GraphicsDevice.Viewport.TitleSafeArea.X,
                  GraphicsDevice.Viewport.TitleSafeArea.Y);

                batch.Begin();
                // ToString includes the exception type, message and stack trace, not just the
                // message.
                batch.DrawString(font, exception.ToString(), pos, Color.White);
                batch.End();
            }

            base.Draw(gameTime);
        }
    }
}
