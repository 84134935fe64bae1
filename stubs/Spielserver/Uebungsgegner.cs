// Stand-in of the game server: the practice opponent, which answers every decision in the plainest way.
using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;
using Galsanix.Protocol.Messages;
using Galsanix.Protocol.Views;

namespace Galsanix.Spielserver
{
    /// <summary>
    /// The practice opponent: keeps its hand, pays to nourish when it can, plays the first creature
    /// it can afford, attacks with all it can, blocks nothing, takes the first options of any choice.
    /// </summary>
    public static class Uebungsgegner
    {
        /// <summary>The answer to the open decision of the view, which must be the opponent's.</summary>
        public static ActionMessage Waehle(GameView sicht)
        {
            var offen = sicht.Pending;
            var du = sicht.You;
            switch (offen.Kind)
            {
                case "MulliganDecision":
                    return new ActionMessage { Kind = "mulligan", Take = false };
                case "NourishDecision":
                    return new ActionMessage { Kind = "nourish", Rune = offen.UndecidedRunes[0].ToString(), Pay = du.AvailableMana >= 1 };
                case "MainPhaseDecision":
                    var kreatur = du.Hand.FirstOrDefault(k => BundledCards.Database.TryGet(k.CardId, out var d)
                        && d is CreatureDefinition c && c.ManaCost + (k.Borrowed ? 1 : 0) <= du.AvailableMana);
                    return kreatur != null
                        ? new ActionMessage { Kind = "playCreature", CardId = kreatur.InstanceId }
                        : new ActionMessage { Kind = "endMain" };
                case "DeclareAttackersDecision":
                    return new ActionMessage { Kind = "declareAttackers", AttackerIds = offen.EligibleAttackerIds.ToList() };
                case "DeclareBlockersDecision":
                    return new ActionMessage { Kind = "declareBlockers", Blocks = new List<BlockMessage>() };
                case "OrderCardsDecision":
                    return new ActionMessage { Kind = "orderCards", TopOrder = offen.RevealedCards.Select(k => k.InstanceId).ToList(), UnderDeck = new List<int>() };
                default:
                    return new ActionMessage { Kind = "choose", ChosenIds = offen.Options.Take(System.Math.Max(offen.Minimum, 1)).ToList() };
            }
        }
    }
}
