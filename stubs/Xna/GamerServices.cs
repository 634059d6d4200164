// Stand-in for Microsoft.Xna.Framework.GamerServices (Xbox LIVE sign-in and the Guide), which
// MonoGame does not have. One local gamer can sign in, on PlayerIndex.One; the Guide has no
// window of its own. Settings (environment variables):
//   ASTEROIDS_GAMERTAG           the signed-in gamer's Gamertag (default: the user name)
//   ASTEROIDS_MESSAGEBOX_BUTTON  the button index a message box answers with (default: the focused one)
// The trial state is a marketplace licence: Guide.IsTrialMode answers true (unpaid) and only a
// test's own call to Guide.SimulateTrialMode may change it; ShowMarketplace buys nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game)
            : base(game)
        {
        }
    }

    public abstract class Gamer
    {
        static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection();

        public string Gamertag { get; internal set; }
        public object Tag { get; set; }

        public static SignedInGamerCollection SignedInGamers
        {
            get { return signedInGamers; }
        }
    }

    public class GamerPrivileges
    {
        public bool AllowPurchaseContent { get; internal set; }
    }

    public class SignedInGamer : Gamer
    {
        internal SignedInGamer(string gamertag, PlayerIndex playerIndex)
        {
            Gamertag = gamertag;
            PlayerIndex = playerIndex;
            Privileges = new GamerPrivileges { AllowPurchaseContent = true };
        }

        internal PlayerIndex PlayerIndex { get; private set; }
        public GamerPrivileges Privileges { get; private set; }

        public static event EventHandler<SignedOutEventArgs> SignedOut;
    }

    public class SignedOutEventArgs : EventArgs
    {
    }

    public class SignedInGamerCollection : List<SignedInGamer>
    {
        public SignedInGamer this[PlayerIndex index]
        {
            get { return this.FirstOrDefault(g => g.PlayerIndex == index); }
        }
    }

    public enum MessageBoxIcon
    {
        Error,
    }

    public static class Guide
    {
        static bool simulateTrialMode = true;

        public static bool IsVisible
        {
            get { return false; }
        }

        public static bool IsTrialMode
        {
            get { return simulateTrialMode; }
        }

        public static bool SimulateTrialMode
        {
            get { return simulateTrialMode; }
            set { simulateTrialMode = value; }
        }

        /// <summary>Signs this machine's gamer in on PlayerIndex.One.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            if (Gamer.SignedInGamers.Count > 0)
                return;
            string gamertag = Environment.GetEnvironmentVariable("ASTEROIDS_GAMERTAG");
            if (string.IsNullOrEmpty(gamertag))
                gamertag = Environment.UserName;
            Gamer.SignedInGamers.Add(new SignedInGamer(gamertag, PlayerIndex.One));
        }

        /// <summary>There is no marketplace here: nothing is bought and the trial stays.</summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.Error.WriteLine("Marketplace: not available here; the game stays in trial mode.");
        }

        /// <summary>
        /// Writes the box to standard error and completes at once with the focused button, or with
        /// the button that ASTEROIDS_MESSAGEBOX_BUTTON names.
        /// </summary>
        public static IAsyncResult BeginShowMessageBox(PlayerIndex player, string title, string text,
            IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            List<string> buttonList = buttons.ToList();
            Console.Error.WriteLine("[{0}] {1}", title, text);
            for (int i = 0; i < buttonList.Count; i++)
                Console.Error.WriteLine("  {0}: {1}", i, buttonList[i]);

            int choice;
            if (!int.TryParse(Environment.GetEnvironmentVariable("ASTEROIDS_MESSAGEBOX_BUTTON"), out choice))
                choice = focusButton;
            Console.Error.WriteLine("  -> {0}", choice);

            var asyncResult = new MessageBoxResult(choice, state);
            if (callback != null)
                callback(asyncResult);
            return asyncResult;
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return ((MessageBoxResult)result).Choice;
        }

        class MessageBoxResult : IAsyncResult
        {
            public MessageBoxResult(int? choice, object state)
            {
                Choice = choice;
                AsyncState = state;
            }

            public int? Choice { get; private set; }
            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }
    }
}
