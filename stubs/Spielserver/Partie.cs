// Stand-in of the game server: one match between two sides, plain and predictable, not the real rules.
using System;
using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;
using Galsanix.Engine.Actions;
using Galsanix.Engine.Rules;
using Galsanix.Engine.State;
using Galsanix.Protocol.Messages;
using Galsanix.Protocol.Views;

namespace Galsanix.Spielserver
{
    /// <summary>
    /// One match: two decks shuffled under a seed, life 20, hands of 5, turns with mana, draws,
    /// high runes, borrowing, spells in three forms, shards, combat and the hand limit. Each side
    /// sends actions through <see cref="Fuehre"/> and reads its own view through <see cref="Ansicht"/>.
    /// With <c>uebung</c> side 1 is the practice opponent and plays at once after each step.
    /// </summary>
    public sealed class Partie
    {
        private static readonly string[] Hauptzuege = { "playCreature", "castSpell", "placeShard", "layManaStone", "forge", "endMain" };

        private readonly Random _zufall;
        private readonly Seite[] _seiten = new Seite[2];
        private readonly List<EventView> _ereignisse = new List<EventView>();
        private readonly int[] _gelesen = new int[2];
        private readonly Entscheidung[] _mulligan = new Entscheidung[2];
        private readonly bool _uebung;
        private readonly int _erster;
        private Entscheidung _offen;
        private int _naechsteId = 1;
        private int _aktiv;
        private int _runde;

        /// <summary>Deals both hands and opens a MulliganDecision for each side.</summary>
        public Partie(string[] namen, string[] meister, IList<string>[] decks, int seed, bool uebung = false)
        {
            _zufall = new Random(seed);
            _uebung = uebung;
            for (int i = 0; i < 2; i++)
            {
                var s = new Seite { Name = namen[i], Meister = meister[i] };
                s.Deck = decks[i].Select(id => new Karte { Id = _naechsteId++, KartenId = id }).ToList();
                Mische(s.Deck);
                s.Hand.AddRange(Ziehe(s.Deck, 5));
                _seiten[i] = s;
                _mulligan[i] = new Entscheidung { Art = "MulliganDecision", Seite = i, Prompt = "prompt.mulligan" };
            }
            _erster = _aktiv = _zufall.Next(2);
            SpieleUebung();
        }

        /// <summary>The side's hand, then its deck from the top: the shuffle a seed gives (tests choose seeds by it).</summary>
        internal List<string> Reihenfolge(int seite) =>
            _seiten[seite].Hand.Concat(_seiten[seite].Deck).Select(k => k.KartenId).ToList();

        /// <summary>The side that begins.</summary>
        internal int Erster => _erster;

        /// <summary>Called before each step of the practice opponent, so each accepted step can send its view.</summary>
        public Action VorUebungsschritt;

        /// <summary>True once the match is over.</summary>
        public bool Vorbei { get; private set; }

        /// <summary>The winner's side, once the match is over.</summary>
        public int? Sieger { get; private set; }

        /// <summary>Whether the side must answer the open decision.</summary>
        public bool IstDran(int seite) => OffenFuer(seite) != null;

        /// <summary>
        /// Carries out one action of the side. Returns null when accepted, else the Texte key of
        /// the rejection. In a practice match the opponent then plays until it is the player's turn.
        /// </summary>
        public string Fuehre(int seite, ActionMessage aktion)
        {
            string fehler = FuehreAus(seite, aktion);
            if (fehler == null)
                SpieleUebung();
            return fehler;
        }

        /// <summary>
        /// The side's view: its hand, the opponent's hand count only, the open decision and the
        /// events since the side's last view (with <paramref name="mitEreignissen"/>).
        /// </summary>
        public GameView Ansicht(int seite, bool mitEreignissen = true)
        {
            var offen = OffenFuer(seite) ?? (_offen ?? _mulligan[1 - seite]);
            var ansicht = new GameView
            {
                ViewerIndex = seite,
                ActivePlayerIndex = _aktiv,
                RoundCounter = _runde,
                IsOver = Vorbei,
                You = Spielersicht(seite, true),
                Opponent = Spielersicht(1 - seite, false),
                Pending = Vorbei || offen == null ? null : offen.Sicht(offen.Seite == seite),
                Events = new List<EventView>()
            };
            if (!mitEreignissen)
                return ansicht;
            foreach (var e in _ereignisse.Skip(_gelesen[seite]))
            {
                // An opponent's draw shows neither the card nor its id.
                bool verdeckt = e.Kind == GameEventKind.CardDrawn && e.PlayerIndex != seite;
                ansicht.Events.Add(verdeckt ? new EventView { Kind = e.Kind, PlayerIndex = e.PlayerIndex } : e);
            }
            _gelesen[seite] = _ereignisse.Count;
            return ansicht;
        }

        #region Aktionen

        private string FuehreAus(int seite, ActionMessage a)
        {
            if (Vorbei)
                return "error.gameOver";
            if (a == null || a.Kind == null)
                return "error.noPendingDecision";
            if (a.Kind == "concede")
            {
                Ende(1 - seite);
                return null;
            }
            var e = OffenFuer(seite);
            if (e == null)
                return (_offen ?? _mulligan[1 - seite]) != null ? "error.notYourDecision" : "error.noPendingDecision";
            bool haupt = Hauptzuege.Contains(a.Kind);
            string erwartet = haupt ? "MainPhaseDecision" : a.Kind switch
            {
                "mulligan" => "MulliganDecision",
                "nourish" => "NourishDecision",
                "choose" => "ChooseDecision",
                "orderCards" => "OrderCardsDecision",
                "declareAttackers" => "DeclareAttackersDecision",
                "declareBlockers" => "DeclareBlockersDecision",
                _ => null
            };
            if (e.Art != erwartet)
                return haupt ? "error.notAMainPhaseAction" : "error.noPendingDecision";

            var s = _seiten[seite];
            switch (a.Kind)
            {
                case "mulligan": return Mulligan(seite, a.Take);
                case "nourish": return Naehre(s, e, a);
                case "choose": return Waehle(e, a.ChosenIds ?? new List<int>());
                case "orderCards": return Ordne(s, e, a.TopOrder ?? new List<int>(), a.UnderDeck ?? new List<int>());
                case "declareAttackers": return GreifeAn(s, a.AttackerIds ?? new List<int>());
                case "declareBlockers": return Blocke(a.Blocks ?? new List<BlockMessage>());
                case "endMain":
                    _offen = new Entscheidung
                    {
                        Art = "DeclareAttackersDecision", Seite = seite, Prompt = "prompt.declareAttackers",
                        Angreifer = s.Kreaturen.Where(k => !k.Getappt && !k.Krank).Select(k => k.Id).ToList()
                    };
                    return null;
                case "forge": return Schmiede(seite, s, a);
            }

            // Playing a card from the hand: creature, spell or shard.
            var karte = s.Hand.FirstOrDefault(k => k.Id == a.CardId);
            if (karte == null)
                return "error.cardNotInHand";
            BundledCards.Database.TryGet(karte.KartenId, out var def);
            int zuschlag = karte.Geliehen ? 1 : 0;
            switch (a.Kind)
            {
                case "playCreature":
                {
                    if (!(def is CreatureDefinition kreatur))
                        return "error.notACreature";
                    if (!Zahle(s, kreatur.ManaCost + zuschlag))
                        return "error.notEnoughMana";
                    s.Hand.Remove(karte);
                    s.Kreaturen.Add(new Kreatur { Id = karte.Id, KartenId = karte.KartenId, Angriff = kreatur.Attack, Leben = kreatur.Health, Krank = true });
                    Melde(GameEventKind.CreaturePlayed, seite, karte.KartenId, karte.Id);
                    return null;
                }
                case "castSpell":
                {
                    if (!(def is SpellDefinition zauber))
                        return "error.notASpell";
                    if (!Enum.TryParse<InvocationForm>(a.Form, true, out var form))
                        return "error.notASpell";
                    if (!Zahle(s, zauber[form].ManaCost + zuschlag))
                        return "error.notEnoughMana";
                    s.Hand.Remove(karte);
                    Melde(GameEventKind.SpellCast, seite, karte.KartenId, karte.Id);
                    Wirke(seite, karte, form);
                    return null;
                }
                case "placeShard":
                {
                    if (!(def is ShardDefinition splitter))
                        return "error.notAShard";
                    Kreatur ziel = null;
                    if (a.AttachTo != 0)
                    {
                        if (!ShardRules.IsAttachable(karte.KartenId))
                            return "error.shard.notAttachable";
                        ziel = s.Kreaturen.FirstOrDefault(k => k.Id == a.AttachTo);
                        if (ziel == null)
                            return "error.shard.attachTargetNotYours";
                    }
                    if (!Zahle(s, splitter.ManaCost + zuschlag))
                        return "error.notEnoughMana";
                    s.Hand.Remove(karte);
                    karte.Geliehen = false;
                    s.Splitter.Add(karte);
                    if (ziel != null)
                    {
                        ziel.Angriff++;
                        ziel.Splitter.Add(karte.Id);
                    }
                    Melde(GameEventKind.ShardPlaced, seite, karte.KartenId, karte.Id);
                    return null;
                }
                default: // layManaStone
                {
                    if (!(def is ShardDefinition))
                        return "error.manaStone.notAShard";
                    if (s.SteinGelegt)
                        return "error.manaStone.alreadyLaidThisTurn";
                    if (s.Steine >= 3)
                        return "error.manaStone.limitReached";
                    s.Hand.Remove(karte);
                    s.Steine++;
                    s.Mana++;
                    s.SteinGelegt = true;
                    Melde(GameEventKind.ManaStoneLaid, seite, karte.KartenId, karte.Id, menge: s.Steine);
                    return null;
                }
            }
        }

        private string Mulligan(int seite, bool neu)
        {
            var s = _seiten[seite];
            if (neu)
            {
                s.Deck.AddRange(s.Hand);
                s.Hand.Clear();
                Mische(s.Deck);
                s.Hand.AddRange(Ziehe(s.Deck, 5));
            }
            _mulligan[seite] = null;
            if (_mulligan[1 - seite] == null)
                BeginneZug();
            return null;
        }

        private string Naehre(Seite s, Entscheidung e, ActionMessage a)
        {
            if (!Enum.TryParse<Rune>(a.Rune, out var rune) || !e.Runen.Contains(rune))
                return "error.nourish.runeNotActive";
            if (a.Pay)
            {
                if (!Zahle(s, 1))
                    return "error.notEnoughMana";
                s.Genaehrt.Add(rune);
            }
            else
            {
                s.Runen.Remove(rune);
                Melde(GameEventKind.RuneFaded, e.Seite, BundledCards.Database.HighRuneOf(rune)?.Id);
            }
            e.Runen.Remove(rune);
            if (e.Runen.Count == 0)
                Hauptphase();
            return null;
        }

        private string Schmiede(int seite, Seite s, ActionMessage a)
        {
            var ids = a.ShardIds ?? new List<int>();
            if (!Enum.TryParse<Rune>(a.Rune, out var rune) || ids.Count != 3)
                return "error.forge.needThreeShards";
            if (s.Runen.Contains(rune))
                return "error.forge.runeAlreadyActive";
            if (ids.Distinct().Count() != 3)
                return "error.forge.duplicateShard";
            var splitter = ids.Select(id => s.Splitter.FirstOrDefault(k => k.Id == id)).ToList();
            if (splitter.Contains(null))
                return "error.forge.shardNotYours";
            if (splitter.Any(k => RuneVon(k.KartenId) != rune))
                return "error.forge.wrongRune";
            if (!Zahle(s, 2))
                return "error.notEnoughMana";
            // The three shards are used up: to the graveyard, off any creature they were on.
            foreach (var sp in splitter)
            {
                s.Splitter.Remove(sp);
                s.Friedhof.Add(sp);
                foreach (var k in s.Kreaturen.Where(k => k.Splitter.Remove(sp.Id)))
                    k.Angriff--;
            }
            s.Runen.Add(rune);
            Melde(GameEventKind.RuneForged, seite, BundledCards.Database.HighRuneOf(rune)?.Id);
            return null;
        }

        private string Waehle(Entscheidung e, List<int> ids)
        {
            if (ids.Count < e.Min)
                return "error.choice.tooFew";
            if (e.Max > 0 && ids.Count > e.Max)
                return "error.choice.tooMany";
            if (ids.Any(id => !e.Optionen.Contains(id)))
                return "error.choice.notAnOption";
            if (ids.Distinct().Count() != ids.Count)
                return "error.choice.duplicate";
            _offen = null;
            e.Danach(ids);
            return null;
        }

        private string Ordne(Seite s, Entscheidung e, List<int> oben, List<int> unten)
        {
            var alle = oben.Concat(unten).ToList();
            if (!e.UnterDeck && unten.Count > 0 || alle.Any(id => !e.Gezeigt.Any(k => k.Id == id)))
                return "error.choice.notAnOption";
            if (alle.Distinct().Count() != alle.Count)
                return "error.choice.duplicate";
            if (alle.Count < e.Gezeigt.Count)
                return "error.choice.tooFew";
            s.Deck.InsertRange(0, oben.Select(id => e.Gezeigt.First(k => k.Id == id)));
            s.Deck.AddRange(unten.Select(id => e.Gezeigt.First(k => k.Id == id)));
            _offen = null;
            e.Danach(null);
            return null;
        }

        private string GreifeAn(Seite s, List<int> ids)
        {
            if (ids.Distinct().Count() != ids.Count)
                return "error.attack.duplicate";
            if (ids.Any(id => !_offen.Angreifer.Contains(id)))
                return "error.attack.notEligible";
            var angreifer = s.Kreaturen.Where(k => ids.Contains(k.Id)).ToList();
            foreach (var k in angreifer)
                k.Getappt = k.Greift = true;
            Melde(GameEventKind.AttackersDeclared, _aktiv, menge: angreifer.Count);
            if (angreifer.Count == 0)
            {
                BeendeZug();
                return null;
            }
            var verteidiger = _seiten[1 - _aktiv];
            var blocker = verteidiger.Kreaturen.Where(k => !k.Getappt).Select(k => k.Id).ToList();
            if (blocker.Count == 0)
            {
                Melde(GameEventKind.BlockersDeclared, 1 - _aktiv, detail: "noUntapped");
                Kampf(new List<BlockMessage>());
                return null;
            }
            _offen = new Entscheidung
            {
                Art = "DeclareBlockersDecision", Seite = 1 - _aktiv, Prompt = "prompt.declareBlockers",
                Angreifer = ids, Blocker = blocker
            };
            return null;
        }

        private string Blocke(List<BlockMessage> bloecke)
        {
            var verteidiger = _seiten[1 - _aktiv];
            foreach (var b in bloecke)
            {
                if (!_offen.Angreifer.Contains(b.AttackerId))
                    return "error.block.notAnAttacker";
                var blocker = verteidiger.Kreaturen.FirstOrDefault(k => k.Id == b.BlockerId);
                if (blocker == null)
                    return "error.block.notYourCreature";
                if (blocker.Getappt)
                    return "error.block.blockerTapped";
            }
            if (bloecke.Select(b => b.BlockerId).Distinct().Count() != bloecke.Count)
                return "error.block.blockerUsedTwice";
            if (bloecke.Select(b => b.AttackerId).Distinct().Count() != bloecke.Count)
                return "error.block.attackerBlockedTwice";
            Melde(GameEventKind.BlockersDeclared, 1 - _aktiv, menge: bloecke.Count);
            Kampf(bloecke);
            return null;
        }

        #endregion

        #region Ablauf

        /// <summary>Blocked pairs hit each other, unblocked attackers hit the defender; then the turn ends.</summary>
        private void Kampf(List<BlockMessage> bloecke)
        {
            var angreifer = _seiten[_aktiv];
            var verteidiger = _seiten[1 - _aktiv];
            foreach (var a in angreifer.Kreaturen.Where(k => k.Greift).ToList())
            {
                var block = bloecke.FirstOrDefault(b => b.AttackerId == a.Id);
                if (block == null)
                {
                    verteidiger.Leben -= a.Angriff;
                    Melde(GameEventKind.PlayerDamaged, 1 - _aktiv, menge: a.Angriff);
                    continue;
                }
                var b = verteidiger.Kreaturen.First(k => k.Id == block.BlockerId);
                Schade(b, a.Angriff, a.Id, 1 - _aktiv);
                Schade(a, b.Angriff, b.Id, _aktiv);
            }
            RaeumeAuf();
            if (verteidiger.Leben <= 0)
                Ende(_aktiv);
            else
                BeendeZug();
        }

        private void Schade(Kreatur k, int menge, int quelle, int besitzer)
        {
            k.Schaden += menge;
            Melde(GameEventKind.CreatureDamaged, besitzer, k.KartenId, k.Id, quelle, menge);
        }

        /// <summary>Creatures whose damage reached their health die; their attached shards go with them.</summary>
        private void RaeumeAuf()
        {
            for (int i = 0; i < 2; i++)
            {
                var s = _seiten[i];
                foreach (var k in s.Kreaturen.Where(k => k.Schaden >= k.Leben).ToList())
                {
                    s.Kreaturen.Remove(k);
                    s.Friedhof.Add(new Karte { Id = k.Id, KartenId = k.KartenId });
                    foreach (var sp in s.Splitter.Where(sp => k.Splitter.Contains(sp.Id)).ToList())
                    {
                        s.Splitter.Remove(sp);
                        s.Friedhof.Add(sp);
                    }
                    Melde(GameEventKind.CreatureDied, i, k.KartenId, k.Id);
                }
            }
        }

        /// <summary>Starts the active side's turn: round, mana, untap, draw, madness, borrowing, nourishing.</summary>
        private void BeginneZug()
        {
            var s = _seiten[_aktiv];
            if (_aktiv == _erster)
                _runde++;
            Melde(GameEventKind.TurnStarted, _aktiv, menge: _runde);
            s.Grundmana = Math.Min(_runde, 10);
            s.Mana = s.Grundmana + s.Steine;
            s.SteinGelegt = false;
            s.Genaehrt.Clear();
            foreach (var k in s.Kreaturen)
                k.Getappt = k.Krank = false;
            if (s.Deck.Count == 0)
            {
                Ende(1 - _aktiv);
                return;
            }
            var gezogen = Ziehe(s.Deck, 1)[0];
            s.Hand.Add(gezogen);
            Melde(GameEventKind.CardDrawn, _aktiv, gezogen.KartenId, gezogen.Id);
            int wahnsinn = s.Runen.Count * (s.Runen.Count - 1);
            if (wahnsinn > 0)
            {
                s.Leben -= wahnsinn;
                Melde(GameEventKind.MadnessDamage, _aktiv, menge: wahnsinn);
                if (s.Leben <= 0)
                {
                    Ende(1 - _aktiv);
                    return;
                }
            }
            var fremd = _seiten[1 - _aktiv].Friedhof;
            if (fremd.Count > 0)
            {
                var leihe = fremd[fremd.Count - 1];
                fremd.Remove(leihe);
                leihe.Geliehen = true;
                s.Hand.Add(leihe);
                Melde(GameEventKind.CardBorrowed, _aktiv, leihe.KartenId, leihe.Id);
            }
            if (s.Runen.Count > 0)
                _offen = new Entscheidung { Art = "NourishDecision", Seite = _aktiv, Prompt = "prompt.nourish", Runen = s.Runen.ToList() };
            else
                Hauptphase();
        }

        private void Hauptphase()
        {
            _offen = new Entscheidung { Art = "MainPhaseDecision", Seite = _aktiv, Prompt = "prompt.mainPhase" };
        }

        /// <summary>Attackers stand down, damage heals, borrowed cards go back; over 7 cards the hand is cut first.</summary>
        private void BeendeZug()
        {
            var s = _seiten[_aktiv];
            foreach (var k in _seiten.SelectMany(x => x.Kreaturen))
            {
                k.Greift = false;
                k.Schaden = 0;
            }
            foreach (var leihe in s.Hand.Where(k => k.Geliehen).ToList())
            {
                s.Hand.Remove(leihe);
                leihe.Geliehen = false;
                _seiten[1 - _aktiv].Friedhof.Add(leihe);
                Melde(GameEventKind.CardReturned, _aktiv, leihe.KartenId, leihe.Id);
            }
            if (s.Hand.Count > 7)
            {
                _offen = new Entscheidung
                {
                    Art = "ChooseDecision", Seite = _aktiv, Prompt = "prompt.handLimitDiscard", Bereich = ChoiceScope.Hand,
                    Min = s.Hand.Count - 7, Max = s.Hand.Count - 7, Optionen = s.Hand.Select(k => k.Id).ToList(),
                    Danach = ids =>
                    {
                        foreach (var k in s.Hand.Where(k => ids.Contains(k.Id)).ToList())
                        {
                            s.Hand.Remove(k);
                            s.Friedhof.Add(k);
                        }
                        Weiter();
                    }
                };
                return;
            }
            Weiter();
        }

        private void Weiter()
        {
            _aktiv = 1 - _aktiv;
            BeginneZug();
        }

        private void Ende(int sieger)
        {
            Vorbei = true;
            Sieger = sieger;
            _offen = null;
            _mulligan[0] = _mulligan[1] = null;
            Melde(GameEventKind.GameEnded, sieger);
        }

        #endregion

        #region Zauber

        /// <summary>
        /// Gu: 2 damage to a chosen creature. Ardai: one of the top 3 to the hand, the rest back on
        /// top in the chosen order. Vae: any of the top 3 under the deck, then a card back from the
        /// own graveyard, else an enemy shard destroyed, else an enemy high rune faded.
        /// </summary>
        private void Wirke(int seite, Karte zauber, InvocationForm form)
        {
            var s = _seiten[seite];
            var gegner = _seiten[1 - seite];
            Action fertig = () =>
            {
                s.Friedhof.Add(zauber);
                zauber.Geliehen = false;
                Hauptphase();
            };
            if (form == InvocationForm.Gu)
            {
                var ziele = _seiten.SelectMany(x => x.Kreaturen).Select(k => k.Id).ToList();
                if (ziele.Count == 0)
                {
                    fertig();
                    return;
                }
                _offen = Wahl(seite, zauber, ChoiceScope.Creatures, "prompt.chooseCreature", ziele, ids =>
                {
                    int i = _seiten[0].Kreaturen.Any(k => k.Id == ids[0]) ? 0 : 1;
                    Schade(_seiten[i].Kreaturen.First(k => k.Id == ids[0]), 2, 0, i);
                    RaeumeAuf();
                    fertig();
                });
                return;
            }

            var oben = Ziehe(s.Deck, 3);
            if (form == InvocationForm.Ardai)
            {
                if (oben.Count == 0)
                {
                    fertig();
                    return;
                }
                _offen = Wahl(seite, zauber, ChoiceScope.RevealedCards, "prompt.takeOneFromTop", oben.Select(k => k.Id).ToList(), ids =>
                {
                    var genommen = oben.First(k => k.Id == ids[0]);
                    s.Hand.Add(genommen);
                    oben.Remove(genommen);
                    if (oben.Count < 2)
                    {
                        s.Deck.InsertRange(0, oben);
                        fertig();
                        return;
                    }
                    _offen = new Entscheidung
                    {
                        Art = "OrderCardsDecision", Seite = seite, Prompt = "prompt.orderTopCards", Quelle = zauber.KartenId,
                        Gezeigt = oben, Danach = _ => fertig()
                    };
                });
                _offen.Gezeigt = oben;
                return;
            }

            Action hole = () =>
            {
                var friedhof = s.Friedhof;
                var runen = gegner.Runen.ToList();
                if (friedhof.Count > 0)
                {
                    // One kind of card is offered, creatures first, so the prompt can name it.
                    string art = new[] { "Creature", "Shard", "Spell" }.First(x => friedhof.Any(k => Art(k.KartenId) == x));
                    var optionen = friedhof.Where(k => Art(k.KartenId) == art).Select(k => k.Id).ToList();
                    _offen = Wahl(seite, zauber, ChoiceScope.Graveyard, "prompt.return" + art + "FromGraveyard", optionen, ids =>
                    {
                        var k = friedhof.First(x => x.Id == ids[0]);
                        friedhof.Remove(k);
                        s.Hand.Add(k);
                        fertig();
                    });
                }
                else if (gegner.Splitter.Count > 0)
                {
                    _offen = Wahl(seite, zauber, ChoiceScope.Shards, "prompt.chooseEnemyShard", gegner.Splitter.Select(k => k.Id).ToList(), ids =>
                    {
                        var sp = gegner.Splitter.First(x => x.Id == ids[0]);
                        gegner.Splitter.Remove(sp);
                        gegner.Friedhof.Add(sp);
                        foreach (var k in gegner.Kreaturen.Where(k => k.Splitter.Remove(sp.Id)))
                            k.Angriff--;
                        fertig();
                    });
                }
                else if (runen.Count > 0)
                {
                    _offen = Wahl(seite, zauber, ChoiceScope.Runes, "prompt.chooseEnemyHighRune", runen.Select(r => (int)r).ToList(), ids =>
                    {
                        var rune = (Rune)ids[0];
                        gegner.Runen.Remove(rune);
                        Melde(GameEventKind.RuneFaded, 1 - seite, BundledCards.Database.HighRuneOf(rune)?.Id);
                        fertig();
                    });
                }
                else
                {
                    fertig();
                }
            };
            if (oben.Count == 0)
            {
                hole();
                return;
            }
            _offen = new Entscheidung
            {
                Art = "OrderCardsDecision", Seite = seite, Prompt = "prompt.lookAtTop", Quelle = zauber.KartenId,
                Gezeigt = oben, UnterDeck = true, Danach = _ => hole()
            };
        }

        private static Entscheidung Wahl(int seite, Karte quelle, ChoiceScope bereich, string prompt, List<int> optionen, Action<List<int>> danach)
        {
            return new Entscheidung
            {
                Art = "ChooseDecision", Seite = seite, Prompt = prompt, Quelle = quelle.KartenId, Bereich = bereich,
                Min = 1, Max = 1, Optionen = optionen, Danach = danach
            };
        }

        #endregion

        #region Hilfen

        private Entscheidung OffenFuer(int seite)
        {
            if (_mulligan[0] != null || _mulligan[1] != null)
                return _mulligan[seite];
            return _offen != null && _offen.Seite == seite ? _offen : null;
        }

        private void SpieleUebung()
        {
            for (int n = 0; _uebung && n < 500 && !Vorbei && IstDran(1); n++)
            {
                VorUebungsschritt?.Invoke();
                if (FuehreAus(1, Uebungsgegner.Waehle(Ansicht(1, false))) != null)
                    break;
            }
        }

        private static bool Zahle(Seite s, int kosten)
        {
            if (kosten > s.Mana)
                return false;
            s.Mana -= kosten;
            return true;
        }

        private void Mische(List<Karte> karten)
        {
            for (int i = karten.Count - 1; i > 0; i--)
            {
                int j = _zufall.Next(i + 1);
                (karten[i], karten[j]) = (karten[j], karten[i]);
            }
        }

        private static List<Karte> Ziehe(List<Karte> deck, int anzahl)
        {
            var oben = deck.Take(anzahl).ToList();
            deck.RemoveRange(0, oben.Count);
            return oben;
        }

        private static Rune RuneVon(string kartenId) =>
            BundledCards.Database.TryGet(kartenId, out var d) && d is DeckCardDefinition k ? k.Rune : Rune.Neutral;

        private static string Art(string kartenId)
        {
            BundledCards.Database.TryGet(kartenId, out var d);
            return d is CreatureDefinition ? "Creature" : d is ShardDefinition ? "Shard" : "Spell";
        }

        private void Melde(GameEventKind art, int spieler, string karte = null, int id = 0, int quelle = 0, int menge = 0, string detail = null)
        {
            _ereignisse.Add(new EventView { Kind = art, PlayerIndex = spieler, CardId = karte, InstanceId = id, SourceInstanceId = quelle, Amount = menge, Detail = detail });
        }

        private PlayerView Spielersicht(int i, bool eigen)
        {
            var s = _seiten[i];
            return new PlayerView
            {
                Index = i,
                DisplayName = s.Name,
                RuneMasterId = s.Meister,
                Life = s.Leben,
                AvailableMana = s.Mana,
                BaseManaMax = s.Grundmana,
                ManaStoneCount = s.Steine,
                ManaStoneLaidThisTurn = s.SteinGelegt,
                DeckCount = s.Deck.Count,
                HandCount = s.Hand.Count,
                Hand = eigen ? s.Hand.Select(k => k.Sicht()).ToList() : new List<CardView>(),
                Graveyard = s.Friedhof.Select(k => k.Sicht()).ToList(),
                Shards = s.Splitter.Select(k => k.Sicht()).ToList(),
                Runes = s.Runen.Select(r => new RuneView { Rune = r, NourishedThisPhase = s.Genaehrt.Contains(r) }).ToList(),
                Creatures = s.Kreaturen.Select(k => new CreatureView
                {
                    InstanceId = k.Id, CardId = k.KartenId, OwnerIndex = i, Attack = k.Angriff, Health = k.Leben, Damage = k.Schaden,
                    IsTapped = k.Getappt, IsAttacking = k.Greift, HasSummoningSickness = k.Krank, AttachedShardIds = k.Splitter.ToList()
                }).ToList()
            };
        }

        #endregion

        #region Typen

        private sealed class Karte
        {
            public int Id;
            public string KartenId;
            public bool Geliehen;
            public CardView Sicht() => new CardView { InstanceId = Id, CardId = KartenId, Borrowed = Geliehen };
        }

        private sealed class Kreatur
        {
            public int Id;
            public string KartenId;
            public int Angriff;
            public int Leben;
            public int Schaden;
            public bool Getappt;
            public bool Greift;
            public bool Krank;
            public List<int> Splitter = new List<int>();
        }

        private sealed class Seite
        {
            public string Name;
            public string Meister;
            public int Leben = 20;
            public int Mana;
            public int Grundmana;
            public int Steine;
            public bool SteinGelegt;
            public List<Karte> Deck;
            public List<Karte> Hand = new List<Karte>();
            public List<Karte> Friedhof = new List<Karte>();
            public List<Karte> Splitter = new List<Karte>();
            public List<Kreatur> Kreaturen = new List<Kreatur>();
            public List<Rune> Runen = new List<Rune>();
            public HashSet<Rune> Genaehrt = new HashSet<Rune>();
        }

        private sealed class Entscheidung
        {
            public string Art;
            public int Seite;
            public string Prompt;
            public string Quelle;
            public ChoiceScope? Bereich;
            public int Min;
            public int Max;
            public List<int> Optionen = new List<int>();
            public List<Karte> Gezeigt = new List<Karte>();
            public bool UnterDeck;
            public List<Rune> Runen = new List<Rune>();
            public List<int> Angreifer = new List<int>();
            public List<int> Blocker = new List<int>();
            public Action<List<int>> Danach;

            /// <summary>The decision as the side sees it; revealed cards only for the deciding side.</summary>
            public DecisionView Sicht(bool eigen) => new DecisionView
            {
                Kind = Art, IsYours = eigen, PromptKey = Prompt, SourceCardId = Quelle, Scope = Bereich, Minimum = Min, Maximum = Max,
                Options = Optionen.ToList(), RevealedCards = eigen ? Gezeigt.Select(k => k.Sicht()).ToList() : new List<CardView>(),
                MayPutUnderDeck = UnterDeck, UndecidedRunes = Runen.ToList(),
                EligibleAttackerIds = Art == "DeclareAttackersDecision" ? Angreifer.ToList() : new List<int>(),
                AttackerIds = Art == "DeclareBlockersDecision" ? Angreifer.ToList() : new List<int>(),
                BlockableAttackerIds = Art == "DeclareBlockersDecision" ? Angreifer.ToList() : new List<int>(),
                EligibleBlockerIds = Blocker.ToList()
            };
        }

        #endregion
    }
}
