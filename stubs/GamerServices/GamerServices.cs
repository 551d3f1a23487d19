// Stand-in for XNA's Gamer Services (Xbox LIVE sign-in and the Marketplace), which are not
// rebuilt here. It holds only the members the game calls. It answers unpaid: the game is in
// trial and nobody is signed in, unless a test's own call says otherwise. The Marketplace sells
// nothing: asking for it is reported and the game stays in trial.
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        public static bool IsTrialMode { get; internal set; } = true;

        public static bool IsVisible { get; }

        /// <summary>
        /// The player who last asked for the Marketplace, or null.
        /// </summary>
        internal static PlayerIndex? MarketplaceAskedBy { get; set; }

        public static void ShowMarketplace(PlayerIndex player)
        {
            MarketplaceAskedBy = player;
            Console.WriteLine("Marketplace asked for by player " + player + ": nothing is sold here.");
        }
    }

    public abstract class Gamer
    {
        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection();
    }

    public class SignedInGamer : Gamer
    {
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();
    }

    public class GamerPrivileges
    {
        public bool AllowPurchaseContent { get; internal set; }
    }

    public class SignedInGamerCollection
    {
        readonly SignedInGamer[] gamers = new SignedInGamer[4];

        public SignedInGamer this[PlayerIndex player]
        {
            get { return gamers[(int)player]; }
            internal set { gamers[(int)player] = value; }
        }
    }

    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game)
            : base(game)
        {
        }
    }
}
