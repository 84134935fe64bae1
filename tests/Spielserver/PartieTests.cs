using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;
using Galsanix.Engine.Actions;
using Galsanix.Engine.Rules;
using Galsanix.Engine.State;
using Galsanix.Protocol.Messages;
using Galsanix.Protocol.Views;
using Galsanix.Spielserver;
using Xunit;

namespace Galsanix.Tests.Spielserver
{
    /// <summary>
    /// The match of the server stand-in, driven directly: each action with its rejections, combat,
    /// the end, the practice opponent. Decks are built from card kinds, so the shuffle under a
    /// seed puts the same kinds in the same places whatever the card data.
    /// </summary>
    public class PartieTests
    {
        private static readonly CardDatabase Db = BundledCards.Database;
        private static readonly CreatureDefinition Kreatur = Db.DeckCards.OfType<CreatureDefinition>()
            .Where(c => !c.Legendary).OrderBy(c => c.ManaCost).First();
        private static readonly SpellDefinition Zauber = Db.DeckCards.OfType<SpellDefinition>().First();
        private static readonly ShardDefinition Anlegbar = Db.DeckCards.OfType<ShardDefinition>().First(s => ShardRules.IsAttachable(s.Id));
        private static readonly ShardDefinition Blank = Db.DeckCards.OfType<ShardDefinition>().First(s => !ShardRules.IsAttachable(s.Id));
        /// <summary>Shards of two runes that have a high rune.</summary>
        private static readonly ShardDefinition[] ZweiRunen = Db.DeckCards.OfType<ShardDefinition>()
            .Where(s => Db.HighRuneOf(s.Rune) != null).GroupBy(s => s.Rune).Select(g => g.First()).Take(2).ToArray();

        private static List<string> Deck(params (CardDefinition Karte, int Anzahl)[] teile) =>
            teile.SelectMany(t => Enumerable.Repeat(t.Karte.Id, t.Anzahl)).ToList();

        private static Partie Neu(List<string> a, List<string> b, int seed, bool uebung = false) =>
            new Partie(new[] { "Ada", "Bo" }, new[] { "die-druidin", "der-lausbube" }, new IList<string>[] { a, b }, seed, uebung);

        /// <summary>A match in which both sides kept their hands.</summary>
        private static Partie Begonnen(List<string> a, List<string> b, int seed)
        {
            var p = Neu(a, b, seed);
            Ok(p, 0, Zug("mulligan"));
            Ok(p, 1, Zug("mulligan"));
            return p;
        }

        private static void Ok(Partie p, int seite, ActionMessage a) => Assert.Null(p.Fuehre(seite, a));
        private static ActionMessage Zug(string art, int karte = 0) => new ActionMessage { Kind = art, CardId = karte };
        private static ActionMessage Wirke(int karte, string form) => new ActionMessage { Kind = "castSpell", CardId = karte, Form = form };
        private static ActionMessage Waehle(params int[] ids) => new ActionMessage { Kind = "choose", ChosenIds = ids.ToList() };
        private static ActionMessage Angriff(params int[] ids) => new ActionMessage { Kind = "declareAttackers", AttackerIds = ids.ToList() };
        private static ActionMessage Block(params (int A, int B)[] paare) => new ActionMessage
        {
            Kind = "declareBlockers", Blocks = paare.Select(x => new BlockMessage { AttackerId = x.A, BlockerId = x.B }).ToList()
        };
        private static ActionMessage Ordne(int[] oben, params int[] unten) =>
            new ActionMessage { Kind = "orderCards", TopOrder = oben.ToList(), UnderDeck = unten.ToList() };
        private static ActionMessage Schmiede(Rune rune, params int[] ids) =>
            new ActionMessage { Kind = "forge", Rune = rune.ToString(), ShardIds = ids.ToList() };

        private static GameView Sicht(Partie p, int seite) => p.Ansicht(seite, false);
        private static int Aktiv(Partie p) => Sicht(p, 0).ActivePlayerIndex;
        private static CardView InHand(Partie p, int seite, CardDefinition karte) =>
            Sicht(p, seite).You.Hand.First(k => k.CardId == karte.Id && !k.Borrowed);

        /// <summary>
        /// One plain answer of the side that is due: keep, end the main phase (after laying a mana
        /// stone, with <paramref name="steine"/>), no attack, no block, pay for runes when possible,
        /// the first options, the revealed order.
        /// </summary>
        private static void Passe(Partie p, bool steine = false)
        {
            int i = p.IstDran(0) ? 0 : 1;
            var v = Sicht(p, i);
            var o = v.Pending;
            var stein = v.You.Hand.FirstOrDefault(k => !k.Borrowed && Db.Get(k.CardId) is ShardDefinition);
            if (steine && o.Kind == "MainPhaseDecision" && stein != null && !v.You.ManaStoneLaidThisTurn && v.You.ManaStoneCount < 3)
                Ok(p, i, Zug("layManaStone", stein.InstanceId));
            Ok(p, i, o.Kind switch
            {
                "MulliganDecision" => Zug("mulligan"),
                "MainPhaseDecision" => Zug("endMain"),
                "DeclareAttackersDecision" => Angriff(),
                "DeclareBlockersDecision" => Block(),
                "NourishDecision" => new ActionMessage { Kind = "nourish", Rune = o.UndecidedRunes[0].ToString(), Pay = v.You.AvailableMana > 0 },
                "OrderCardsDecision" => Ordne(o.RevealedCards.Select(k => k.InstanceId).ToArray()),
                _ => Waehle(o.Options.Take(o.Minimum).ToArray())
            });
        }

        /// <summary>Passes until the side has the decision of that kind and, for its main phase, that much mana.</summary>
        private static GameView Bis(Partie p, int seite, int mana = 0, string art = "MainPhaseDecision", bool steine = false)
        {
            for (int n = 0; n < 400; n++)
            {
                var v = Sicht(p, seite);
                if (v.Pending.IsYours && v.Pending.Kind == art && v.You.AvailableMana >= mana)
                    return v;
                Passe(p, steine);
            }
            throw new Xunit.Sdk.XunitException("never reached: " + art);
        }

        [Fact]
        public void StartNachSeedMulliganUndDieSichtJederSeite()
        {
            var deck = Deck((Kreatur, 10), (Zauber, 10), (Anlegbar, 10));
            var p = Neu(deck, deck, 5);
            var gleich = Neu(deck, deck, 5);
            var v = p.Ansicht(0);
            Assert.Equal(gleich.Ansicht(0).You.Hand.Select(k => k.CardId), v.You.Hand.Select(k => k.CardId));
            Assert.Equal(gleich.Ansicht(0).ActivePlayerIndex, v.ActivePlayerIndex);
            Assert.Equal((5, 25, 20, 0, 5), (v.You.Hand.Count, v.You.DeckCount, v.You.Life, v.Opponent.Hand.Count, v.Opponent.HandCount));
            Assert.Equal(("MulliganDecision", true, "prompt.mulligan"), (v.Pending.Kind, v.Pending.IsYours, v.Pending.PromptKey));
            Assert.Equal("error.notAMainPhaseAction", p.Fuehre(0, Zug("endMain")));

            var alt = v.You.Hand.Select(k => k.InstanceId).ToList();
            Ok(p, 0, new ActionMessage { Kind = "mulligan", Take = true });
            v = p.Ansicht(0);
            Assert.Equal((5, 25, false), (v.You.Hand.Count, v.You.DeckCount, v.Pending.IsYours));
            Assert.NotEqual(alt, v.You.Hand.Select(k => k.InstanceId));
            Assert.Equal("error.notYourDecision", p.Fuehre(0, Zug("mulligan")));

            Ok(p, 1, Zug("mulligan"));
            int a = Aktiv(p);
            var du = p.Ansicht(a);
            var gegner = p.Ansicht(1 - a);
            Assert.Equal((1, 6, 1, 1), (du.RoundCounter, du.You.Hand.Count, du.You.AvailableMana, du.You.BaseManaMax));
            Assert.Equal(("MainPhaseDecision", true, false), (du.Pending.Kind, du.Pending.IsYours, gegner.Pending.IsYours));
            Assert.Contains(du.Events, e => e.Kind == GameEventKind.TurnStarted && e.Amount == 1 && e.PlayerIndex == a);
            Assert.Equal(du.You.Hand.Last().CardId, du.Events.Single(e => e.Kind == GameEventKind.CardDrawn).CardId);
            Assert.Null(gegner.Events.Single(e => e.Kind == GameEventKind.CardDrawn).CardId);
            Assert.Equal("error.notYourDecision", p.Fuehre(1 - a, Zug("endMain")));
        }

        [Fact]
        public void KreaturSpielenUndDieAbweisungenDerHauptphase()
        {
            var deck = Deck((Kreatur, 10), (Zauber, 10), (Blank, 10));
            var p = Begonnen(deck, deck, 2);
            int a = Aktiv(p);
            var v = Bis(p, a, Kreatur.ManaCost);
            int mana = v.You.AvailableMana;
            var kreatur = InHand(p, a, Kreatur);
            var zauber = InHand(p, a, Zauber);
            Assert.Equal("error.cardNotInHand", p.Fuehre(a, Zug("playCreature", 999)));
            Assert.Equal("error.notACreature", p.Fuehre(a, Zug("playCreature", zauber.InstanceId)));
            Assert.Equal("error.notASpell", p.Fuehre(a, Wirke(kreatur.InstanceId, "gu")));
            Assert.Equal("error.notAShard", p.Fuehre(a, Zug("placeShard", kreatur.InstanceId)));
            Assert.Equal("error.manaStone.notAShard", p.Fuehre(a, Zug("layManaStone", kreatur.InstanceId)));
            Assert.Equal("error.notYourDecision", p.Fuehre(1 - a, Zug("playCreature", kreatur.InstanceId)));
            var teuer = new[] { InvocationForm.Gu, InvocationForm.Ardai, InvocationForm.Vae }.OrderBy(f => Zauber[f].ManaCost).Last();
            Assert.True(Zauber[teuer].ManaCost > mana);
            Assert.Equal("error.notEnoughMana", p.Fuehre(a, Wirke(zauber.InstanceId, teuer.ToString().ToLowerInvariant())));

            Ok(p, a, Zug("playCreature", kreatur.InstanceId));
            v = p.Ansicht(a);
            var k = v.You.Creatures.Single();
            Assert.Equal((kreatur.InstanceId, Kreatur.Attack, Kreatur.Health, true, a), (k.InstanceId, k.Attack, k.Health, k.HasSummoningSickness, k.OwnerIndex));
            Assert.Equal(mana - Kreatur.ManaCost, v.You.AvailableMana);
            Assert.Contains(v.Events, e => e.Kind == GameEventKind.CreaturePlayed && e.InstanceId == k.InstanceId && e.CardId == Kreatur.Id);
            Assert.Equal(k.InstanceId, Sicht(p, 1 - a).Opponent.Creatures.Single().InstanceId);

            Ok(p, a, Zug("endMain"));
            var o = Sicht(p, a).Pending;
            Assert.Equal(("DeclareAttackersDecision", "prompt.declareAttackers", 0), (o.Kind, o.PromptKey, o.EligibleAttackerIds.Count));
            Assert.Equal("error.attack.notEligible", p.Fuehre(a, Angriff(k.InstanceId)));
            Assert.Equal("error.notAMainPhaseAction", p.Fuehre(a, Zug("playCreature", kreatur.InstanceId)));
        }

        [Fact]
        public void SplitterBlossAngelegtUndAlsManastein()
        {
            var deck = Deck((Kreatur, 10), (Anlegbar, 10), (Blank, 10));
            var p = Begonnen(deck, deck, 3);
            int a = Aktiv(p), b = 1 - a;
            Bis(p, b, Kreatur.ManaCost);
            Ok(p, b, Zug("playCreature", InHand(p, b, Kreatur).InstanceId));

            for (int stein = 1; stein <= 3; stein++)
            {
                int mana = Bis(p, a).You.AvailableMana;
                Ok(p, a, Zug("layManaStone", InHand(p, a, Blank).InstanceId));
                var v = p.Ansicht(a);
                Assert.Equal((stein, mana + 1, true), (v.You.ManaStoneCount, v.You.AvailableMana, v.You.ManaStoneLaidThisTurn));
                Assert.Contains(v.Events, e => e.Kind == GameEventKind.ManaStoneLaid && e.Amount == stein);
                Assert.Equal("error.manaStone.alreadyLaidThisTurn", p.Fuehre(a, Zug("layManaStone", InHand(p, a, Anlegbar).InstanceId)));
                Ok(p, a, Zug("endMain"));
            }
            Bis(p, a, Kreatur.ManaCost + Anlegbar.ManaCost + Blank.ManaCost);
            Assert.Equal("error.manaStone.limitReached", p.Fuehre(a, Zug("layManaStone", InHand(p, a, Anlegbar).InstanceId)));

            var eigene = InHand(p, a, Kreatur).InstanceId;
            Ok(p, a, Zug("playCreature", eigene));
            int mana2 = Sicht(p, a).You.AvailableMana;
            int fremde = Sicht(p, a).Opponent.Creatures[0].InstanceId;
            int anlegbar = InHand(p, a, Anlegbar).InstanceId, blank = InHand(p, a, Blank).InstanceId;
            Assert.Equal("error.shard.notAttachable", p.Fuehre(a, new ActionMessage { Kind = "placeShard", CardId = blank, AttachTo = eigene }));
            Assert.Equal("error.shard.attachTargetNotYours", p.Fuehre(a, new ActionMessage { Kind = "placeShard", CardId = anlegbar, AttachTo = fremde }));
            Ok(p, a, new ActionMessage { Kind = "placeShard", CardId = anlegbar, AttachTo = eigene });
            Ok(p, a, Zug("placeShard", blank));
            var sicht = p.Ansicht(a);
            var k = sicht.You.Creatures.Single(c => c.InstanceId == eigene);
            Assert.Equal(Kreatur.Attack + 1, k.Attack);
            Assert.Equal(new[] { anlegbar }, k.AttachedShardIds);
            Assert.Equal(new[] { anlegbar, blank }, sicht.You.Shards.Select(s => s.InstanceId));
            Assert.Equal(mana2 - Anlegbar.ManaCost - Blank.ManaCost, sicht.You.AvailableMana);
            Assert.Equal(2, sicht.Events.Count(e => e.Kind == GameEventKind.ShardPlaced));
        }

        [Fact]
        public void SchmiedenNaehrenVerglimmenUndWahnsinn()
        {
            var (r1, r2) = (ZweiRunen[0], ZweiRunen[1]);
            var p = Begonnen(Deck((r1, 15), (r2, 15)), Deck((Kreatur, 30)), 4);
            const int a = 0;
            GameView v;
            while (true)
            {
                v = Bis(p, a);
                var fehlt = v.You.Hand.FirstOrDefault(k => !k.Borrowed && Db.Get(k.CardId) is ShardDefinition s
                    && s.ManaCost <= v.You.AvailableMana && v.You.Shards.Count(x => x.CardId == k.CardId) < 3);
                if (fehlt != null)
                    Ok(p, a, Zug("placeShard", fehlt.InstanceId));
                else if (v.You.Shards.Count == 6 && v.You.AvailableMana >= 2)
                    break;
                else
                    Ok(p, a, Zug("endMain"));
            }
            var eins = v.You.Shards.Where(s => s.CardId == r1.Id).Select(s => s.InstanceId).ToArray();
            var zwei = v.You.Shards.Where(s => s.CardId == r2.Id).Select(s => s.InstanceId).ToArray();
            Assert.Equal("error.forge.needThreeShards", p.Fuehre(a, Schmiede(r1.Rune, eins[0], eins[1])));
            Assert.Equal("error.forge.duplicateShard", p.Fuehre(a, Schmiede(r1.Rune, eins[0], eins[0], eins[1])));
            Assert.Equal("error.forge.shardNotYours", p.Fuehre(a, Schmiede(r1.Rune, eins[0], eins[1], v.You.Hand[0].InstanceId)));
            Assert.Equal("error.forge.wrongRune", p.Fuehre(a, Schmiede(r1.Rune, eins[0], eins[1], zwei[0])));
            Ok(p, a, Schmiede(r1.Rune, eins));
            v = p.Ansicht(a);
            Assert.Equal(new[] { r1.Rune }, v.You.Runes.Select(r => r.Rune));
            Assert.Equal(zwei, v.You.Shards.Select(s => s.InstanceId));
            Assert.Contains(v.Events, e => e.Kind == GameEventKind.RuneForged && e.CardId == Db.HighRuneOf(r1.Rune).Id);
            Assert.Equal("error.forge.runeAlreadyActive", p.Fuehre(a, Schmiede(r1.Rune, zwei)));
            Ok(p, a, Zug("endMain"));

            v = Bis(p, a, art: "NourishDecision");
            Assert.Equal(new[] { r1.Rune }, v.Pending.UndecidedRunes);
            Assert.Equal("prompt.nourish", v.Pending.PromptKey);
            Assert.Equal("error.nourish.runeNotActive", p.Fuehre(a, new ActionMessage { Kind = "nourish", Rune = r2.Rune.ToString(), Pay = true }));
            int mana = v.You.AvailableMana;
            Ok(p, a, new ActionMessage { Kind = "nourish", Rune = r1.Rune.ToString(), Pay = true });
            v = Sicht(p, a);
            Assert.Equal((mana - 1, true, "MainPhaseDecision"), (v.You.AvailableMana, v.You.Runes[0].NourishedThisPhase, v.Pending.Kind));
            Ok(p, a, Schmiede(r2.Rune, zwei));
            Ok(p, a, Zug("endMain"));

            v = Bis(p, a, art: "NourishDecision");
            Assert.Contains(p.Ansicht(a).Events, e => e.Kind == GameEventKind.MadnessDamage && e.Amount == 2 && e.PlayerIndex == a);
            Assert.Equal(18, v.You.Life);
            Ok(p, a, new ActionMessage { Kind = "nourish", Rune = r2.Rune.ToString(), Pay = false });
            v = p.Ansicht(a);
            Assert.Contains(v.Events, e => e.Kind == GameEventKind.RuneFaded && e.CardId == Db.HighRuneOf(r2.Rune).Id);
            Assert.Equal(new[] { r1.Rune }, v.You.Runes.Select(r => r.Rune));
            Assert.Equal(new[] { r1.Rune }, v.Pending.UndecidedRunes);
        }

        [Fact]
        public void ZauberGuArdaiUndVaeMitIhrenWahlen()
        {
            var p = Begonnen(Deck((Zauber, 30)), Deck((Kreatur, 30)), 5);
            const int a = 0, b = 1;
            Bis(p, b, Kreatur.ManaCost);
            Ok(p, b, Zug("playCreature", InHand(p, b, Kreatur).InstanceId));
            int ziel = Sicht(p, b).You.Creatures[0].InstanceId;

            Bis(p, a, Zauber.Gu.ManaCost);
            var gu = InHand(p, a, Zauber).InstanceId;
            Ok(p, a, Wirke(gu, "gu"));
            var v = p.Ansicht(a);
            var o = v.Pending;
            Assert.Contains(v.Events, e => e.Kind == GameEventKind.SpellCast && e.InstanceId == gu);
            Assert.Equal(("ChooseDecision", ChoiceScope.Creatures, "prompt.chooseCreature", Zauber.Id, 1, 1),
                (o.Kind, o.Scope, o.PromptKey, o.SourceCardId, o.Minimum, o.Maximum));
            Assert.Contains(ziel, o.Options);
            Assert.Equal("error.choice.tooFew", p.Fuehre(a, Waehle()));
            Assert.Equal("error.choice.tooMany", p.Fuehre(a, Waehle(ziel, ziel)));
            Assert.Equal("error.choice.notAnOption", p.Fuehre(a, Waehle(gu)));
            Ok(p, a, Waehle(ziel));
            v = p.Ansicht(a);
            Assert.Contains(v.Events, e => e.Kind == GameEventKind.CreatureDamaged && e.InstanceId == ziel && e.Amount == 2);
            Assert.Equal(Kreatur.Health <= 2, v.Events.Any(e => e.Kind == GameEventKind.CreatureDied && e.InstanceId == ziel));
            Assert.Equal(Kreatur.Health <= 2 ? 0 : 2, v.Opponent.Creatures.Where(k => k.InstanceId == ziel).Sum(k => k.Damage));
            Assert.Equal(("MainPhaseDecision", gu), (v.Pending.Kind, v.You.Graveyard.Last().InstanceId));
            Ok(p, a, Zug("endMain"));

            v = Bis(p, a, Zauber.Ardai.ManaCost);
            int deck = v.You.DeckCount, hand = v.You.Hand.Count;
            Ok(p, a, Wirke(InHand(p, a, Zauber).InstanceId, "ardai"));
            o = Sicht(p, a).Pending;
            Assert.Equal((ChoiceScope.RevealedCards, "prompt.takeOneFromTop", 3), (o.Scope, o.PromptKey, o.RevealedCards.Count));
            Assert.Empty(Sicht(p, b).Pending.RevealedCards);
            var gezeigt = o.RevealedCards.Select(k => k.InstanceId).ToArray();
            Ok(p, a, Waehle(gezeigt[0]));
            o = Sicht(p, a).Pending;
            Assert.Equal(("OrderCardsDecision", false, "prompt.orderTopCards", 2), (o.Kind, o.MayPutUnderDeck, o.PromptKey, o.RevealedCards.Count));
            Assert.Equal("error.choice.notAnOption", p.Fuehre(a, Ordne(new[] { gezeigt[1] }, gezeigt[2])));
            Assert.Equal("error.choice.duplicate", p.Fuehre(a, Ordne(new[] { gezeigt[1], gezeigt[1] })));
            Assert.Equal("error.choice.tooFew", p.Fuehre(a, Ordne(new[] { gezeigt[1] })));
            Ok(p, a, Ordne(new[] { gezeigt[2], gezeigt[1] }));
            v = Sicht(p, a);
            Assert.Equal((deck - 1, hand, gezeigt[0]), (v.You.DeckCount, v.You.Hand.Count, v.You.Hand.Last().InstanceId));
            Ok(p, a, Zug("endMain"));
            Bis(p, a);
            Assert.Equal(gezeigt[2], p.Ansicht(a).Events.Last(e => e.Kind == GameEventKind.CardDrawn && e.PlayerIndex == a).InstanceId);

            v = Bis(p, a, Zauber.Vae.ManaCost);
            deck = v.You.DeckCount;
            var vae = InHand(p, a, Zauber).InstanceId;
            Ok(p, a, Wirke(vae, "vae"));
            o = Sicht(p, a).Pending;
            Assert.Equal(("OrderCardsDecision", true, "prompt.lookAtTop"), (o.Kind, o.MayPutUnderDeck, o.PromptKey));
            gezeigt = o.RevealedCards.Select(k => k.InstanceId).ToArray();
            Ok(p, a, Ordne(new[] { gezeigt[1], gezeigt[2] }, gezeigt[0]));
            v = Sicht(p, a);
            o = v.Pending;
            Assert.Equal((ChoiceScope.Graveyard, "prompt.returnSpellFromGraveyard", deck), (o.Scope, o.PromptKey, v.You.DeckCount));
            Assert.Equal(v.You.Graveyard.Select(k => k.InstanceId), o.Options);
            Ok(p, a, Waehle(o.Options[0]));
            v = Sicht(p, a);
            Assert.Contains(v.You.Hand, k => k.InstanceId == o.Options[0]);
            Assert.Equal(vae, v.You.Graveyard.Last().InstanceId);
        }

        [Fact]
        public void VaeOhneFriedhofZerstoertEinenSplitterSonstEineHoheRune()
        {
            var splitter = ZweiRunen[0];
            foreach (bool schmieden in new[] { false, true })
            {
                var p = Begonnen(Deck((Zauber, 15), (Blank, 15)), Deck((splitter, 30)), 6);
                const int a = 0, b = 1;
                while (true)
                {
                    var v = Bis(p, b, splitter.ManaCost, steine: true);
                    if (!schmieden)
                    {
                        Ok(p, b, Zug("placeShard", InHand(p, b, splitter).InstanceId));
                        break;
                    }
                    if (v.You.Shards.Count < 3)
                        Ok(p, b, Zug("placeShard", InHand(p, b, splitter).InstanceId));
                    else if (v.You.AvailableMana >= 2)
                    {
                        Ok(p, b, Schmiede(splitter.Rune, v.You.Shards.Select(s => s.InstanceId).ToArray()));
                        break;
                    }
                    else
                        Ok(p, b, Zug("endMain"));
                }
                Ok(p, b, Zug("endMain"));
                Bis(p, a, Zauber.Vae.ManaCost, steine: true);
                Assert.Empty(Sicht(p, a).You.Graveyard);
                Ok(p, a, Wirke(InHand(p, a, Zauber).InstanceId, "vae"));
                Ok(p, a, Ordne(Sicht(p, a).Pending.RevealedCards.Select(k => k.InstanceId).ToArray()));
                var o = Sicht(p, a).Pending;
                var gegner = Sicht(p, a).Opponent;
                if (!schmieden)
                {
                    Assert.Equal((ChoiceScope.Shards, "prompt.chooseEnemyShard"), (o.Scope, o.PromptKey));
                    Assert.Equal(gegner.Shards.Select(s => s.InstanceId), o.Options);
                    Ok(p, a, Waehle(o.Options[0]));
                    Assert.Empty(Sicht(p, a).Opponent.Shards);
                    Assert.Contains(Sicht(p, a).Opponent.Graveyard, k => k.InstanceId == o.Options[0]);
                }
                else
                {
                    Assert.Equal((ChoiceScope.Runes, "prompt.chooseEnemyHighRune"), (o.Scope, o.PromptKey));
                    Assert.Equal(new[] { (int)splitter.Rune }, o.Options);
                    Ok(p, a, Waehle((int)splitter.Rune));
                    Assert.Empty(Sicht(p, a).Opponent.Runes);
                    Assert.Contains(p.Ansicht(a).Events, e => e.Kind == GameEventKind.RuneFaded && e.PlayerIndex == b);
                }
            }
        }

        [Fact]
        public void AngriffBlockenSchadenUndTod()
        {
            var deck = Deck((Kreatur, 30));
            var p = Begonnen(deck, deck, 7);
            int a = Aktiv(p), b = 1 - a;
            Bis(p, a, Kreatur.ManaCost);
            int x = InHand(p, a, Kreatur).InstanceId;
            Ok(p, a, Zug("playCreature", x));
            Ok(p, a, Zug("endMain"));
            Ok(p, a, Angriff());

            var v = Bis(p, a, art: "DeclareAttackersDecision");
            Assert.Equal(new[] { x }, v.Pending.EligibleAttackerIds);
            Assert.Equal("error.attack.duplicate", p.Fuehre(a, Angriff(x, x)));
            Ok(p, a, Angriff(x));
            v = p.Ansicht(a);
            Assert.Contains(v.Events, e => e.Kind == GameEventKind.AttackersDeclared && e.Amount == 1);
            Assert.Contains(v.Events, e => e.Kind == GameEventKind.BlockersDeclared && e.PlayerIndex == b && e.Detail == "noUntapped");
            Assert.Contains(v.Events, e => e.Kind == GameEventKind.PlayerDamaged && e.PlayerIndex == b && e.Amount == Kreatur.Attack);
            Assert.Equal(20 - Kreatur.Attack, v.Opponent.Life);

            for (int i = 0; i < 3; i++)
            {
                Bis(p, b, Kreatur.ManaCost);
                Ok(p, b, Zug("playCreature", InHand(p, b, Kreatur).InstanceId));
            }
            var bs = Sicht(p, b).You.Creatures.Select(k => k.InstanceId).ToArray();
            while (!(v = Bis(p, b, art: "DeclareAttackersDecision")).Pending.EligibleAttackerIds.Contains(bs[2]))
                Ok(p, b, Angriff());
            Ok(p, b, Angriff(bs[2]));
            Ok(p, a, Block());
            Bis(p, a, art: "DeclareAttackersDecision");
            Ok(p, a, Angriff(x));
            var o = Sicht(p, b).Pending;
            Assert.Equal(("DeclareBlockersDecision", "prompt.declareBlockers"), (o.Kind, o.PromptKey));
            Assert.Equal(new[] { x }, o.AttackerIds);
            Assert.Equal(new[] { x }, o.BlockableAttackerIds);
            Assert.DoesNotContain(bs[2], o.EligibleBlockerIds);
            Assert.True(Sicht(p, a).You.Creatures.Single(k => k.InstanceId == x).IsTapped);
            Assert.Equal("error.block.notAnAttacker", p.Fuehre(b, Block((bs[0], bs[0]))));
            Assert.Equal("error.block.notYourCreature", p.Fuehre(b, Block((x, x))));
            Assert.Equal("error.block.blockerTapped", p.Fuehre(b, Block((x, bs[2]))));
            Assert.Equal("error.block.blockerUsedTwice", p.Fuehre(b, Block((x, bs[0]), (x, bs[0]))));
            Assert.Equal("error.block.attackerBlockedTwice", p.Fuehre(b, Block((x, bs[0]), (x, bs[1]))));
            int leben = Sicht(p, b).You.Life;
            Ok(p, b, Block((x, bs[0])));

            var ereignisse = p.Ansicht(a).Events;
            Assert.Contains(ereignisse, e => e.Kind == GameEventKind.BlockersDeclared && e.Amount == 1 && e.PlayerIndex == b);
            Assert.Contains(ereignisse, e => e.Kind == GameEventKind.CreatureDamaged && e.InstanceId == bs[0] && e.SourceInstanceId == x && e.Amount == Kreatur.Attack);
            Assert.Contains(ereignisse, e => e.Kind == GameEventKind.CreatureDamaged && e.InstanceId == x && e.SourceInstanceId == bs[0]);
            bool tot = Kreatur.Attack >= Kreatur.Health;
            Assert.Equal(tot ? new[] { x, bs[0] } : new int[0],
                ereignisse.Where(e => e.Kind == GameEventKind.CreatureDied).Select(e => e.InstanceId).OrderBy(id => id != x));
            v = Sicht(p, a);
            Assert.Equal(leben, v.Opponent.Life);
            Assert.All(v.You.Creatures.Concat(v.Opponent.Creatures), k => Assert.Equal((0, false), (k.Damage, k.IsAttacking)));
        }

        [Fact]
        public void HandlimitAbwerfenUndLeihenAusDemFremdenFriedhof()
        {
            var deck = Deck((Kreatur, 30));
            var p = Begonnen(deck, deck, 9);
            int a = Aktiv(p), b = 1 - a;
            var o = Bis(p, a, art: "ChooseDecision").Pending;
            Assert.Equal((ChoiceScope.Hand, "prompt.handLimitDiscard", 1, 1, 8), (o.Scope, o.PromptKey, o.Minimum, o.Maximum, o.Options.Count));
            Ok(p, a, Waehle(o.Options[0]));
            Assert.Equal(7, Sicht(p, a).You.Hand.Count);

            var v = p.Ansicht(b);
            var geliehen = v.You.Hand.Single(k => k.Borrowed);
            Assert.Equal(o.Options[0], geliehen.InstanceId);
            Assert.Contains(v.Events, e => e.Kind == GameEventKind.CardBorrowed && e.InstanceId == geliehen.InstanceId);
            Assert.Empty(v.Opponent.Graveyard);
            Ok(p, b, Zug("endMain"));
            Ok(p, b, Angriff());
            Assert.Contains(p.Ansicht(b).Events, e => e.Kind == GameEventKind.CardReturned && e.InstanceId == geliehen.InstanceId);
            Assert.Equal(geliehen.InstanceId, Sicht(p, a).You.Graveyard.First().InstanceId);

            v = Bis(p, b, Kreatur.ManaCost + 1);
            geliehen = v.You.Hand.Single(k => k.Borrowed);
            Ok(p, b, Zug("playCreature", geliehen.InstanceId));
            Assert.Equal(v.You.AvailableMana - Kreatur.ManaCost - 1, Sicht(p, b).You.AvailableMana);
            Assert.Contains(Sicht(p, b).You.Creatures, k => k.InstanceId == geliehen.InstanceId);
        }

        [Fact]
        public void AufgebenUndLeeresDeckBeendenDiePartie()
        {
            var p = Begonnen(Deck((Kreatur, 30)), Deck((Kreatur, 30)), 8);
            Ok(p, 1, Zug("concede"));
            var v = p.Ansicht(0);
            Assert.Equal((true, (int?)0, true), (p.Vorbei, p.Sieger, v.IsOver));
            Assert.Null(v.Pending);
            Assert.Contains(v.Events, e => e.Kind == GameEventKind.GameEnded && e.PlayerIndex == 0);
            Assert.Equal("error.gameOver", p.Fuehre(0, Zug("endMain")));

            p = Begonnen(Deck((Kreatur, 6)), Deck((Kreatur, 6)), 8);
            int a = Aktiv(p);
            for (int n = 0; n < 20 && !p.Vorbei; n++)
                Passe(p);
            Assert.Equal(1 - a, p.Sieger);
            Assert.Equal(0, Sicht(p, a).You.DeckCount);
        }

        [Fact]
        public void UebungsgegnerBehaeltSpieltGreiftAnUndBlocktNicht()
        {
            var deck = Deck((Kreatur, 30));
            var p = Neu(deck, deck, 10, uebung: true);
            Assert.Equal(Neu(deck, deck, 10).Ansicht(1).You.Hand.Select(k => k.InstanceId), Sicht(p, 1).You.Hand.Select(k => k.InstanceId));
            Assert.False(p.IstDran(1));
            bool angegriffen = false;
            for (int n = 0; n < 500 && !p.Vorbei; n++)
            {
                var v = Sicht(p, 0);
                var o = v.Pending;
                var k = v.You.Hand.FirstOrDefault(h => h.CardId == Kreatur.Id);
                switch (o.Kind)
                {
                    case "MainPhaseDecision" when v.You.Creatures.Count == 0 && k != null && v.You.AvailableMana >= Kreatur.ManaCost:
                        Ok(p, 0, Zug("playCreature", k.InstanceId));
                        break;
                    case "DeclareAttackersDecision" when !angegriffen && o.EligibleAttackerIds.Count > 0:
                        Ok(p, 0, Angriff(o.EligibleAttackerIds.ToArray()));
                        angegriffen = true;
                        break;
                    case "DeclareBlockersDecision":
                        Assert.Equal(v.Opponent.Creatures.Where(c => !c.HasSummoningSickness).Select(c => c.InstanceId), o.AttackerIds);
                        Ok(p, 0, Block());
                        break;
                    default:
                        Passe(p);
                        break;
                }
            }
            var ereignisse = p.Ansicht(0).Events;
            Assert.Equal((true, (int?)1), (p.Vorbei, p.Sieger));
            Assert.True(Sicht(p, 0).You.Life <= 0);
            Assert.Contains(ereignisse, e => e.Kind == GameEventKind.BlockersDeclared && e.PlayerIndex == 1 && e.Detail == null && e.Amount == 0);
            Assert.Contains(ereignisse, e => e.Kind == GameEventKind.PlayerDamaged && e.PlayerIndex == 1);
            Assert.Contains(ereignisse, e => e.Kind == GameEventKind.CreaturePlayed && e.PlayerIndex == 1);
        }
    }
}
