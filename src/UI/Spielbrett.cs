/*
 * Draws a card-game board in Unity UI Toolkit from the game view the server sends, and turns every
 * click into an action message sent back over a PartieVerbindung. OnEnable builds the scaffold and
 * subscribes to the connection, and Update calls Verarbeite each frame. On a "state" message,
 * BeiNachricht stores the view, ZeichneBrett rebuilds the whole 1920 × 1080 stage, and
 * SammleAnsagen then turns the view's events into toasts, history lines, hit animations and
 * enlarged opponent cards. The player's half-made picks (selection, card order, block pairs, shard
 * to attach) live in fields that survive each rebuild and are emptied by Schicke. The fade sets
 * let pieces such as runes and crystals animate in and out even though every redraw creates them
 * anew.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;
using Galsanix.Cards.Localization;
using Galsanix.Engine.Actions;
using Galsanix.Engine.State;
using Galsanix.Engine.Rules;
using Galsanix.Netzwerk;
using Galsanix.Protocol.Messages;
using Galsanix.Protocol.Views;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Galsanix.UI
{
    /// <summary>
    /// Das Spielbrett. Zeichnet ausschliesslich die vom Server gemeldete Ansicht;
    /// jede Eingabe geht als Aktionsmeldung hinaus.
    /// <para>
    /// <b>Eine feste Bühne.</b> Die Tafel hat eine feste Grösse von
    /// <b>1920 × 1080</b>; alle Stücke liegen in Bühnenpixeln darauf.
    /// </para>
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class Spielbrett : MonoBehaviour
    {
        /// <summary>Die deck, mit der die naechste Partie beginnt. Statische
        /// Merkstelle: die Szene wird ohne Aufruf gestartet.</summary>
        public static long? GewaehltesDeck;

        /// <summary>Gegen den Uebungsgegner.</summary>
        public static bool GegenKi;

        #region Geruest

        /// <summary>
        /// Both sheets are optional; BaueGeruest adds whichever is assigned to the document root,
        /// the base sheet first and this one after it.
        /// </summary>
        [SerializeField] private StyleSheet grundstil;
        [SerializeField] private StyleSheet stil;

        /// <summary>
        /// _wurzel sits under the UIDocument root and holds overlays, previews, the turn banner and
        /// card shows. _inhalt is cleared for every redraw or status page. _buehne is the stage and
        /// is null while a status page is shown, which BaueAnsagen and ErneuereEcke check before
        /// touching it.
        /// </summary>
        private UIDocument _dokument;
        private VisualElement _wurzel;
        private VisualElement _inhalt;
        private VisualElement _buehne;

        private PartieVerbindung _verbindung;
        /// <summary>
        /// Instance IDs the player has picked: attackers, cards in a ChooseDecision, or revealed
        /// cards sent under the deck. Each click redraws the board so its highlight follows this
        /// set, and Schicke empties it after every sent action.
        /// </summary>
        private readonly HashSet<int> _auswahl = new HashSet<int>();
        /// <summary>
        /// Click order of revealed cards when they must be ordered on top of the deck. The position
        /// plus one is shown as a digit on the card, and ObenAufsDeck sends this order first.
        /// </summary>
        private readonly List<int> _reihenfolge = new List<int>();
        /// <summary>
        /// Block pairs, keyed by attacker ID and valued by blocker ID. A key can appear only once,
        /// and PaareZu removes any other entry with the same blocker, so each blocker is also
        /// paired at most once.
        /// </summary>
        private readonly Dictionary<int, int> _bloecke = new Dictionary<int, int>();
        /// <summary>
        /// Instance ID of a shard waiting to be attached to one of the player's creatures. 0 means
        /// no shard is waiting; LassSplitterLos resets it together with the definition.
        /// </summary>
        private int _splitterZumAnlegen;
        private ShardDefinition _splitterDefinition;
        /// <summary>
        /// The two halves of a pending block pair. _blockZiel is an attacker clicked first and
        /// waiting for a blocker; _blockerZiel is a blocker clicked first and waiting for an
        /// attacker. PaareZu clears both once a pair is made.
        /// </summary>
        private int? _blockZiel;
        private int? _blockerZiel;
        /// <summary>
        /// Live toasts, the queue of opponent cards waiting to be shown large, and the queue of
        /// creature hits waiting to be animated. The two queues are played one item at a time by
        /// scheduled chains.
        /// </summary>
        private readonly List<Ansage> _ansagen = new List<Ansage>();
        private readonly Queue<DeckCardDefinition> _grosseKarten = new Queue<DeckCardDefinition>();
        private readonly Queue<Treffer> _treffer = new Queue<Treffer>();
        /// <summary>
        /// Maps creature instance IDs to the field cards of the current drawing. ZeichneBrett
        /// clears it and BaueKreatur refills it, so ZeigeTreffer finds only creatures that are on
        /// the board right now.
        /// </summary>
        private readonly Dictionary<int, VisualElement> _kreaturElemente = new Dictionary<int, VisualElement>();
        private readonly List<Verlaufseintrag> _verlauf = new List<Verlaufseintrag>();
        private bool _verlaufOffen;
        private bool _menueOffen;
        /// <summary>
        /// Active player index from the last state; -1 until the first state arrives. BeiNachricht
        /// compares it with the new value to decide whether to show the turn banner.
        /// </summary>
        private int _amZug = -1;
        /// <summary>
        /// Fade bookkeeping for Blende, keyed by strings from RunenSchluessel and
        /// SplitterSchluessel: keys of pieces shown at the last drawing, and keys of pieces still
        /// fading out.
        /// </summary>
        private readonly HashSet<string> _eingeblendet = new HashSet<string>();
        private readonly HashSet<string> _ausblendend = new HashSet<string>();

        private CardDatabase _karten;
        private CardTextCatalog _texte;
        private GameView _ansicht;
        private bool _beendet;
        private ServerMessage _ende;
        private enum Blendstand { Weg, Neu, Da, Geht }
        private VisualElement _ueberlagerung;
        private VisualElement _zugBanner;
        /// <summary>
        /// Banner timing in milliseconds: it stands for 1100 ms and then fades for 450 ms, so it is
        /// gone 1550 ms after it appears.
        /// </summary>
        private const long ZugBannerStehzeit = 1100;
        private const long ZugBannerAbgang = 450;
        /// <summary>
        /// Realtime-since-startup, in seconds, at which the current turn banner ends. BannerRest
        /// turns it into the milliseconds that hit and card shows wait so they do not play under
        /// the banner.
        /// </summary>
        private float _bannerBis;
        /// <summary>
        /// Localization key of the last rejected action, shown by BaueAbweisung. The next state
        /// message sets it back to null.
        /// </summary>
        private string _abweisung;

        private VisualElement _handVorschau;
        private VisualElement _grosseKarte;
        /// <summary>
        /// Handles of the two scheduled chains: the large-card show and the hit animations. A
        /// non-null handle means that chain is running or about to start, which stops a second
        /// chain from starting in parallel.
        /// </summary>
        private IVisualElementScheduledItem _schauTakt;
        private IVisualElementScheduledItem _takt;
        /// <summary>
        /// Becomes true at the first TurnStarted event. Until then the player's own draws, which
        /// make up the opening hand, are not announced, and a change of active player alone does
        /// not raise the banner.
        /// </summary>
        private bool _rundeBegonnen;

        #endregion

        #region Masse

        /// <summary>
        /// Card width divided by height (2:3). Sizes are computed from a height and then width =
        /// height × this ratio.
        /// </summary>
        private const float KartenSeitenverhaeltnis = 0.6666667f;
        /// <summary>
        /// Overlay card sizing for PasseGrosseKarteAn: at most 62% of the overlay height and at
        /// most 30% of its width. The hover preview takes 42% of the root height.
        /// </summary>
        private const float AnteilDerHoehe = 0.62f;
        private const float AnteilDerBreite = 0.3f;
        private const float AnteilVorschauHoehe = 0.42f;
        /// <summary>
        /// A toast stands for 8000 ms and then fades for 400 ms. BaueAnsagen drops toasts older
        /// than their sum, 8.4 s.
        /// </summary>
        private const long AnsageStehzeit = 8000L;
        private const long AnsageAbgang = 400L;
        private const int AnsagenJeSpalte = 4;
        /// <summary>
        /// A large opponent card normally stays 3500 ms, but never less than 1200 ms once more are
        /// waiting, and at most three wait at a time (see Getaktet and StelleKarteVor).
        /// </summary>
        private const long KartenschauDauer = 3500L;
        private const long KartenschauMinimum = 1200L;
        private const int KartenschauHoechstens = 3;
        private const float AnteilSchauHoehe = 0.4f;
        /// <summary>
        /// Per-hit duration, shortened by Getaktet when hits queue up but never below 420 ms. The
        /// floating damage number lives at least 2500 ms.
        /// </summary>
        private const long TrefferDauer = 1200L;
        private const long TrefferMinimum = 420L;
        private const long SchadenszahlDauer = 2500L;
        /// <summary>
        /// The history keeps at most 15 entries, and the ticker shows the newest three of them.
        /// </summary>
        private const int HoechstensVerlauf = 15;
        private const int TickerZeilen = 3;
        /// <summary>
        /// Stage size in stage pixels; every Setze position on the board is measured on this fixed
        /// surface.
        /// </summary>
        private const float BuehneBreite = 1920f;
        private const float BuehneHoehe = 1080f;
        private const float Kampflinie = 468f;
        private const float ZustandskreisSaum = 0.0547f;
        private const float RandLinks = 62.034f;
        private const float ProfilX = 181.794f;
        private const float ProfilSaumOben = 0.0117f;
        private const float ProfilSaumUnten = 0.0391f;
        private const float RandOben = 50f;
        private const float ProfilGegnerX = 181.794f;
        private const float ProfilGegnerY = 192.52399f;
        private const float ProfilDuX = 181.794f;
        private const float ProfilDuY = 830.812f;
        private const float SplitterGegnerX = 960f;
        private const float SplitterGegnerY = 165f;
        private const float SplitterDuX = 960f;
        private const float SplitterSaumUnten = 0.2758f;
        private const float SplitterDuVonUnten = 220f;
        private const float SplitterDuY = 838.2526f;
        private const float RandRechts = 50f;
        private const float ZustandskreisX = 1760f;
        private const float ZustandskreisY = 488f;
        /// <summary>
        /// A field card is 124 × 186 and normally sits 134 px from its neighbour. In a crowded row
        /// the step shrinks, but never below 42 px.
        /// </summary>
        private const float FeldkarteBreite = 124f;
        private const float FeldkarteHoehe = 186f;
        private const float FeldkarteSchritt = 134f;
        private const float FeldkarteSchrittEng = 42f;
        private const float HandkarteBreite = 142f;
        private const float HandkarteHoehe = 213f;
        private const float SplitterleisteBreite = 290f;
        private const float SplitterleisteHoehe = 97f;
        /// <summary>
        /// Crystal placement inside a shard strip, as fractions of the strip: vertical centre,
        /// height of the visible crystal, and the share of the image the crystal fills. Width
        /// follows the 2:3 ratio.
        /// </summary>
        private const float KristallY = 0.4634f;
        private const float KristallHoehe = 0.4653f;
        private const float SplitterKristallHoehe = 0.88f;
        private const float SplitterMitteX = 0.4985f;
        private const float SplitterMitteY = 0.4725f;
        private const float SplitterVerhaeltnis = 0.6666667f;
        /// <summary>
        /// Milliseconds a piece keeps the Geht state before the scheduled redraw in Blende drops
        /// it.
        /// </summary>
        private const long AusblendDauer = 700L;
        private const float ManaleisteBreite = 260f;
        private const float ManaleisteHoehe = 100f;
        /// <summary>
        /// Mana bar layout as fractions of the bar: stone row height, and left, width, top and
        /// height of the number field. ManaZahlHoch lifts the number by 4 px.
        /// </summary>
        private const float ManasteinAnteilY = 0.475f;
        private const float ManaAbstand = 45f;
        private const float ManaFeldLinks = 0.3f;
        private const float ManaFeldBreite = 0.36f;
        private const float ManaFeldOben = 0.34f;
        private const float ManaFeldHoehe = 0.335f;
        private const float ManaZahlHoch = 4f;
        /// <summary>
        /// The profile frame is 240 × 360. The Oeffnung values are fractions of that size for the
        /// portrait opening, and its centre is the point that BaueProfil places on the given
        /// coordinates.
        /// </summary>
        private const float ProfilBreite = 240f;
        private const float ProfilHoehe = 360f;
        private const float OeffnungLinks = 0.1172f;
        private const float OeffnungBreite = 0.7637f;
        private const float OeffnungOben = 0.1439f;
        private const float OeffnungHoehe = 0.5273f;
        private const float OeffnungMitteX = 0.499f;
        private const float OeffnungMitteY = 0.4076f;
        /// <summary>
        /// Life circle and name band positions, as fractions of the profile size. The band text is
        /// lifted 9 px.
        /// </summary>
        private const float LebenX = 0.49f;
        private const float LebenY = 0.707f;
        private const float LebenD = 0.2109f;
        private const float BandX = 0.499f;
        private const float BandY = 0.8845f;
        private const float BandBreite = 0.784f;
        private const float BandHoehe = 0.1133f;
        private const float BandTextHoch = 9f;
        /// <summary>
        /// Madness marker position and circle size, as fractions of the profile size.
        /// RuneRingAnteil and WahnsinnRingAnteil are the share of their image taken by the ring, so
        /// the image is scaled up to make the ring match the circle.
        /// </summary>
        private const float WahnsinnX = 0.8213f;
        private const float WahnsinnY = 0.6868f;
        private const float WahnsinnD = 0.2129f;
        private const float WahnsinnHoch = 10f;
        private const float RuneRingAnteil = 0.73f;
        private const float RuneRingMitteY = 0.48f;
        private const float WahnsinnRingAnteil = 0.66f;
        private const float WahnsinnRingMitteY = 0.447f;
        private const float ZustandskreisGroesse = 220f;
        private const float StapelBreite = 86f;
        private const float StapelHoehe = 115f;
        private const float ReiheBreite = 1100f;
        private const float TickerLinks = 90f;
        private const float TickerOben = 516f;
        private const float TickerBreite = 315f;
        private const float TickerHoehe = 56f;
        private const float AnsageBreite = 490f;
        private const float AnsageSpaltenHoehe = 165f;
        private const float AnsageObenX = 1130f;
        private const float AnsageObenY = 80f;
        private const float AnsageUntenX = 1130f;
        private const float AnsageUntenY = 755f;
        private const float HandkarteSchritt = 118f;
        private const float HandZahlBreite = 170f;
        private const float HandZahlHoehe = 26f;
        private const float HandZahlAbstand = 20f;
        private const float ReiheDuVonUnten = 330f;
        private const float ReiheGegnerVonOben = 212f;

        /// <summary>
        /// Order of the five crystal slots in a shard strip; index i pairs with KristallX[i].
        /// </summary>
        private static readonly Rune[] LeistenRunen = { Rune.Fire, Rune.Aether, Rune.Air, Rune.Earth, Rune.Water };
        /// <summary>
        /// Horizontal crystal centres as fractions of the strip width, one per entry of
        /// LeistenRunen.
        /// </summary>
        private static readonly float[] KristallX = { 0.16f, 0.3331f, 0.4988f, 0.6578f, 0.8387f };
        /// <summary>
        /// Only three stone slots exist, so BaueManaleiste draws at most three stones whatever the
        /// count.
        /// </summary>
        private static readonly float[] ManasteinAnteilX = { 0.7f, 0.7753f, 0.8581f };
        /// <summary>
        /// Rune circle centres and diameters on the profile frame, paired by index with
        /// RuneNames.All; X and D are fractions of the width, Y of the height.
        /// </summary>
        private static readonly float[] RunenkreisX = { 0.0796f, 0.2061f, 0.4993f, 0.7908f, 0.9178f };
        private static readonly float[] RunenkreisY = { 0.2921f, 0.1405f, 0.0738f, 0.1405f, 0.292f };
        private static readonly float[] RunenkreisD = { 0.1318f, 0.1523f, 0.1587f, 0.1538f, 0.1323f };
        /// <summary>
        /// Glow layers for Wahlband: each entry is an outward offset in pixels, paired with the
        /// opacity of that layer.
        /// </summary>
        private static readonly float[] SchimmerStufen = { 4f, 9f, 15f, 22f, 30f };
        private static readonly float[] SchimmerDeckkraft = { 1f, 0.62f, 0.4f, 0.24f, 0.13f };

        #endregion

        #region Schalter

        /// <summary>
        /// The decision the server waits for, or null when there is no view or nothing is pending.
        /// </summary>
        private DecisionView Offen => _ansicht?.Pending;
        private bool IchBinDran => Offen is { IsYours: true };
        /// <summary>
        /// True only when the pending decision has this kind and belongs to the viewer; null-safe
        /// through Offen.
        /// </summary>
        private bool Ist(string art) => Offen?.Kind == art && IchBinDran;
        /// <summary>
        /// The viewer is the active player and has been given the main-phase decision; this gates
        /// the playable highlight and the play buttons on hand cards.
        /// </summary>
        private bool MeineHauptphase => _ansicht != null
            && _ansicht.ActivePlayerIndex == _ansicht.ViewerIndex
            && Ist("MainPhaseDecision");

        /// <summary>
        /// Leaves attach mode. Both fields are reset because BaueEntscheidung enters the attach
        /// panel only when the ID is non-zero and the definition is set.
        /// </summary>
        private void LassSplitterLos()
        {
            _splitterZumAnlegen = 0;
            _splitterDefinition = null;
        }

        /// <summary>
        /// Pairs an attacker with a blocker. Example: with {5→9}, pairing 7 with 9 first removes
        /// 5→9, then sets 7→9. A new blocker for attacker 7 simply overwrites the old one. The
        /// ToList copy is needed because removing from a dictionary while enumerating it throws.
        /// </summary>
        private void PaareZu(int angreifer, int blocker)
        {
            foreach (var alt in _bloecke.Where(p => p.Value == blocker).ToList())
                _bloecke.Remove(alt.Key);
            _bloecke[angreifer] = blocker;
            _blockZiel = null;
            _blockerZiel = null;
        }

        /// <summary>Schickt die Aktion als Meldung hinaus und leert die Auswahl.</summary>
        private void Schicke(ActionMessage aktion)
        {
            _auswahl.Clear();
            _reihenfolge.Clear();
            _bloecke.Clear();
            _blockZiel = null;
            _blockerZiel = null;
            _verbindung?.SendeAktion(aktion);
        }

        #endregion

        #region Entscheidungen

        /// <summary>
        /// Builds the panel shown while a shard waits for a target. Clicking one of the player's
        /// own creatures (handled in RuesteKreatur) sends the attach. This panel offers placing the
        /// shard without a target, or cancelling, which only leaves attach mode and redraws.
        /// </summary>
        private void BaueAnlegeleiste(VisualElement leiste)
        {
            leiste.AddToClassList("entscheidung--wahl");
            leiste.pickingMode = PickingMode.Ignore;
            var kasten = new VisualElement();
            kasten.AddToClassList("entscheidung-kasten");
            leiste.Add(kasten);
            kasten.Add(Quellkarte(_splitterDefinition.Id));
            var spalte = new VisualElement();
            spalte.AddToClassList("entscheidung-spalte");
            kasten.Add(spalte);
            var text = new Label(Texte.Hole("ui.shardAttachAsk"));
            text.AddToClassList("entscheidung-text");
            spalte.Add(text);
            var knoepfe = new VisualElement();
            knoepfe.AddToClassList("entscheidung-knoepfe");
            spalte.Add(knoepfe);
            knoepfe.Add(Knopf("ui.shardPlaceBare", () =>
            {
                // The ID is copied before LassSplitterLos sets the field to 0; otherwise the
                // message would carry 0.
                int splitter = _splitterZumAnlegen;
                LassSplitterLos();
                Schicke(new ActionMessage { Kind = "placeShard", CardId = splitter });
            }));
            knoepfe.Add(Knopf("ui.cancel", () =>
            {
                LassSplitterLos();
                ZeichneBrett();
            }));
        }

        /// <summary>
        /// A small picture of the card that caused a decision; it ignores clicks so they fall
        /// through to the panel. Without a texture it stays an empty styled box.
        /// </summary>
        private VisualElement Quellkarte(string kartenId)
        {
            var karte = new VisualElement();
            karte.AddToClassList("quellkarte");
            karte.pickingMode = PickingMode.Ignore;
            var bild = KartenBild(kartenId);
            if (bild != null)
                karte.style.backgroundImage = new StyleBackground(bild);
            return karte;
        }

        /// <summary>
        /// Builds the decision panel for the pending decision. Attach mode takes precedence over
        /// any decision. When nothing is pending for the viewer, or it is the main phase (played
        /// through hand clicks and the state circle), the panel is an empty "still" box.
        /// </summary>
        private VisualElement BaueEntscheidung()
        {
            var leiste = new VisualElement();
            leiste.AddToClassList("entscheidung");
            if (_splitterZumAnlegen != 0 && _splitterDefinition != null)
            {
                BaueAnlegeleiste(leiste);
                return leiste;
            }

            var warten = Offen;
            if (warten == null || !warten.IsYours || warten.Kind == "MainPhaseDecision")
            {
                leiste.AddToClassList("entscheidung--still");
                return leiste;
            }

            // The style is chosen by kind. Attacker and blocker declarations get a band whose box
            // ignores clicks, so the creatures under it stay clickable. A creature choice gets the
            // wahl style, and every other decision gets the table style.
            bool wahl = warten.Kind == "ChooseDecision" && warten.Scope == ChoiceScope.Creatures;
            bool band = warten.Kind == "DeclareAttackersDecision" || warten.Kind == "DeclareBlockersDecision";
            leiste.AddToClassList(band ? "entscheidung--band" : wahl ? "entscheidung--wahl" : "entscheidung--tafel");
            leiste.pickingMode = PickingMode.Ignore;

            var kasten = new VisualElement();
            kasten.AddToClassList("entscheidung-kasten");
            if (band)
                kasten.pickingMode = PickingMode.Ignore;
            leiste.Add(kasten);

            // Only a creature choice with a source card shows that card. It then puts text and
            // buttons in a separate column beside it; otherwise they go straight into the box.
            bool mitQuelle = wahl && !string.IsNullOrEmpty(warten.SourceCardId);
            if (mitQuelle)
                kasten.Add(Quellkarte(warten.SourceCardId));
            var spalte = kasten;
            if (mitQuelle)
            {
                spalte = new VisualElement();
                spalte.AddToClassList("entscheidung-spalte");
                kasten.Add(spalte);
            }

            var text = new Label(Texte.Hole(warten.PromptKey));
            text.AddToClassList("entscheidung-text");
            spalte.Add(text);
            var knoepfe = new VisualElement();
            knoepfe.AddToClassList("entscheidung-knoepfe");
            spalte.Add(knoepfe);

            switch (warten.Kind)
            {
                case "MulliganDecision":
                    knoepfe.Add(Knopf("ui.mulliganKeep", () => Schicke(new ActionMessage { Kind = "mulligan", Take = false })));
                    knoepfe.Add(Knopf("ui.mulliganTake", () => Schicke(new ActionMessage { Kind = "mulligan", Take = true })));
                    break;

                case "NourishDecision":
                    // Two buttons per rune still undecided, pay or let it go. Each lambda captures
                    // the rune of its own iteration, so each button sends its own rune.
                    foreach (var rune in warten.UndecidedRunes)
                    {
                        knoepfe.Add(Knopf(Texte.Hole("ui.nourishPay", Texte.Hole("ui.rune." + rune)),
                            () => Schicke(new ActionMessage { Kind = "nourish", Rune = rune.ToString(), Pay = true })));
                        knoepfe.Add(Knopf(Texte.Hole("ui.nourishLet", Texte.Hole("ui.rune." + rune)),
                            () => Schicke(new ActionMessage { Kind = "nourish", Rune = rune.ToString(), Pay = false })));
                    }
                    break;

                case "DeclareAttackersDecision":
                {
                    bool kannAngreifen = warten.EligibleAttackerIds.Count > 0;
                    if (kannAngreifen)
                        knoepfe.Add(Hinweis("ui.attackHitsPlayer"));
                    // Sums the Attack of the viewer's creatures that are picked. Example: picks
                    // with attacks 3 and 4 show count 2 and strength 7. The choice is confirmed
                    // through the state circle, not here.
                    int wucht = _ansicht.You.Creatures.Where(k => _auswahl.Contains(k.InstanceId)).Sum(k => k.Attack);
                    knoepfe.Add(Hinweis(kannAngreifen
                        ? Texte.Hole("ui.attackersChosen", _auswahl.Count, wucht)
                        : Texte.Hole("ui.noAttackers")));
                    break;
                }

                case "DeclareBlockersDecision":
                {
                    bool kannBlocken = warten.EligibleBlockerIds.Count > 0;
                    if (kannBlocken)
                        knoepfe.Add(Hinweis("ui.blockHint"));
                    knoepfe.Add(Hinweis(kannBlocken
                        ? Texte.Hole("ui.blocksChosen", _bloecke.Count)
                        : Texte.Hole("ui.noBlockers")));
                    break;
                }

                case "ChooseDecision":
                {
                    // Confirm stays disabled until at least Minimum options are picked. Revealed
                    // cards are shown as a card row, and scopes ordered from Hand to Runes get a
                    // list of named buttons. Any other scope adds nothing more here.
                    knoepfe.Add(Hinweis(Texte.Hole("ui.chooseCount", _auswahl.Count, warten.Minimum, warten.Maximum)));
                    var bestaetigen = Knopf("ui.confirm", () => Schicke(new ActionMessage { Kind = "choose", ChosenIds = _auswahl.ToList() }));
                    bestaetigen.SetEnabled(_auswahl.Count >= warten.Minimum);
                    knoepfe.Add(bestaetigen);
                    if (warten.Scope == ChoiceScope.RevealedCards)
                        knoepfe.Add(BaueGezeigteKarten(warten));
                    else if (warten.Scope >= ChoiceScope.Hand && warten.Scope <= ChoiceScope.Runes)
                        knoepfe.Add(BaueAuswahlListe(warten));
                    break;
                }

                case "OrderCardsDecision":
                    knoepfe.Add(BaueGezeigteKarten(warten));
                    knoepfe.Add(Hinweis(Texte.Hole(warten.MayPutUnderDeck ? "ui.pickUnderDeck" : "ui.pickOrder")));
                    // Sends the top order from ObenAufsDeck and, when the decision allows it, the
                    // picked revealed cards as the under-deck list, kept in their revealed order.
                    knoepfe.Add(Knopf("ui.confirm", () => Schicke(new ActionMessage
                    {
                        Kind = "orderCards",
                        TopOrder = ObenAufsDeck(warten),
                        UnderDeck = warten.MayPutUnderDeck
                            ? warten.RevealedCards.Select(k => k.InstanceId).Where(id => _auswahl.Contains(id)).ToList()
                            : new List<int>()
                    })));
                    break;
            }
            return leiste;
        }

        /// <summary>
        /// Builds the top corner: a gear that toggles the menu, a skip button while a show runs,
        /// and, when open, the menu. Each menu item closes the menu and redraws before it opens its
        /// dialog, because ZeichneBrett closes any open overlay through SchliesseVorschau.
        /// </summary>
        private VisualElement BaueEcke()
        {
            var ecke = new VisualElement();
            ecke.AddToClassList("ecke-oben");
            var zahnrad = new Button(() =>
            {
                _menueOffen = !_menueOffen;
                ZeichneBrett();
            }) { text = "⚙" };
            zahnrad.AddToClassList("zahnrad");
            zahnrad.tooltip = Texte.Hole("ui.boardMenu");
            ecke.Add(zahnrad);

            if (VorfuehrungLaeuft)
            {
                var weiter = new Button(UeberspringeVorfuehrung) { text = "»" };
                weiter.AddToClassList("zahnrad");
                weiter.AddToClassList("ueberspringen");
                weiter.tooltip = Texte.Hole("ui.skipShow");
                ecke.Add(weiter);
            }

            if (!_menueOffen)
                return ecke;

            var menue = new VisualElement();
            menue.AddToClassList("eckmenue");
            ecke.Add(menue);
            menue.Add(Knopf("ui.settings", () =>
            {
                _menueOffen = false;
                ZeichneBrett();
                ZeigeEinstellungen();
            }));
            var aufgeben = Knopf("ui.concede", () =>
            {
                _menueOffen = false;
                ZeichneBrett();
                FrageNachAufgabe();
            });
            aufgeben.AddToClassList("knopf-gefahr");
            menue.Add(aufgeben);
            return ecke;
        }

        /// <summary>
        /// Builds the corner again, so its skip button follows the show: there once a batch is
        /// queued after the board was drawn, gone when the chain has run out.
        /// </summary>
        private void ErneuereEcke()
        {
            if (_buehne == null)
                return;
            // Every existing corner is found by its class and removed, because no reference to it
            // is kept; this way only one corner is ever on the stage.
            foreach (var alt in _buehne.Query<VisualElement>(className: "ecke-oben").ToList())
                alt.RemoveFromHierarchy();
            _buehne.Add(BaueEcke());
        }

        private void ZeigeEinstellungen()
        {
            // The glow and ticker switches redraw the board at once when one is shown, and the
            // redraw's closed panel is opened again; the other settings take effect without a
            // redraw.
            ZeigeUeberlagerung(Texte.Hole("ui.settings"), kasten =>
            {
                // Volume sliders run from 0 to 1, and each change is written to Einstellungen at
                // once.
                void Regler(string schluessel, float wert, Action<float> setze)
                {
                    var regler = new Slider(Texte.Hole(schluessel), 0f, 1f) { value = wert, showInputField = true };
                    regler.AddToClassList("zeile");
                    regler.RegisterValueChangedCallback(e => setze(e.newValue));
                    kasten.Add(regler);
                }

                void Schalter(string schluessel, bool wert, Action<bool> setze)
                {
                    var schalter = new Toggle(Texte.Hole(schluessel)) { value = wert };
                    schalter.AddToClassList("zeile");
                    schalter.RegisterValueChangedCallback(e => setze(e.newValue));
                    kasten.Add(schalter);
                }

                void Erklaerung(string schluessel)
                {
                    var hinweis = new Label(Texte.Hole(schluessel));
                    hinweis.AddToClassList("hinweis");
                    kasten.Add(hinweis);
                }

                Regler("ui.musicVolume", Einstellungen.MusikLautstaerke, wert => Einstellungen.MusikLautstaerke = wert);
                Regler("ui.effectsVolume", Einstellungen.EffektLautstaerke, wert => Einstellungen.EffektLautstaerke = wert);
                Schalter("ui.runInBackground", Einstellungen.ImHintergrundWeiterlaufen, an => Einstellungen.ImHintergrundWeiterlaufen = an);
                Erklaerung("ui.runInBackgroundHint");
                // Toggles Unity's fullscreen flag directly; nothing is stored in Einstellungen.
                Schalter("ui.fullscreen", Screen.fullScreen, an => Screen.fullScreen = an);
                Schalter("ui.glowHints", Einstellungen.SchimmerAn, an =>
                {
                    Einstellungen.SchimmerAn = an;
                    if (_ansicht != null)
                    {
                        ZeichneBrett();
                        ZeigeEinstellungen();
                    }
                });
                Erklaerung("ui.glowHintsHint");
                Schalter("ui.historyTicker", Einstellungen.TickerAn, an =>
                {
                    Einstellungen.TickerAn = an;
                    if (_ansicht != null)
                    {
                        ZeichneBrett();
                        ZeigeEinstellungen();
                    }
                });
                Erklaerung("ui.historyTickerHint");
                Schalter("ui.turnBanner", Einstellungen.ZugBannerAn, an => Einstellungen.ZugBannerAn = an);
                // Credits replace the settings dialog; ZeigeCredits is handed ZeigeEinstellungen
                // as its callback.
                kasten.Add(Knopf("ui.credits", ZeigeCredits));
                kasten.Add(Knopf("ui.close", SchliesseUeberlagerung));
            });
        }

        /// <summary>
        /// Closes the current overlay and gives Credits.Baue a fresh overlay element on the root to
        /// fill.
        /// </summary>
        private void ZeigeCredits()
        {
            SchliesseUeberlagerung();
            _ueberlagerung = new VisualElement();
            _ueberlagerung.AddToClassList("ueberlagerung");
            _wurzel.Add(_ueberlagerung);
            Credits.Baue(_ueberlagerung, ZeigeEinstellungen);
        }

        /// <summary>
        /// Asks before conceding. Keep playing only closes the dialog; concede closes it and sends
        /// "concede".
        /// </summary>
        private void FrageNachAufgabe()
        {
            ZeigeUeberlagerung(Texte.Hole("ui.concedeTitle"), kasten =>
            {
                var frage = new Label(Texte.Hole("ui.concedeQuestion"));
                frage.AddToClassList("lage-text");
                kasten.Add(frage);
                kasten.Add(Knopf("ui.keepPlaying", SchliesseUeberlagerung));
                var aufgeben = Knopf("ui.concede", () =>
                {
                    SchliesseUeberlagerung();
                    Schicke(new ActionMessage { Kind = "concede" });
                });
                aufgeben.AddToClassList("knopf-gefahr");
                kasten.Add(aufgeben);
            });
        }

        /// <summary>
        /// Builds the list of revealed cards to put on top of the deck. In under-deck mode it is
        /// every revealed card not picked, in revealed order. Otherwise the clicked order comes
        /// first and the rest follow in revealed order. Example: revealed [11, 12, 13], clicked
        /// [13, 11] gives [13, 11, 12]. Filtering by the revealed list drops any stale IDs.
        /// </summary>
        private List<int> ObenAufsDeck(DecisionView warten)
        {
            var gezeigt = warten.RevealedCards.Select(k => k.InstanceId).ToList();
            if (warten.MayPutUnderDeck)
                return gezeigt.Where(id => !_auswahl.Contains(id)).ToList();
            var oben = _reihenfolge.Where(gezeigt.Contains).ToList();
            oben.AddRange(gezeigt.Where(id => !oben.Contains(id)));
            return oben;
        }

        /// <summary>
        /// 1-based position in the click order, or 0 when the card was not clicked.
        /// </summary>
        private int Platzziffer(int instanzId) => _reihenfolge.IndexOf(instanzId) + 1;

        /// <summary>
        /// Builds the row of revealed cards. In ordering mode each click adds or removes the card
        /// from the order; removing one shifts the numbers of later cards down. In a choice, only
        /// cards among the options toggle a pick. Any other card opens a large view without
        /// buttons. Cards with no deck definition are skipped.
        /// </summary>
        private VisualElement BaueGezeigteKarten(DecisionView warten)
        {
            var reihe = new VisualElement();
            reihe.AddToClassList("gezeigte-karten");
            var waehlbar = warten.Kind == "OrderCardsDecision"
                ? warten.RevealedCards.Select(k => k.InstanceId).ToHashSet()
                : warten.Options.ToHashSet();

            foreach (var gezeigt in warten.RevealedCards)
            {
                if (!_karten.TryGet(gezeigt.CardId, out var definition) || !(definition is DeckCardDefinition karte))
                    continue;

                var element = BaueKartenAnsicht(karte, false);
                element.AddToClassList("gezeigte-karte");
                bool ordnen = warten.Kind == "OrderCardsDecision" && !warten.MayPutUnderDeck;
                if (_auswahl.Contains(gezeigt.InstanceId))
                    element.AddToClassList("gezeigte-karte--gewaehlt");

                if (ordnen)
                {
                    int platz = Platzziffer(gezeigt.InstanceId);
                    if (platz > 0)
                    {
                        element.AddToClassList("gezeigte-karte--gewaehlt");
                        var marke = new Label(platz.ToString());
                        marke.AddToClassList("kartenplatz");
                        marke.pickingMode = PickingMode.Ignore;
                        element.Add(marke);
                    }
                    element.AddToClassList("gezeigte-karte--waehlbar");
                    element.RegisterCallback<ClickEvent>(_ =>
                    {
                        if (!_reihenfolge.Remove(gezeigt.InstanceId))
                            _reihenfolge.Add(gezeigt.InstanceId);
                        ZeichneBrett();
                    });
                }
                else if (waehlbar.Contains(gezeigt.InstanceId))
                {
                    element.AddToClassList("gezeigte-karte--waehlbar");
                    element.RegisterCallback<ClickEvent>(_ =>
                    {
                        // A Maximum of 0 is passed as int.MaxValue, so the choice has no upper
                        // limit.
                        Umschalten(gezeigt.InstanceId, warten.Maximum > 0 ? warten.Maximum : int.MaxValue);
                        ZeichneBrett();
                    });
                }
                else
                {
                    element.RegisterCallback<ClickEvent>(klick => ZeigeKartenUeberlagerung(karte, _ => { }));
                }
                reihe.Add(element);
            }
            return reihe;
        }

        /// <summary>
        /// One toggle button per option, labelled by BenenneOption. A picked option gets the chosen
        /// class on the next redraw.
        /// </summary>
        private VisualElement BaueAuswahlListe(DecisionView warten)
        {
            var liste = new VisualElement();
            liste.AddToClassList("auswahlliste");
            foreach (int id in warten.Options)
            {
                var knopf = new Button(() =>
                {
                    Umschalten(id, warten.Maximum);
                    ZeichneBrett();
                }) { text = BenenneOption(warten.Scope, id) };
                knopf.AddToClassList("auswahl-knopf");
                if (_auswahl.Contains(id))
                    knopf.AddToClassList("auswahl-knopf--gewaehlt");
                liste.Add(knopf);
            }
            return liste;
        }

        /// <summary>
        /// Labels an option by scope. Hand and graveyard IDs are looked up among the viewer's
        /// cards. Rune options are the rune's enum value itself. Shard IDs are searched among the
        /// viewer's shards and then the opponent's, and the label says whose shard it is. Anything
        /// not found becomes "#" and the ID, such as "#42".
        /// </summary>
        private string BenenneOption(ChoiceScope? scope, int id)
        {
            CardView karte = scope switch
            {
                ChoiceScope.Hand => _ansicht.You.Hand.FirstOrDefault(k => k.InstanceId == id),
                ChoiceScope.Graveyard => _ansicht.You.Graveyard.FirstOrDefault(k => k.InstanceId == id),
                _ => null
            };
            if (karte != null && _karten.TryGet(karte.CardId, out var definition))
                return _texte.NameOf(definition);

            if (scope == ChoiceScope.Runes)
                return Texte.Hole("ui.rune." + (Rune)id);

            if (scope == ChoiceScope.Shards)
            {
                var eigener = _ansicht.You.Shards.FirstOrDefault(sp => sp.InstanceId == id);
                var splitter = eigener ?? _ansicht.Opponent.Shards.FirstOrDefault(sp => sp.InstanceId == id);
                if (splitter != null && _karten.TryGet(splitter.CardId, out var splitterKarte))
                    return Texte.Hole(eigener != null ? "ui.ownShard" : "ui.enemyShard", _texte.NameOf(splitterKarte));
            }
            return "#" + id;
        }

        /// <summary>
        /// Numbers the block pairs 1, 2, … in ascending attacker ID, and gives the attacker and its
        /// blocker the same number. Example: {8→3, 5→9} gives 5 and 9 the number 1, and 8 and 3 the
        /// number 2. Returns 0 for a creature in no pair.
        /// </summary>
        private int PaarNummer(int instanzId)
        {
            var paare = _bloecke.OrderBy(p => p.Key).ToList();
            for (int i = 0; i < paare.Count; i++)
            {
                if (paare[i].Key == instanzId || paare[i].Value == instanzId)
                    return i + 1;
            }
            return 0;
        }

        private void MarkierePaar(VisualElement element, int instanzId)
        {
            int nummer = PaarNummer(instanzId);
            if (nummer == 0)
                return;
            var marke = new Label(nummer.ToString());
            marke.AddToClassList("paar-marke");
            marke.pickingMode = PickingMode.Ignore;
            element.Add(marke);
        }

        /// <summary>
        /// Toggles the class on and off every 620 ms on the element's own scheduler, starting with
        /// on at the first tick; styles decide what the class looks like.
        /// </summary>
        private static void Pulsen(VisualElement element, string klasse)
        {
            bool an = false;
            element.schedule.Execute(() =>
            {
                an = !an;
                element.EnableInClassList(klasse, an);
            }).Every(620L);
        }

        /// <summary>
        /// A click on a picked ID removes it. When the limit is reached, one existing pick is
        /// dropped to make room for the new one. A maximum of 0 or less sets no limit.
        /// </summary>
        private void Umschalten(int id, int maximum)
        {
            if (_auswahl.Remove(id))
                return;
            if (_auswahl.Count >= maximum && maximum > 0)
                _auswahl.Remove(_auswahl.First());
            _auswahl.Add(id);
        }

        /// <summary>
        /// Shard buttons in the hand-card overlay. Attach is offered only for attachable shards
        /// when the viewer has a creature; it enters attach mode instead of sending. Placing the
        /// shard and laying it as a mana stone send straight away.
        /// </summary>
        private void BaueSplitterknoepfe(VisualElement kasten, CardView karte, ShardDefinition splitter)
        {
            bool anlegbar = ShardRules.IsAttachable(splitter.Id);
            if (anlegbar && _ansicht.You.Creatures.Count > 0)
            {
                kasten.Add(Knopf("ui.shardAttach", () =>
                {
                    SchliesseUeberlagerung();
                    _splitterZumAnlegen = karte.InstanceId;
                    _splitterDefinition = splitter;
                    ZeichneBrett();
                }));
            }
            kasten.Add(Knopf(anlegbar ? "ui.shardPlaceBare" : "ui.shardPlace", () =>
            {
                SchliesseUeberlagerung();
                Schicke(new ActionMessage { Kind = "placeShard", CardId = karte.InstanceId });
            }));
            kasten.Add(Knopf("ui.shardManaStone", () =>
            {
                SchliesseUeberlagerung();
                Schicke(new ActionMessage { Kind = "layManaStone", CardId = karte.InstanceId });
            }));
        }

        /// <summary>
        /// Text starting with "ui." is a localization key and is looked up; anything else is shown
        /// as is, which lets callers pass text they have already resolved, as the nourish buttons
        /// do.
        /// </summary>
        private static Button Knopf(string schluesselOderText, Action tuwas)
        {
            string text = schluesselOderText.StartsWith("ui.") ? Texte.Hole(schluesselOderText) : schluesselOderText;
            var knopf = new Button(tuwas) { text = text };
            knopf.AddToClassList("zierknopf");
            knopf.AddToClassList("zierknopf--klein");
            return knopf;
        }

        private static Label Hinweis(string schluesselOderText)
        {
            var hinweis = new Label(schluesselOderText.StartsWith("ui.") ? Texte.Hole(schluesselOderText) : schluesselOderText);
            hinweis.AddToClassList("entscheidung-hinweis");
            return hinweis;
        }

        #endregion

        #region Hand und Zugphase

        /// <summary>
        /// True while the viewer still has something to do in the main phase. That is the case when
        /// a hand card is affordable (a spell by its cheapest form), when a card has no definition,
        /// when a shard can still become a mana stone this turn with fewer than three stones, or
        /// when three shards share a rune that is not active yet. BaueZustandskreis pulses the
        /// state circle when this returns false.
        /// </summary>
        private bool KannNochHandeln()
        {
            var du = _ansicht.You;
            foreach (var karte in du.Hand)
            {
                if (!_karten.TryGet(karte.CardId, out var definition))
                    return true;
                int kosten = definition switch
                {
                    CreatureDefinition kreatur => kreatur.ManaCost,
                    ShardDefinition splitter => splitter.ManaCost,
                    SpellDefinition zauber => Math.Min(zauber.Gu.ManaCost, Math.Min(zauber.Ardai.ManaCost, zauber.Vae.ManaCost)),
                    _ => 0
                };
                if (kosten <= du.AvailableMana)
                    return true;
            }

            if (du.Hand.Any(k => _karten.TryGet(k.CardId, out var d) && d is ShardDefinition)
                && !du.ManaStoneLaidThisTurn && du.ManaStoneCount < 3)
                return true;

            // Forging needs at least three shards of one rune whose rune is not already active;
            // the grouping counts the viewer's shards by rune.
            var aktiveRunen = du.Runes.Select(r => r.Rune).ToHashSet();
            return du.Shards
                .Select(sp => _karten.TryGet(sp.CardId, out var d) ? d as DeckCardDefinition : null)
                .Where(d => d != null)
                .GroupBy(d => d.Rune)
                .Any(g => g.Count() >= 3 && !aktiveRunen.Contains(g.Key));
        }

        /// <summary>
        /// Sets up a hand card: borrowed mark, hover preview and click. A hand choice takes
        /// precedence and returns early, so the card then only toggles its pick. Otherwise a click
        /// opens the card overlay, with play buttons only in the main phase.
        /// </summary>
        private void RuesteHandkarte(VisualElement element, CardView karte, DeckCardDefinition d)
        {
            element.AddToClassList("handkarte");
            if (karte.Borrowed)
            {
                element.AddToClassList("handkarte--geliehen");
                element.tooltip = Texte.Hole("ui.borrowedCard");
                var leihmarke = new Label(Texte.Hole("ui.borrowedMark"));
                leihmarke.AddToClassList("leihmarke");
                leihmarke.pickingMode = PickingMode.Ignore;
                element.Add(leihmarke);
            }
            element.RegisterCallback<MouseEnterEvent>(_ => ZeigeHandVorschau(element, d));
            element.RegisterCallback<MouseLeaveEvent>(_ => SchliesseHandVorschau());

            bool waehlbar = Ist("ChooseDecision") && Offen.Scope == ChoiceScope.Hand && Offen.Options.Contains(karte.InstanceId);
            if (waehlbar)
            {
                if (_auswahl.Contains(karte.InstanceId))
                    element.AddToClassList("gewaehlt");
                element.RegisterCallback<ClickEvent>(_ =>
                {
                    Umschalten(karte.InstanceId, Offen.Maximum);
                    ZeichneBrett();
                });
                return;
            }

            if (MeineHauptphase)
            {
                // Borrowed cards cost one mana more here. Example: a borrowed creature costing 3
                // with 3 mana available counts as 4 and is not highlighted, unless the card is a
                // shard that can still become a mana stone.
                int kosten = d switch
                {
                    CreatureDefinition kreatur => kreatur.ManaCost,
                    ShardDefinition splitter => splitter.ManaCost,
                    SpellDefinition zauber => Math.Min(zauber.Gu.ManaCost, Math.Min(zauber.Ardai.ManaCost, zauber.Vae.ManaCost)),
                    _ => 0
                };
                bool alsManastein = d is ShardDefinition && !_ansicht.You.ManaStoneLaidThisTurn && _ansicht.You.ManaStoneCount < 3;
                if (karte.Borrowed)
                    kosten++;
                if (kosten <= _ansicht.You.AvailableMana || alsManastein)
                    element.AddToClassList("spielbar-jetzt");
            }
            // MeineHauptphase is read inside the lambda, so it is evaluated when the card is
            // clicked.
            element.RegisterCallback<ClickEvent>(_ => OeffneHandkarte(karte, d, MeineHauptphase));
        }

        /// <summary>
        /// Closes the hover preview and any overlay, then shows the card large. Buttons are added
        /// only when the card is playable: one for a creature, one per spell form with its mana
        /// cost, and the shard buttons.
        /// </summary>
        private void OeffneHandkarte(CardView karte, DeckCardDefinition d, bool spielbar)
        {
            SchliesseVorschau();
            ZeigeKartenUeberlagerung(d, kasten =>
            {
                if (!spielbar)
                    return;
                switch (d)
                {
                    case CreatureDefinition _:
                        kasten.Add(Knopf("ui.playCard", () =>
                        {
                            SchliesseUeberlagerung();
                            Schicke(new ActionMessage { Kind = "playCreature", CardId = karte.InstanceId });
                        }));
                        break;
                    case SpellDefinition zauber:
                        foreach (var form in new[] { InvocationForm.Gu, InvocationForm.Ardai, InvocationForm.Vae })
                        {
                            // The label shows the form and its mana cost; the form is sent in
                            // lowercase.
                            kasten.Add(Knopf(string.Format("{0} ({1})", form, zauber[form].ManaCost), () =>
                            {
                                SchliesseUeberlagerung();
                                Schicke(new ActionMessage
                                {
                                    Kind = "castSpell",
                                    CardId = karte.InstanceId,
                                    Form = form.ToString().ToLowerInvariant()
                                });
                            }));
                        }
                        break;
                    case ShardDefinition splitter:
                        BaueSplitterknoepfe(kasten, karte, splitter);
                        break;
                }
            });
        }

        /// <summary>
        /// Sets up a field creature by order of priority: attacker picks, block pairing, attach
        /// mode, creature choice, and otherwise a large view on click with a hover preview. Each
        /// branch that wires a click returns, so a creature gets only one click behaviour.
        /// </summary>
        private void RuesteKreatur(VisualElement element, CreatureView kreatur)
        {
            int id = kreatur.InstanceId;
            bool meine = kreatur.OwnerIndex == _ansicht.ViewerIndex;

            // Own creatures that cannot attack are only marked and not returned, so they fall
            // through to the later branches.
            if (Ist("DeclareAttackersDecision") && meine && !Offen.EligibleAttackerIds.Contains(id))
            {
                element.AddToClassList("kann-nicht");
                element.tooltip = Texte.Hole("ui.cannotAttackHint");
            }
            if (Ist("DeclareAttackersDecision") && Offen.EligibleAttackerIds.Contains(id))
            {
                element.AddToClassList("waehlbar");
                if (_auswahl.Contains(id))
                    element.AddToClassList("angreift");
                element.RegisterCallback<ClickEvent>(_ =>
                {
                    if (!_auswahl.Remove(id))
                        _auswahl.Add(id);
                    ZeichneBrett();
                });
                return;
            }

            if (Ist("DeclareBlockersDecision"))
            {
                if (meine && !Offen.EligibleBlockerIds.Contains(id))
                {
                    element.AddToClassList("kann-nicht");
                    element.tooltip = Texte.Hole("ui.cannotBlockHint");
                }
                if (Offen.AttackerIds.Contains(id))
                {
                    element.AddToClassList("angreifer");
                    // Attackers still needing a blocker pulse red only while no attacker is picked
                    // yet, to prompt the first click.
                    if (!_blockZiel.HasValue && Offen.BlockableAttackerIds.Contains(id))
                        Pulsen(element, "pulst-rot");
                }
                if (Offen.BlockableAttackerIds.Contains(id))
                {
                    element.AddToClassList("waehlbar");
                    if (_blockZiel == id)
                        element.AddToClassList("gewaehlt");
                    if (_bloecke.ContainsKey(id))
                    {
                        element.AddToClassList("geblockt");
                        MarkierePaar(element, id);
                    }
                    // If a blocker is already waiting, the click completes the pair; otherwise it
                    // picks this attacker, or drops it when it was already picked.
                    element.RegisterCallback<ClickEvent>(_ =>
                    {
                        if (_blockerZiel is int blocker)
                            PaareZu(id, blocker);
                        else
                            _blockZiel = _blockZiel == id ? null : id;
                        ZeichneBrett();
                    });
                    return;
                }
                if (Offen.EligibleBlockerIds.Contains(id))
                {
                    element.AddToClassList("waehlbar");
                    if (_bloecke.ContainsValue(id))
                    {
                        element.AddToClassList("blockt");
                        MarkierePaar(element, id);
                    }
                    else if (_blockerZiel == id)
                    {
                        element.AddToClassList("gewaehlt");
                    }
                    else if (_blockZiel.HasValue)
                    {
                        Pulsen(element, "pulst-blau");
                    }
                    element.RegisterCallback<ClickEvent>(_ =>
                    {
                        if (_blockZiel is int angreifer)
                            PaareZu(angreifer, id);
                        else
                            _blockerZiel = _blockerZiel == id ? null : id;
                        ZeichneBrett();
                    });
                }
                // Creatures neither attacking nor able to block get no click during the block
                // decision.
                return;
            }

            // In attach mode every creature of the viewer is a target; the click sends the shard
            // with AttachTo set to this creature.
            if (_splitterZumAnlegen != 0 && meine)
            {
                element.AddToClassList("waehlbar");
                element.RegisterCallback<ClickEvent>(_ =>
                {
                    int splitter = _splitterZumAnlegen;
                    LassSplitterLos();
                    Schicke(new ActionMessage { Kind = "placeShard", CardId = splitter, AttachTo = id });
                });
                return;
            }

            if (Ist("ChooseDecision") && Offen.Scope == ChoiceScope.Creatures && Offen.Options.Contains(id))
            {
                element.AddToClassList("waehlbar");
                if (_auswahl.Contains(id))
                    element.AddToClassList("gewaehlt");
                element.RegisterCallback<ClickEvent>(_ =>
                {
                    Umschalten(id, Offen.Maximum);
                    ZeichneBrett();
                });
                return;
            }

            if (_karten.TryGet(kreatur.CardId, out var definition) && definition is DeckCardDefinition gross)
            {
                element.RegisterCallback<ClickEvent>(_ => ZeigeGrosseKarte(element, gross));
                element.RegisterCallback<MouseEnterEvent>(_ => ZeigeHandVorschau(element, gross));
                element.RegisterCallback<MouseLeaveEvent>(_ => SchliesseHandVorschau());
            }
        }

        #endregion

        #region Ueberlagerungen

        /// <summary>
        /// Opens a large card overlay and lets the caller add buttons below the card. The card is
        /// resized whenever the overlay's layout changes, since its size is not known until layout.
        /// The entry class is removed after 16 ms so its transition plays. Any click that is not on
        /// a Button closes the overlay.
        /// </summary>
        private void ZeigeKartenUeberlagerung(DeckCardDefinition karte, Action<VisualElement> knoepfe)
        {
            SchliesseUeberlagerung();
            _ueberlagerung = new VisualElement();
            _ueberlagerung.AddToClassList("ueberlagerung");
            _wurzel.Add(_ueberlagerung);
            var saeule = new VisualElement();
            saeule.AddToClassList("kartenschau");
            saeule.AddToClassList("kartenschau--auftritt");
            _ueberlagerung.Add(saeule);
            var grosseKarte = BaueKartenAnsicht(karte, true);
            saeule.Add(grosseKarte);
            knoepfe(saeule);
            _ueberlagerung.RegisterCallback<GeometryChangedEvent>(_ => PasseGrosseKarteAn(grosseKarte));
            saeule.schedule.Execute(() => saeule.RemoveFromClassList("kartenschau--auftritt")).StartingIn(16L);
            _ueberlagerung.RegisterCallback<ClickEvent>(e =>
            {
                if (e.target is Button)
                    return;
                SchliesseUeberlagerung();
            });
        }

        /// <summary>
        /// Opens a titled dialog. Only a click on the backdrop itself closes it, so clicks on
        /// sliders and toggles inside the box leave it open.
        /// </summary>
        private void ZeigeUeberlagerung(string titel, Action<VisualElement> inhalt)
        {
            SchliesseUeberlagerung();
            _ueberlagerung = new VisualElement();
            _ueberlagerung.AddToClassList("ueberlagerung");
            _wurzel.Add(_ueberlagerung);
            var kasten = new VisualElement();
            kasten.AddToClassList("einstellungen");
            _ueberlagerung.Add(kasten);
            var kopf = new Label(titel);
            kopf.AddToClassList("einstellungen-titel");
            kasten.Add(kopf);
            inhalt(kasten);
            _ueberlagerung.RegisterCallback<ClickEvent>(e =>
            {
                if (e.target == _ueberlagerung)
                    SchliesseUeberlagerung();
            });
        }

        /// <summary>
        /// Shows a hover preview 42% of the root height tall. None is shown while an overlay is
        /// open or before layout has given the root a size. It is centred over the anchor and kept
        /// 8 px inside the edges. It goes 12 px above the anchor when that fits, otherwise below.
        /// Example with a 1080-high root: 453.6 × 302.4; an anchor at y 859 gives a top of 393.4,
        /// so it sits above.
        /// </summary>
        private void ZeigeHandVorschau(VisualElement anker, DeckCardDefinition karte)
        {
            SchliesseHandVorschau();
            if (_ueberlagerung != null)
                return;
            var flaeche = _wurzel.contentRect;
            if (flaeche.width <= 1f || flaeche.height <= 1f)
                return;
            float hoehe = flaeche.height * AnteilVorschauHoehe;
            float breite = hoehe * KartenSeitenverhaeltnis;
            _handVorschau = BaueKartenAnsicht(karte, true);
            _handVorschau.pickingMode = PickingMode.Ignore;
            _handVorschau.AddToClassList("handvorschau");
            _handVorschau.style.width = breite;
            _handVorschau.style.height = hoehe;
            var rahmen = anker.worldBound;
            _handVorschau.style.left = Mathf.Clamp(rahmen.center.x - breite / 2f, 8f, Mathf.Max(8f, flaeche.width - breite - 8f));
            float oben = rahmen.yMin - hoehe - 12f;
            _handVorschau.style.top = oben >= 8f ? oben : Mathf.Min(rahmen.yMax + 12f, Mathf.Max(8f, flaeche.height - hoehe - 8f));
            _wurzel.Add(_handVorschau);
        }

        private void SchliesseHandVorschau()
        {
            _handVorschau?.RemoveFromHierarchy();
            _handVorschau = null;
        }

        /// <summary>
        /// Sizes the overlay card by the tighter limit. Example: in a 1920 × 1080 overlay,
        /// min(669.6, 576 / ⅔ = 864) = 669.6 high and 446.4 wide. In a 1000 × 1080 overlay,
        /// min(669.6, 450) = 450 high and 300 wide.
        /// </summary>
        private void PasseGrosseKarteAn(VisualElement karte)
        {
            var flaeche = _ueberlagerung?.contentRect ?? default(Rect);
            if (flaeche.width <= 1f || flaeche.height <= 1f)
                return;
            float hoehe = Mathf.Min(flaeche.height * AnteilDerHoehe, flaeche.width * AnteilDerBreite / KartenSeitenverhaeltnis);
            karte.style.height = hoehe;
            karte.style.width = hoehe * KartenSeitenverhaeltnis;
        }

        private void SchliesseUeberlagerung()
        {
            _ueberlagerung?.RemoveFromHierarchy();
            _ueberlagerung = null;
        }

        /// <summary>
        /// Large view of any card definition, such as a rune master or a high rune, drawn with its
        /// picture or, without one, with its name and text. Any click, even on the card, closes it.
        /// </summary>
        private void ZeigeInfokarte(CardDefinition karte)
        {
            SchliesseUeberlagerung();
            _ueberlagerung = new VisualElement();
            _ueberlagerung.AddToClassList("ueberlagerung");
            _wurzel.Add(_ueberlagerung);
            var saeule = new VisualElement();
            saeule.AddToClassList("kartenschau");
            saeule.AddToClassList("kartenschau--auftritt");
            _ueberlagerung.Add(saeule);
            var ansicht = new VisualElement();
            ansicht.AddToClassList("karte-voll");
            ansicht.AddToClassList("karte-voll--gross");
            var bild = KartenBild(karte.Id);
            if (bild != null)
            {
                ansicht.style.backgroundImage = new StyleBackground(bild);
            }
            else
            {
                var name = new Label(_texte.NameOf(karte));
                name.AddToClassList("karte-name");
                ansicht.Add(name);
                var text = new Label(_texte.TextOf(karte));
                text.AddToClassList("karte-text");
                ansicht.Add(text);
            }
            saeule.Add(ansicht);
            _ueberlagerung.RegisterCallback<GeometryChangedEvent>(_ => PasseGrosseKarteAn(ansicht));
            saeule.schedule.Execute(() => saeule.RemoveFromClassList("kartenschau--auftritt")).StartingIn(16L);
            _ueberlagerung.RegisterCallback<ClickEvent>(_ => SchliesseUeberlagerung());
        }

        /// <summary>
        /// Builds a card face with a rune class. With a picture the picture alone is shown; without
        /// one, the face shows the name and, for creatures, "cost · attack/health".
        /// </summary>
        private VisualElement BaueKartenAnsicht(DeckCardDefinition karte, bool gross)
        {
            var ansicht = new VisualElement();
            ansicht.AddToClassList("karte-voll");
            ansicht.AddToClassList("rune--" + karte.Rune.ToString().ToLowerInvariant());
            if (gross)
                ansicht.AddToClassList("karte-voll--gross");
            var bild = KartenBild(karte.Id);
            if (bild != null)
            {
                ansicht.style.backgroundImage = new StyleBackground(bild);
                return ansicht;
            }
            ansicht.AddToClassList("karte-voll--ohne-bild");
            var banner = new Label(_texte.NameOf(karte));
            banner.AddToClassList("karte-banner");
            ansicht.Add(banner);
            if (karte is CreatureDefinition kreatur)
            {
                var werte = new Label(string.Format("{0} · {1}/{2}", kreatur.ManaCost, kreatur.Attack, kreatur.Health));
                werte.AddToClassList("karte-kampfwerte");
                ansicht.Add(werte);
            }
            return ansicht;
        }

        private static Texture2D KartenBild(string kartenId) => Kartenbilder.Lade(kartenId);

        /// <summary>
        /// The anchor is not used; the card opens in the normal overlay with no buttons.
        /// </summary>
        private void ZeigeGrosseKarte(VisualElement anker, DeckCardDefinition karte)
        {
            ZeigeKartenUeberlagerung(karte, _ => { });
        }

        private void SchliesseVorschau()
        {
            SchliesseHandVorschau();
            SchliesseUeberlagerung();
        }

        #endregion

        #region Ansagen und Vorfuehrung

        /// <summary>
        /// Turns the events of one state into history entries, toasts, queued hits and opponent
        /// card shows, then starts the shows. TurnStarted is checked before anything else, so a
        /// draw later in the same batch is already announced.
        /// </summary>
        private void SammleAnsagen(GameView ansicht)
        {
            if (ansicht?.Events == null)
                return;
            foreach (var ereignis in ansicht.Events)
            {
                if (ereignis.Kind == GameEventKind.TurnStarted)
                    _rundeBegonnen = true;
                MerkeImVerlauf(ansicht, ereignis);
                // An event counts as the opponent's when its player index is not the viewer's;
                // that picks the toast column and the text keys.
                bool fremd = ereignis.PlayerIndex != ansicht.ViewerIndex;
                switch (ereignis.Kind)
                {
                    case GameEventKind.CreaturePlayed:
                    case GameEventKind.ShardPlaced:
                    case GameEventKind.SpellCast:
                        if (fremd)
                            StelleKarteVor(ereignis.CardId, "⚔", "ui.opponentPlayed");
                        break;
                    case GameEventKind.CardDrawn:
                        if (!fremd && _rundeBegonnen)
                            StelleKarteVor(ereignis.CardId, "✦", "ui.youDrew");
                        break;
                    case GameEventKind.CreatureDamaged:
                        // Hits of 0 damage are not animated.
                        if (ereignis.Amount > 0)
                            _treffer.Enqueue(new Treffer { ZielId = ereignis.InstanceId, QuelleId = ereignis.SourceInstanceId, Menge = ereignis.Amount });
                        break;
                    case GameEventKind.PlayerDamaged:
                        Melde("✖", Texte.Hole(fremd ? "ui.eventDamageToOpponent" : "ui.eventDamageToYou", ereignis.Amount), fremd, !fremd);
                        break;
                    case GameEventKind.CreatureDied:
                        Melde("☠", Texte.Hole("ui.eventCreatureDies", NameVon(ereignis.CardId)), fremd, !fremd);
                        break;
                    case GameEventKind.BlockersDeclared:
                        if (!fremd && ereignis.Detail != null)
                            Melde("⛊", Texte.Hole("ui.eventNoBlock." + ereignis.Detail), false, true);
                        break;
                    case GameEventKind.MadnessDamage:
                        Melde("☾", Texte.Hole("ui.eventMadness", ereignis.Amount), fremd, !fremd);
                        break;
                    case GameEventKind.RuneFaded:
                        Melde("✧", Texte.Hole("ui.eventRuneFaded", NameVon(ereignis.CardId)), fremd, !fremd);
                        break;
                    case GameEventKind.RuneForged:
                        Melde("✹", Texte.Hole("ui.eventRuneForged", NameVon(ereignis.CardId)), fremd, false);
                        break;
                    case GameEventKind.ManaStoneLaid:
                        Melde("●", Texte.Hole("ui.eventManaStone", ereignis.Amount), fremd, false);
                        break;
                }
            }
            // Announcements, the ticker and the corner are rebuilt directly, because the board was
            // already drawn before these events were collected.
            BaueAnsagen();
            BaueTicker();
            SpieleTreffer();
            ZeigeGrosseKarten();
            ErneuereEcke();
        }

        /// <summary>
        /// Adds a card toast; nothing happens when the ID is empty or not a deck card. Only
        /// opponent plays are also queued for the large show. The queue keeps the newest three:
        /// five plays in one state drop the first two.
        /// </summary>
        private void StelleKarteVor(string kartenId, string symbol, string schluessel)
        {
            if (string.IsNullOrEmpty(kartenId))
                return;
            if (!_karten.TryGet(kartenId, out var definition) || !(definition is DeckCardDefinition karte))
                return;
            bool fremd = schluessel == "ui.opponentPlayed";
            _ansagen.Add(new Ansage
            {
                Symbol = symbol,
                Text = Texte.Hole(schluessel) + ": " + _texte.NameOf(karte),
                Karte = karte,
                Fremd = fremd,
                Geboren = Time.realtimeSinceStartup
            });
            if (!fremd)
                return;
            _grosseKarten.Enqueue(karte);
            while (_grosseKarten.Count > KartenschauHoechstens)
                _grosseKarten.Dequeue();
        }

        private void Melde(string symbol, string text, bool fremd, bool schlecht)
        {
            _ansagen.Add(new Ansage { Symbol = symbol, Text = text, Fremd = fremd, Schlecht = schlecht, Geboren = Time.realtimeSinceStartup });
        }

        private string NameVon(string kartenId)
        {
            if (!string.IsNullOrEmpty(kartenId) && _karten.TryGet(kartenId, out var definition))
                return _texte.NameOf(definition);
            return Texte.Hole("ui.aCreature");
        }

        /// <summary>
        /// Rebuilds both toast columns. Toasts older than 8.4 s are dropped first. Opponent toasts
        /// go in the top column and the viewer's in the bottom one, each showing its newest four,
        /// oldest at the top.
        /// </summary>
        private void BaueAnsagen()
        {
            if (_buehne == null)
                return;
            foreach (var alt in _buehne.Query<VisualElement>(className: "ansagen-spalte").ToList())
                alt.RemoveFromHierarchy();

            float jetzt = Time.realtimeSinceStartup;
            float lebensdauer = (AnsageStehzeit + AnsageAbgang) / 1000f;
            _ansagen.RemoveAll(a => jetzt - a.Geboren > lebensdauer);
            if (_ansagen.Count == 0)
                return;
            BaueSpalte(true, AnsageObenX, AnsageObenY);
            BaueSpalte(false, AnsageUntenX, AnsageUntenY);

            void BaueSpalte(bool oben, float links, float obenY)
            {
                var ansagen = _ansagen.Where(a => a.Fremd == oben).OrderBy(a => a.Geboren).ToList();
                if (ansagen.Count > AnsagenJeSpalte)
                    ansagen = ansagen.Skip(ansagen.Count - AnsagenJeSpalte).ToList();
                if (ansagen.Count == 0)
                    return;
                var spalte = new VisualElement();
                spalte.AddToClassList("ansagen-spalte");
                spalte.pickingMode = PickingMode.Ignore;
                Setze(spalte, links, obenY, AnsageBreite, AnsageSpaltenHoehe);
                _buehne.Add(spalte);
                foreach (var ansage in ansagen)
                    spalte.Add(BaueAnsage(ansage, jetzt));
            }
        }

        /// <summary>
        /// Builds one toast. A card toast has a picture that previews the card on hover, while the
        /// rest of the toast ignores the mouse.
        /// </summary>
        private VisualElement BaueAnsage(Ansage ansage, float jetzt)
        {
            var block = new VisualElement();
            block.AddToClassList("ansage-toast");
            if (ansage.Schlecht)
                block.AddToClassList("ansage-toast--schlecht");
            block.pickingMode = PickingMode.Ignore;

            if (ansage.Karte != null)
            {
                var bild = new VisualElement();
                bild.AddToClassList("ansage-bild");
                var textur = KartenBild(ansage.Karte.Id);
                if (textur != null)
                    bild.style.backgroundImage = new StyleBackground(textur);
                bild.pickingMode = PickingMode.Position;
                bild.tooltip = _texte.NameOf(ansage.Karte);
                var karte = ansage.Karte;
                bild.RegisterCallback<MouseEnterEvent>(_ => ZeigeHandVorschau(bild, karte));
                bild.RegisterCallback<MouseLeaveEvent>(_ => SchliesseHandVorschau());
                block.Add(bild);
            }

            var symbol = new Label(ansage.Symbol);
            symbol.AddToClassList("ansage-symbol");
            block.Add(symbol);
            var text = new Label(ansage.Text);
            text.AddToClassList("ansage-text");
            block.Add(text);

            // Age in milliseconds decides the timing. Only a toast younger than 120 ms plays its
            // entry, so one rebuilt on a later redraw does not pop in again. Its fade is scheduled
            // for the remaining stand time: at age 3000 ms it fades at 5000 and is removed at
            // 5400.
            float alter = (jetzt - ansage.Geboren) * 1000f;
            float rest = Mathf.Max(0f, AnsageStehzeit - alter);
            if (alter < 120f)
            {
                block.AddToClassList("ansage-toast--auftritt");
                block.schedule.Execute(() => block.RemoveFromClassList("ansage-toast--auftritt")).StartingIn(16L);
            }
            block.schedule.Execute(() => block.AddToClassList("ansage-toast--abgang")).StartingIn((long)rest);
            block.schedule.Execute(block.RemoveFromHierarchy).StartingIn((long)rest + AnsageAbgang);
            return block;
        }

        /// <summary>
        /// Starts the large-card chain unless one is running, a card is on screen or nothing is
        /// queued. While the turn banner still stands, the start is delayed by its remaining time.
        /// </summary>
        private void ZeigeGrosseKarten()
        {
            if (_schauTakt != null || _grosseKarte != null || _grosseKarten.Count == 0)
                return;
            long warten = BannerRest();
            if (warten > 0L)
            {
                _schauTakt = _wurzel.schedule.Execute(() =>
                {
                    _schauTakt = null;
                    NaechsteGrosseKarte();
                }).StartingIn(warten);
                return;
            }
            NaechsteGrosseKarte();
        }

        /// <summary>
        /// Shortens a duration by the number of items still waiting, down to the minimum. Example
        /// with 3500 and 1200: 0 waiting gives 3500, 1 gives 1750, 2 gives 1166.7, raised to 1200.
        /// </summary>
        private static long Getaktet(long voll, long minimum, int wartende)
        {
            return (long)Mathf.Max(minimum, voll / (1f + wartende));
        }

        private long BannerRest()
        {
            float rest = (_bannerBis - Time.realtimeSinceStartup) * 1000f;
            return rest > 0f ? (long)rest : 0L;
        }

        /// <summary>
        /// One step of the card chain: removes the shown card, shows the next one centred 30 px
        /// above the middle, and schedules the next step. When the queue is empty it refreshes the
        /// corner so the skip button goes. If the root has no size yet it returns without
        /// scheduling, and the queue waits for the next ZeigeGrosseKarten call.
        /// </summary>
        private void NaechsteGrosseKarte()
        {
            _grosseKarte?.RemoveFromHierarchy();
            _grosseKarte = null;
            _schauTakt = null;
            if (_grosseKarten.Count == 0)
            {
                ErneuereEcke();
                return;
            }
            var flaeche = _wurzel.contentRect;
            if (flaeche.width <= 1f || flaeche.height <= 1f)
                return;

            var karte = _grosseKarten.Dequeue();
            float hoehe = flaeche.height * AnteilSchauHoehe;
            float breite = hoehe * KartenSeitenverhaeltnis;
            var block = new VisualElement();
            block.AddToClassList("kartenschau-gross");
            block.pickingMode = PickingMode.Ignore;
            block.style.width = breite;
            block.style.left = flaeche.width / 2f - breite / 2f;
            block.style.top = flaeche.height / 2f - hoehe / 2f - 30f;
            var wer = new Label(Texte.Hole("ui.opponentPlayed"));
            wer.AddToClassList("kartenschau-wer");
            wer.pickingMode = PickingMode.Ignore;
            block.Add(wer);
            var ansicht = BaueKartenAnsicht(karte, true);
            ansicht.style.width = breite;
            ansicht.style.height = hoehe;
            ansicht.pickingMode = PickingMode.Ignore;
            block.Add(ansicht);
            _grosseKarte = block;
            _wurzel.Add(block);
            block.AddToClassList("kartenschau-gross--auftritt");
            block.schedule.Execute(() => block.RemoveFromClassList("kartenschau-gross--auftritt")).StartingIn(16L);
            _schauTakt = _wurzel.schedule.Execute(NaechsteGrosseKarte)
                .StartingIn(Getaktet(KartenschauDauer, KartenschauMinimum, _grosseKarten.Count));
        }

        /// <summary>
        /// Same start logic as ZeigeGrosseKarten, for the hit chain.
        /// </summary>
        private void SpieleTreffer()
        {
            if (_takt != null || _treffer.Count == 0)
                return;
            long warten = BannerRest();
            if (warten > 0L)
            {
                _takt = _wurzel.schedule.Execute(() =>
                {
                    _takt = null;
                    NaechsterTreffer();
                }).StartingIn(warten);
                return;
            }
            NaechsterTreffer();
        }

        /// <summary>
        /// One step of the hit chain: plays the next hit and schedules the following step after its
        /// duration. When the queue is empty it refreshes the corner so the skip button goes.
        /// </summary>
        private void NaechsterTreffer()
        {
            _takt = null;
            if (_treffer.Count == 0)
            {
                ErneuereEcke();
                return;
            }
            var treffer = _treffer.Dequeue();
            long dauer = Getaktet(TrefferDauer, TrefferMinimum, _treffer.Count);
            ZeigeTreffer(treffer, dauer);
            _takt = _wurzel.schedule.Execute(NaechsterTreffer).StartingIn(dauer);
        }

        /// <summary>
        /// Marks source and target for the hit and floats a damage number on the target. The marks
        /// are removed 200 ms before the step ends, but no sooner than 120 ms. The number stays at
        /// least 2500 ms. Example: duration 1200 clears the marks at 1000 and the number at 2500. A
        /// target not on the board shows nothing.
        /// </summary>
        private void ZeigeTreffer(Treffer treffer, long dauer)
        {
            if (_kreaturElemente.TryGetValue(treffer.QuelleId, out var quelle))
            {
                quelle.AddToClassList("schlaegt-zu");
                quelle.schedule.Execute(() => quelle.RemoveFromClassList("schlaegt-zu")).StartingIn(Math.Max(120L, dauer - 200L));
            }
            if (!_kreaturElemente.TryGetValue(treffer.ZielId, out var ziel))
                return;
            ziel.AddToClassList("wird-getroffen");
            ziel.schedule.Execute(() => ziel.RemoveFromClassList("wird-getroffen")).StartingIn(Math.Max(120L, dauer - 200L));
            var zahl = new Label("−" + treffer.Menge);
            zahl.AddToClassList("schadenszahl");
            zahl.pickingMode = PickingMode.Ignore;
            ziel.Add(zahl);
            zahl.schedule.Execute(() => zahl.AddToClassList("schadenszahl--steigt")).StartingIn(16L);
            zahl.schedule.Execute(zahl.RemoveFromHierarchy).StartingIn(Math.Max(dauer, SchadenszahlDauer));
        }

        /// <summary>
        /// True while either chain has a timer or queued items; BaueEcke shows the skip button
        /// then.
        /// </summary>
        private bool VorfuehrungLaeuft => _takt != null || _treffer.Count > 0 || _schauTakt != null || _grosseKarten.Count > 0;

        /// <summary>
        /// Drops all queued hits and cards, stops both chains and clears toasts, then redraws so
        /// the corner comes back without the skip button.
        /// </summary>
        private void UeberspringeVorfuehrung()
        {
            _treffer.Clear();
            _grosseKarten.Clear();
            SchliesseAnsagen();
            ZeichneBrett();
        }

        /// <summary>
        /// Pausing the scheduled items stops the chains from running again; the handles are then
        /// cleared so a later start is allowed.
        /// </summary>
        private void SchliesseAnsagen()
        {
            _takt?.Pause();
            _takt = null;
            _schauTakt?.Pause();
            _schauTakt = null;
            _grosseKarte?.RemoveFromHierarchy();
            _grosseKarte = null;
            _ansagen.Clear();
        }

        /// <summary>
        /// Resets everything tied to the running match when the component is disabled: turn
        /// tracking, queues, history, banner, fade bookkeeping and toasts.
        /// </summary>
        private void SetzeVorfuehrungZurueck()
        {
            _rundeBegonnen = false;
            _amZug = -1;
            _treffer.Clear();
            _grosseKarten.Clear();
            _verlauf.Clear();
            _zugBanner?.RemoveFromHierarchy();
            _zugBanner = null;
            _eingeblendet.Clear();
            _ausblendend.Clear();
            SchliesseAnsagen();
        }

        #endregion

        #region Verlauf

        /// <summary>
        /// Turns one event into a history line with symbol and text, marked when the turn starts.
        /// Kinds without a case, such as a drawn card, and hits of 0 leave text null and add
        /// nothing. The list keeps the newest 15, dropping the oldest.
        /// </summary>
        private void MerkeImVerlauf(GameView ansicht, EventView e)
        {
            bool fremd = e.PlayerIndex != ansicht.ViewerIndex;
            string wer = Texte.Hole(fremd ? "ui.historyOpponent" : "ui.historyYou");
            string symbol = null;
            string text = null;
            bool rundenanfang = false;
            switch (e.Kind)
            {
                case GameEventKind.TurnStarted:
                    symbol = "◆";
                    text = Texte.Hole("ui.historyTurn", wer, e.Amount);
                    rundenanfang = true;
                    break;
                case GameEventKind.CreaturePlayed:
                    symbol = "⚔";
                    text = Texte.Hole("ui.historyPlayed", wer, NameVon(e.CardId));
                    break;
                case GameEventKind.SpellCast:
                    symbol = "✦";
                    text = Texte.Hole("ui.historyCast", wer, NameVon(e.CardId));
                    break;
                case GameEventKind.ShardPlaced:
                    symbol = "◈";
                    text = Texte.Hole("ui.historyShard", wer, NameVon(e.CardId));
                    break;
                case GameEventKind.CardBorrowed:
                    symbol = "☙";
                    text = Texte.Hole("ui.historyBorrowed", wer, NameVon(e.CardId));
                    break;
                case GameEventKind.CardReturned:
                    symbol = "❧";
                    text = Texte.Hole("ui.historyReturned", wer, NameVon(e.CardId));
                    break;
                case GameEventKind.ManaStoneLaid:
                    symbol = "●";
                    text = Texte.Hole("ui.historyManaStone", wer, e.Amount);
                    break;
                case GameEventKind.RuneForged:
                    symbol = "✹";
                    text = Texte.Hole("ui.historyForged", wer, NameVon(e.CardId));
                    break;
                case GameEventKind.RuneFaded:
                    symbol = "✧";
                    text = Texte.Hole("ui.historyFaded", wer, NameVon(e.CardId));
                    break;
                case GameEventKind.MadnessDamage:
                    symbol = "☾";
                    text = Texte.Hole("ui.historyMadness", wer, e.Amount);
                    break;
                case GameEventKind.AttackersDeclared:
                    symbol = "⚔";
                    text = Texte.Hole("ui.historyAttack", wer, e.Amount);
                    break;
                case GameEventKind.CreatureDamaged:
                    if (e.Amount > 0)
                    {
                        symbol = "✖";
                        text = Texte.Hole("ui.historyCreatureDamage",
                            NameVonInstanz(ansicht, e.SourceInstanceId), NameVonInstanz(ansicht, e.InstanceId), e.Amount);
                    }
                    break;
                case GameEventKind.BlockersDeclared:
                    symbol = "⛊";
                    text = e.Detail != null
                        ? Texte.Hole("ui.historyNoBlock." + e.Detail, wer)
                        : Texte.Hole("ui.historyBlocked", wer, e.Amount);
                    break;
                case GameEventKind.PlayerDamaged:
                    symbol = "✖";
                    text = Texte.Hole("ui.historyPlayerDamage", wer, e.Amount);
                    break;
                case GameEventKind.CreatureDied:
                    symbol = "☠";
                    text = Texte.Hole("ui.historyDied", NameVon(e.CardId));
                    break;
                case GameEventKind.GameEnded:
                    symbol = "◉";
                    text = Texte.Hole("ui.historyGameEnded");
                    break;
            }
            if (text == null)
                return;
            _verlauf.Add(new Verlaufseintrag { Symbol = symbol, Text = text, Fremd = fremd, Rundenanfang = rundenanfang });
            while (_verlauf.Count > HoechstensVerlauf)
                _verlauf.RemoveAt(0);
        }

        /// <summary>
        /// Names a creature by instance ID from the creatures of both players in the given view. ID
        /// 0, or a creature no longer on the board, gets the generic "a creature" text.
        /// </summary>
        private string NameVonInstanz(GameView ansicht, int instanzId)
        {
            if (instanzId == 0)
                return Texte.Hole("ui.aCreature");
            foreach (var spieler in new[] { ansicht.You, ansicht.Opponent })
            {
                foreach (var kreatur in spieler.Creatures)
                {
                    if (kreatur.InstanceId == instanzId)
                        return NameVon(kreatur.CardId);
                }
            }
            return Texte.Hole("ui.aCreature");
        }

        /// <summary>
        /// Rebuilds the ticker. The old one is removed first, even when the ticker is now off. It
        /// shows the newest entries first, each line fainter: opacity 1, 0.78, 0.56.
        /// </summary>
        private void BaueTicker()
        {
            foreach (var alt in _buehne.Query<VisualElement>(className: "ticker").ToList())
                alt.RemoveFromHierarchy();
            if (!Einstellungen.TickerAn)
                return;
            if (_verlauf.Count == 0)
                return;
            var ticker = new VisualElement();
            ticker.AddToClassList("ticker");
            ticker.pickingMode = PickingMode.Ignore;
            Setze(ticker, TickerLinks, TickerOben, TickerBreite, TickerHoehe);
            _buehne.Add(ticker);
            int zeilen = Mathf.Min(TickerZeilen, _verlauf.Count);
            for (int i = 0; i < zeilen; i++)
            {
                var eintrag = _verlauf[_verlauf.Count - 1 - i];
                var zeile = new Label(eintrag.Symbol + "  " + eintrag.Text);
                zeile.AddToClassList("ticker-zeile");
                if (eintrag.Fremd)
                    zeile.AddToClassList("ticker-zeile--gegner");
                zeile.pickingMode = PickingMode.Ignore;
                zeile.style.opacity = 1f - i * 0.22f;
                ticker.Add(zeile);
            }
        }

        /// <summary>
        /// Builds the full history panel, newest entry at the top, or an empty-state line when
        /// there is none.
        /// </summary>
        private VisualElement BaueVerlauf()
        {
            var tafel = new VisualElement();
            tafel.AddToClassList("seiten-tafel");
            tafel.AddToClassList("verlauf-tafel");
            var titel = new Label(Texte.Hole("ui.historyTitle"));
            titel.AddToClassList("seiten-titel");
            tafel.Add(titel);
            if (_verlauf.Count == 0)
            {
                var leer = new Label(Texte.Hole("ui.historyEmpty"));
                leer.AddToClassList("seiten-klein");
                tafel.Add(leer);
                return tafel;
            }
            for (int i = _verlauf.Count - 1; i >= 0; i--)
            {
                var eintrag = _verlauf[i];
                var zeile = new VisualElement();
                zeile.AddToClassList("verlauf-zeile");
                if (eintrag.Fremd)
                    zeile.AddToClassList("verlauf-zeile--gegner");
                if (eintrag.Rundenanfang)
                    zeile.AddToClassList("verlauf-zeile--rundenanfang");
                var symbol = new Label(eintrag.Symbol);
                symbol.AddToClassList("verlauf-symbol");
                zeile.Add(symbol);
                var text = new Label(eintrag.Text);
                text.AddToClassList("verlauf-text");
                zeile.Add(text);
                tafel.Add(zeile);
            }
            return tafel;
        }

        #endregion

        #region Verbindung

        /// <summary>
        /// Loads card data and texts for the session language, applies settings and builds the
        /// scaffold. A connection handed over from the previous scene is used as it is, with a
        /// match-found page. Otherwise a new connection is created and connected with the session's
        /// address and token. Handlers are subscribed in both cases.
        /// </summary>
        private void OnEnable()
        {
            _dokument = GetComponent<UIDocument>();
            _karten = BundledCards.Database;
            _texte = BundledCards.Catalog(Sitzung.Sprache);
            Einstellungen.Anwenden();
            BaueGeruest();
            TitelMusik.AmBrett();

            _verbindung = PartieVerbindung.NimmUebergabe();
            if (_verbindung != null)
            {
                ZeigeLage("ui.matchFound");
                _verbindung.Nachricht += BeiNachricht;
                _verbindung.Getrennt += BeiTrennung;
                return;
            }

            ZeigeLage("ui.connecting");
            _verbindung = new PartieVerbindung();
            _verbindung.Nachricht += BeiNachricht;
            _verbindung.Getrennt += BeiTrennung;
            _verbindung.Verbinde(Sitzung.ServerAdresse, Sitzung.Token);
        }

        /// <summary>
        /// Resets the show state, then unsubscribes before disposing, so no handler runs on the
        /// disposed connection.
        /// </summary>
        private void OnDisable()
        {
            SetzeVorfuehrungZurueck();
            if (_verbindung == null)
                return;
            _verbindung.Nachricht -= BeiNachricht;
            _verbindung.Getrennt -= BeiTrennung;
            _verbindung.Dispose();
            _verbindung = null;
        }

        private void Update()
        {
            // Called once per frame; the connection is processed here, on Unity's main thread.
            _verbindung?.Verarbeite();
        }

        /// <summary>
        /// Dispatches server messages by type. "authenticated" queues for a match or practice only
        /// when a deck was chosen. "matchFound" then sends the chosen deck. Types not listed are
        /// ignored.
        /// </summary>
        private void BeiNachricht(ServerMessage nachricht)
        {
            switch (nachricht.Type)
            {
                case "authenticated":
                    if (GewaehltesDeck.HasValue)
                    {
                        ZeigeLage(GegenKi ? "ui.startingPractice" : "ui.searchingMatch");
                        _verbindung.StelleAn(GegenKi);
                    }
                    else
                    {
                        ZeigeLage("ui.noDeckChosen");
                    }
                    break;

                case "queued":
                    ZeigeLage("ui.inQueue");
                    break;

                case "matchFound":
                    ZeigeLage("ui.matchFound");
                    if (GewaehltesDeck.HasValue)
                        _verbindung.WaehleDeck(GewaehltesDeck.Value);
                    break;

                case "state":
                {
                    // A new state clears the shown rejection. The board is drawn before the events
                    // are collected, so the toasts and corner land on the new stage.
                    _abweisung = null;
                    int vorher = _amZug;
                    _ansicht = nachricht.View;
                    _amZug = _ansicht.ActivePlayerIndex;
                    ZeichneBrett();
                    bool neueRunde = _ansicht.Events != null && _ansicht.Events.Any(e => e.Kind == GameEventKind.TurnStarted);
                    // The banner shows only when the active player changed and a turn has started,
                    // in this batch or earlier. On the very first state the index goes from -1 to
                    // a player, so without a TurnStarted event no banner appears.
                    if (vorher != _amZug && (neueRunde || _rundeBegonnen))
                        ZeigeZugBanner();
                    SammleAnsagen(_ansicht);
                    break;
                }

                case "actionRejected":
                    // A rejection is shown on the board when there is one; before the first state
                    // it becomes a status page.
                    _abweisung = nachricht.Error ?? "error.network.serverError";
                    if (_ansicht != null)
                        ZeichneBrett();
                    else
                        ZeigeLage(_abweisung, true);
                    break;

                case "error":
                    ZeigeLage(nachricht.Error ?? "error.network.serverError", true);
                    break;

                case "opponentLeft":
                case "matchEnded":
                    // Both endings stop the show and mark the match as over, so later disconnects
                    // are ignored and the end panel is drawn.
                    _beendet = true;
                    _ende = nachricht;
                    SchliesseAnsagen();
                    _treffer.Clear();
                    ZeigeSchluss();
                    break;
            }
        }

        /// <summary>
        /// A disconnect after the match ended shows nothing; before that it replaces the board with
        /// an error page.
        /// </summary>
        private void BeiTrennung(string schluessel)
        {
            if (_beendet)
                return;
            ZeigeLage(schluessel, true);
        }

        /// <summary>
        /// Clears the document root, adds the style sheets, and builds the root → background +
        /// content layers. It does nothing if the UIDocument has no root.
        /// </summary>
        private void BaueGeruest()
        {
            var wurzel = _dokument != null ? _dokument.rootVisualElement : null;
            if (wurzel == null)
                return;
            wurzel.Clear();
            if (grundstil != null)
                wurzel.styleSheets.Add(grundstil);
            if (stil != null)
                wurzel.styleSheets.Add(stil);
            _wurzel = new VisualElement();
            _wurzel.AddToClassList("wurzel");
            wurzel.Add(_wurzel);
            var grund = new VisualElement();
            grund.AddToClassList("grund");
            _wurzel.Add(grund);
            _inhalt = new VisualElement();
            _inhalt.AddToClassList("inhalt");
            _wurzel.Add(_inhalt);
        }

        /// <summary>
        /// A stage of fixed stage-pixel size, with the table texture when the resource is present.
        /// </summary>
        private VisualElement BaueBuehne()
        {
            var buehne = new VisualElement();
            buehne.AddToClassList("buehne");
            buehne.style.width = BuehneBreite;
            buehne.style.height = BuehneHoehe;
            var tisch = Resources.Load<Texture2D>("Brett/tisch");
            if (tisch != null)
                buehne.style.backgroundImage = new StyleBackground(tisch);
            return buehne;
        }

        /// <summary>
        /// Replaces the content with a status page and sets _buehne to null, so stage updates are
        /// skipped until the next board drawing. Practice games get a no-rating note unless the
        /// page shows an error.
        /// </summary>
        private void ZeigeLage(string schluessel, bool fehler = false)
        {
            _inhalt.Clear();
            _buehne = null;
            var vorseite = new VisualElement();
            vorseite.AddToClassList("vorseite");
            _inhalt.Add(vorseite);
            var bild = new VisualElement();
            bild.AddToClassList("vorseite-bild");
            var textur = Resources.Load<Texture2D>("Bilder/login");
            if (textur != null)
                bild.style.backgroundImage = new StyleBackground(textur);
            vorseite.Add(bild);
            var schleier = new VisualElement();
            schleier.AddToClassList("vorseite-schleier");
            vorseite.Add(schleier);
            var lage = new VisualElement();
            lage.AddToClassList("lage");
            vorseite.Add(lage);
            var text = new Label(Texte.Hole(schluessel));
            text.AddToClassList("lage-text");
            if (fehler)
                text.AddToClassList("meldung--fehler");
            lage.Add(text);
            if (GegenKi && !fehler)
            {
                var hinweis = new Label(Texte.Hole("ui.practiceNoRating"));
                hinweis.AddToClassList("hinweis");
                lage.Add(hinweis);
            }
            var zurueck = new Button(ZurueckInsMenue) { text = Texte.Hole("ui.back") };
            zurueck.AddToClassList("zierknopf");
            lage.Add(zurueck);
        }

        /// <summary>
        /// Without a view only a status page can be shown; with one, the redraw adds the end panel
        /// because _beendet is set.
        /// </summary>
        private void ZeigeSchluss()
        {
            if (_ansicht == null)
            {
                ZeigeLage(_ende?.Type == "opponentLeft" ? "ui.opponentLeft" : "ui.historyGameEnded");
                return;
            }
            ZeichneBrett();
        }

        /// <summary>
        /// Shows the turn banner unless turned off, ended or without a view, and replaces any
        /// banner still shown. Example: shown at t = 10.0 s, _bannerBis becomes 11.55; the fade
        /// starts at 1100 ms and it is removed at 1550 ms.
        /// </summary>
        private void ZeigeZugBanner()
        {
            if (!Einstellungen.ZugBannerAn)
                return;
            if (_beendet || _ansicht == null)
                return;
            _zugBanner?.RemoveFromHierarchy();
            bool du = _ansicht.ActivePlayerIndex == _ansicht.ViewerIndex;
            var banner = new VisualElement();
            banner.AddToClassList("zugbanner");
            banner.AddToClassList(du ? "zugbanner--du" : "zugbanner--gegner");
            banner.pickingMode = PickingMode.Ignore;
            var text = new Label(Texte.Hole(du ? "ui.bannerYourTurn" : "ui.bannerOpponentTurn"));
            text.AddToClassList("zugbanner-text");
            text.pickingMode = PickingMode.Ignore;
            banner.Add(text);
            _zugBanner = banner;
            _wurzel.Add(banner);
            _bannerBis = Time.realtimeSinceStartup + (ZugBannerStehzeit + ZugBannerAbgang) / 1000f;
            banner.AddToClassList("zugbanner--auftritt");
            banner.schedule.Execute(() => banner.RemoveFromClassList("zugbanner--auftritt")).StartingIn(16L);
            banner.schedule.Execute(() => banner.AddToClassList("zugbanner--abgang")).StartingIn(ZugBannerStehzeit);
            banner.schedule.Execute(banner.RemoveFromHierarchy).StartingIn(ZugBannerStehzeit + ZugBannerAbgang);
        }

        /// <summary>
        /// Leaving a running match first sends the concede through GibAuf; the main menu scene is
        /// then loaded in any case.
        /// </summary>
        private void ZurueckInsMenue()
        {
            if (!_beendet && _ansicht != null && !_ansicht.IsOver)
                _verbindung?.GibAuf();
            SceneManager.LoadScene("Hauptmenue");
        }

        #endregion

        #region Zeichnen

        /// <summary>
        /// Rebuilds the whole stage from the current view. Elements added later sit on top, so glow
        /// bands come before the creature rows, and the decision panel, corner and end panel come
        /// last. Previews are closed because their anchors are replaced, and the creature map is
        /// cleared before the rows refill it.
        /// </summary>
        private void ZeichneBrett()
        {
            if (_ansicht == null)
                return;
            SchliesseVorschau();
            _inhalt.Clear();
            _kreaturElemente.Clear();
            _buehne = BaueBuehne();
            _inhalt.Add(_buehne);

            var gegner = _ansicht.Opponent;
            var du = _ansicht.You;
            BaueWahlbaender();
            BaueKreaturenreihe(gegner, true);
            BaueKreaturenreihe(du, false);
            BaueProfil(gegner, ProfilGegnerX, ProfilGegnerY);
            BaueProfil(du, ProfilDuX, ProfilDuY);
            BaueSplitterleiste(gegner, SplitterGegnerX, SplitterGegnerY);
            BaueSplitterleiste(du, SplitterDuX, SplitterDuY);
            BaueGegnerhand(gegner);
            BaueStapel(gegner, 130f);
            BaueStapel(du, 958f);
            BaueManaleiste(gegner, 333f);
            BaueManaleiste(du, 643f);
            BaueZustandskreis();
            BaueVerlaufsbuch();
            BaueTicker();
            BaueHand();
            BaueAnsagen();
            _buehne.Add(BaueAbweisung());
            _buehne.Add(BaueEntscheidung());
            _buehne.Add(BaueEcke());
            if (_beendet)
                _buehne.Add(BaueEndtafel());
        }

        /// <summary>
        /// Places a profile so its portrait opening centres on the given point. Example: the
        /// viewer's centre (181.794, 830.812) gives a frame at left 181.794 − 0.499 × 240 = 62.034,
        /// top 830.812 − 0.4076 × 360 = 684.076. The sword is added only for the active player.
        /// </summary>
        private void BaueProfil(PlayerView spieler, float mitteX, float mitteY)
        {
            var profil = new VisualElement();
            profil.AddToClassList("profil");
            Setze(profil, mitteX - OeffnungMitteX * ProfilBreite, mitteY - OeffnungMitteY * ProfilHoehe, ProfilBreite, ProfilHoehe);
            _buehne.Add(profil);

            var portraet = new VisualElement();
            portraet.AddToClassList("profil-portraet");
            var bild = Resources.Load<Texture2D>("Brett/Meister/" + spieler.RuneMasterId);
            if (bild != null)
                portraet.style.backgroundImage = new StyleBackground(bild);
            Setze(portraet, OeffnungLinks * ProfilBreite, OeffnungOben * ProfilHoehe, OeffnungBreite * ProfilBreite, OeffnungHoehe * ProfilHoehe);
            portraet.tooltip = MeisterHinweis(spieler.RuneMasterId);
            portraet.AddToClassList("profil-portraet--klickbar");
            // Clicking the portrait shows the rune master's card when the database has it.
            portraet.RegisterCallback<ClickEvent>(_ =>
            {
                if (_karten.TryGet(spieler.RuneMasterId, out var meister))
                    ZeigeInfokarte(meister);
            });
            profil.Add(portraet);

            var rahmen = new VisualElement();
            rahmen.AddToClassList("profil-rahmen");
            rahmen.pickingMode = PickingMode.Ignore;
            var rahmenBild = Resources.Load<Texture2D>("Brett/profilrahmen");
            if (rahmenBild != null)
                rahmen.style.backgroundImage = new StyleBackground(rahmenBild);
            Setze(rahmen, 0f, 0f, ProfilBreite, ProfilHoehe);
            profil.Add(rahmen);

            BaueRunenkreise(spieler, profil);

            var leben = new Label(spieler.Life.ToString());
            leben.AddToClassList("leben-zahl");
            KreisMitte(leben, LebenX, LebenY, LebenD);
            leben.tooltip = Texte.Hole("ui.lifeTooltip");
            profil.Add(leben);

            BaueWahnsinn(spieler, profil);

            var plakette = new Label(Kurzname(spieler.RuneMasterId));
            plakette.AddToClassList("profil-plakette");
            Setze(plakette,
                BandX * ProfilBreite - BandBreite * ProfilBreite / 2f,
                BandY * ProfilHoehe - BandHoehe * ProfilHoehe / 2f - BandTextHoch,
                BandBreite * ProfilBreite,
                BandHoehe * ProfilHoehe);
            plakette.tooltip = VollerName(spieler.RuneMasterId) + KontoZusatz(spieler);
            profil.Add(plakette);

            if (_ansicht.ActivePlayerIndex != spieler.Index)
                return;
            var schwert = new VisualElement();
            schwert.AddToClassList("schwert");
            var schwertBild = Resources.Load<Texture2D>("Brett/schwert");
            if (schwertBild != null)
                schwert.style.backgroundImage = new StyleBackground(schwertBild);
            Setze(schwert, mitteX + 135f, mitteY + 8f, 36f, 54f);
            schwert.tooltip = Texte.Hole(spieler.Index == _ansicht.ViewerIndex ? "ui.yourTurn" : "ui.opponentTurn");
            _buehne.Add(schwert);
        }

        /// <summary>
        /// Draws a circle for each rune that is active or still fading out, through Blende. The
        /// image is scaled up so its ring matches the circle: index 0 is 0.1318 × 240 / 0.73 ≈ 43.3
        /// px. The tooltip adds the high rune's text when there is one, and a click then opens it.
        /// </summary>
        private void BaueRunenkreise(PlayerView spieler, VisualElement tafel)
        {
            for (int i = 0; i < RuneNames.All.Length; i++)
            {
                var rune = RuneNames.All[i];
                var aktiv = spieler.Runes.FirstOrDefault(r => r.Rune == rune);
                var stand = Blende(RunenSchluessel(spieler.Index, rune), aktiv != null);
                if (stand == Blendstand.Weg)
                    continue;

                var glanz = new VisualElement();
                glanz.AddToClassList("rune-glanz");
                glanz.pickingMode = PickingMode.Position;
                var bild = Resources.Load<Texture2D>("Brett/Runen/" + rune.ToString().ToLowerInvariant());
                if (bild != null)
                    glanz.style.backgroundImage = new StyleBackground(bild);
                float groesse = RunenkreisD[i] * ProfilBreite / RuneRingAnteil;
                Setze(glanz, RunenkreisX[i] * ProfilBreite - groesse / 2f, RunenkreisY[i] * ProfilHoehe - RuneRingMitteY * groesse, groesse, groesse);

                string name = Texte.Hole("ui.rune." + rune);
                string text = aktiv == null
                    ? name
                    : Texte.Hole(aktiv.NourishedThisPhase ? "ui.runeNourished" : "ui.runeActive", name);
                var hoheRune = _karten.HighRuneOf(rune);
                glanz.tooltip = hoheRune == null ? text : text + "\n\n" + _texte.TextOf(hoheRune);
                if (hoheRune != null)
                    glanz.RegisterCallback<ClickEvent>(_ => ZeigeInfokarte(hoheRune));
                tafel.Add(glanz);
                SetzeBlende(glanz, stand, "rune-glanz");
            }
        }

        /// <summary>
        /// Madness is runes × (runes − 1): no marker for 0 or 1 rune, "−2" for two runes, "−6" for
        /// three.
        /// </summary>
        private void BaueWahnsinn(PlayerView spieler, VisualElement tafel)
        {
            int runen = spieler.Runes.Count;
            int wahnsinn = runen * (runen - 1);
            if (wahnsinn <= 0)
                return;
            var marker = new VisualElement();
            marker.AddToClassList("wahnsinn-marker");
            marker.pickingMode = PickingMode.Ignore;
            var bild = Resources.Load<Texture2D>("Brett/wahnsinn");
            if (bild != null)
                marker.style.backgroundImage = new StyleBackground(bild);
            float x = WahnsinnX * ProfilBreite;
            float y = WahnsinnY * ProfilHoehe - WahnsinnHoch;
            float ring = WahnsinnD * ProfilBreite / WahnsinnRingAnteil;
            Setze(marker, x - ring / 2f, y - WahnsinnRingMitteY * ring, ring, ring);
            tafel.Add(marker);

            float kreis = WahnsinnD * ProfilBreite;
            var zahl = new Label("−" + wahnsinn);
            zahl.AddToClassList("wahnsinn-zahl");
            Setze(zahl, x - kreis / 2f, y - kreis / 2f, kreis, kreis);
            zahl.tooltip = Texte.Hole("ui.madnessTooltip", runen, wahnsinn);
            tafel.Add(zahl);
        }

        /// <summary>
        /// Places an element as a square whose diameter is a fraction of the profile width, centred
        /// on fractional coordinates; the life circle is 0.2109 × 240 ≈ 50.6 px.
        /// </summary>
        private static void KreisMitte(VisualElement element, float x, float y, float d)
        {
            float groesse = d * ProfilBreite;
            Setze(element, x * ProfilBreite - groesse / 2f, y * ProfilHoehe - groesse / 2f, groesse, groesse);
        }

        /// <summary>
        /// A lookup result equal to the key counts as missing, and the full name is used instead.
        /// </summary>
        private string Kurzname(string meisterId)
        {
            string schluessel = "ui.masterShort." + meisterId;
            string kurz = Texte.Hole(schluessel);
            return kurz != schluessel ? kurz : VollerName(meisterId);
        }

        private string MeisterHinweis(string meisterId)
        {
            if (!_karten.TryGet(meisterId, out var meister))
                return meisterId;
            string text = _texte.TextOf(meister);
            string name = _texte.NameOf(meister);
            return string.IsNullOrWhiteSpace(text) ? name : name + "\n\n" + text;
        }

        private string VollerName(string meisterId)
        {
            return _karten.TryGet(meisterId, out var meister) ? _texte.NameOf(meister) : meisterId;
        }

        /// <summary>
        /// Adds " — " and the account name to the master name in the tooltip, or nothing when the
        /// display name is empty.
        /// </summary>
        private static string KontoZusatz(PlayerView spieler)
        {
            return string.IsNullOrEmpty(spieler.DisplayName) ? "" : " — " + spieler.DisplayName;
        }

        /// <summary>
        /// Draws one crystal slot per rune in LeistenRunen with the shard count of that rune. The
        /// count sits above the crystal for the opponent and below it for the viewer. A forge gem
        /// is added for a forgeable rune only for the viewer in the main phase, and a click sends
        /// the first three matching shard IDs. The crystal is 97 × 0.4653 / 0.88 ≈ 51.3 high, about
        /// 34.2 wide, with a half-height of about 22.6.
        /// </summary>
        private void BaueSplitterleiste(PlayerView spieler, float mitteX, float mitteY)
        {
            var leiste = new VisualElement();
            leiste.AddToClassList("splitterleiste");
            Setze(leiste, mitteX - SplitterleisteBreite / 2f, mitteY - SplitterleisteHoehe / 2f, SplitterleisteBreite, SplitterleisteHoehe);
            var grund = Resources.Load<Texture2D>("Brett/splitter-aus");
            if (grund != null)
                leiste.style.backgroundImage = new StyleBackground(grund);
            _buehne.Add(leiste);

            var aktiveRunen = spieler.Runes.Select(r => r.Rune).ToHashSet();
            bool schmieden = spieler.Index == _ansicht.ViewerIndex && Ist("MainPhaseDecision");
            bool gegner = spieler.Index != _ansicht.ViewerIndex;
            float hoehe = SplitterleisteHoehe * KristallHoehe / SplitterKristallHoehe;
            float breite = hoehe * SplitterVerhaeltnis;
            float halb = SplitterleisteHoehe * KristallHoehe / 2f;

            for (int i = 0; i < LeistenRunen.Length; i++)
            {
                var rune = LeistenRunen[i];
                var splitter = spieler.Shards
                    .Where(sp => _karten.TryGet(sp.CardId, out var d) && d is DeckCardDefinition karte && karte.Rune == rune)
                    .ToList();
                var stand = Blende(SplitterSchluessel(spieler.Index, rune), splitter.Count > 0);
                bool schmiedbar = splitter.Count >= 3 && !aktiveRunen.Contains(rune);
                float x = KristallX[i] * SplitterleisteBreite;
                float y = KristallY * SplitterleisteHoehe;

                if (stand != Blendstand.Weg)
                {
                    var kristall = new VisualElement();
                    kristall.AddToClassList("splitter-kristall");
                    kristall.pickingMode = PickingMode.Ignore;
                    var bild = Resources.Load<Texture2D>("Brett/Splitter/" + rune.ToString().ToLowerInvariant());
                    if (bild != null)
                        kristall.style.backgroundImage = new StyleBackground(bild);
                    Setze(kristall, x - SplitterMitteX * breite, y - SplitterMitteY * hoehe, breite, hoehe);
                    leiste.Add(kristall);
                    SetzeBlende(kristall, stand, "splitter-kristall");
                }

                if (splitter.Count > 0)
                {
                    var zahl = new Label(splitter.Count.ToString());
                    zahl.AddToClassList("splitter-zahl");
                    zahl.pickingMode = PickingMode.Ignore;
                    Setze(zahl, x - 11f, gegner ? y - halb - 2f - 22f : y + halb + 2f, 22f, 22f);
                    leiste.Add(zahl);
                }

                if (schmiedbar && schmieden)
                {
                    var gemme = new VisualElement();
                    gemme.AddToClassList("gemme--schmiedbar");
                    Setze(gemme, x - breite / 2f, y - halb, breite, halb * 2f);
                    leiste.Add(gemme);
                    gemme.tooltip = Texte.Hole("ui.forgeHint", Texte.Hole("ui.rune." + rune));
                    var drei = splitter.Take(3).Select(sp => sp.InstanceId).ToList();
                    gemme.RegisterCallback<ClickEvent>(_ =>
                        Schicke(new ActionMessage { Kind = "forge", Rune = rune.ToString(), ShardIds = drei }));
                }
            }
        }

        /// <summary>
        /// Builds a small crystal icon; hoehe is the visible crystal height, so the image grows to
        /// hoehe / 0.88. The 26 px used on creatures becomes about 29.5 high.
        /// </summary>
        private static VisualElement Splitterzeichen(Rune rune, float hoehe)
        {
            float voll = hoehe / SplitterKristallHoehe;
            var zeichen = new VisualElement();
            zeichen.AddToClassList("splitter-zeichen");
            zeichen.pickingMode = PickingMode.Ignore;
            zeichen.style.width = voll * SplitterVerhaeltnis;
            zeichen.style.height = voll;
            var bild = Resources.Load<Texture2D>("Brett/Splitter/" + rune.ToString().ToLowerInvariant());
            if (bild != null)
                zeichen.style.backgroundImage = new StyleBackground(bild);
            return zeichen;
        }

        /// <summary>
        /// Draws glow bands over the rows where the current decision wants clicks, and none when
        /// glow is off or nothing is pending for the viewer. For blocks the band sits on the
        /// viewer's row once an attacker is picked, and on the opponent's row before that.
        /// </summary>
        private void BaueWahlbaender()
        {
            if (!Einstellungen.SchimmerAn)
                return;
            var offen = _ansicht.Pending;
            if (offen == null || !offen.IsYours)
                return;
            switch (offen.Kind)
            {
                case "DeclareAttackersDecision":
                    if (offen.EligibleAttackerIds.Count > 0)
                        Wahlband(false, _ansicht.You.Creatures.Count, "wahlband--angriff");
                    break;
                case "DeclareBlockersDecision":
                    if (offen.EligibleBlockerIds.Count <= 0)
                        break;
                    if (_blockZiel.HasValue)
                        Wahlband(false, _ansicht.You.Creatures.Count, "wahlband--block");
                    else
                        Wahlband(true, _ansicht.Opponent.Creatures.Count, "wahlband--gefahr");
                    break;
                case "ChooseDecision":
                    if (offen.Scope != ChoiceScope.Creatures)
                        break;
                    if (_ansicht.You.Creatures.Any(k => offen.Options.Contains(k.InstanceId)))
                        Wahlband(false, _ansicht.You.Creatures.Count, "wahlband--wahl");
                    if (_ansicht.Opponent.Creatures.Any(k => offen.Options.Contains(k.InstanceId)))
                        Wahlband(true, _ansicht.Opponent.Creatures.Count, "wahlband--wahl");
                    break;
            }
        }

        /// <summary>
        /// Draws a pulsing glow behind a row of the given card count. Example: 3 cards give 3 × 134
        /// + 24 = 426 px, left 960 − 213 = 747. Layers are added largest first, so the smaller and
        /// more opaque ones lie on top.
        /// </summary>
        private void Wahlband(bool oben, int karten, string klasse)
        {
            if (karten <= 0)
                return;
            float breite = karten * FeldkarteSchritt + 24f;
            float y = oben ? ReiheGegnerVonOben : BuehneHoehe - ReiheDuVonUnten - FeldkarteHoehe;
            var band = new VisualElement();
            band.AddToClassList("schimmer");
            band.AddToClassList(klasse);
            band.pickingMode = PickingMode.Ignore;
            Setze(band, BuehneBreite / 2f - breite / 2f, y, breite, FeldkarteHoehe);
            _buehne.Add(band);
            for (int i = SchimmerStufen.Length - 1; i >= 0; i--)
            {
                float stufe = SchimmerStufen[i];
                var lage = new VisualElement();
                lage.AddToClassList("schimmer-lage");
                lage.pickingMode = PickingMode.Ignore;
                lage.style.opacity = SchimmerDeckkraft[i];
                float rundung = 10f + stufe * 1.1f;
                lage.style.borderTopLeftRadius = rundung;
                lage.style.borderTopRightRadius = rundung;
                lage.style.borderBottomLeftRadius = rundung;
                lage.style.borderBottomRightRadius = rundung;
                Setze(lage, -stufe, -stufe, breite + 2f * stufe, FeldkarteHoehe + 2f * stufe);
                band.Add(lage);
            }
            Pulsen(band, "schimmer--hell");
        }

        /// <summary>
        /// Lays out a creature row, centred in a 1100 px strip. When full steps do not fit they
        /// shrink: 10 creatures give (1100 − 124) / 9 ≈ 108.4, total 1100. The 42 px floor can
        /// overflow the strip: 25 creatures give 24 × 42 + 124 = 1132, left −16.
        /// </summary>
        private void BaueKreaturenreihe(PlayerView spieler, bool oben)
        {
            var reihe = new VisualElement();
            reihe.AddToClassList("kreaturenreihe");
            reihe.style.position = Position.Absolute;
            reihe.style.left = (BuehneBreite - ReiheBreite) / 2f;
            reihe.style.width = ReiheBreite;
            reihe.style.height = FeldkarteHoehe;
            reihe.style.top = oben ? ReiheGegnerVonOben : BuehneHoehe - ReiheDuVonUnten - FeldkarteHoehe;
            _buehne.Add(reihe);

            int anzahl = spieler.Creatures.Count;
            if (anzahl == 0)
                return;
            float schritt = FeldkarteSchritt;
            if (anzahl > 1 && anzahl * FeldkarteSchritt > ReiheBreite)
            {
                schritt = (ReiheBreite - FeldkarteBreite) / (anzahl - 1);
                if (schritt < FeldkarteSchrittEng)
                    schritt = FeldkarteSchrittEng;
            }
            float gesamt = (anzahl - 1) * schritt + FeldkarteBreite;
            float links = (ReiheBreite - gesamt) / 2f;
            for (int i = 0; i < anzahl; i++)
            {
                var karte = BaueKreatur(spieler.Creatures[i], spieler);
                karte.style.position = Position.Absolute;
                karte.style.left = links + i * schritt;
                karte.style.top = 0f;
                // Overlapping cards come to the front on hover so the full card is visible.
                karte.RegisterCallback<MouseEnterEvent>(_ => karte.BringToFront());
                reihe.Add(karte);
            }
        }

        private VisualElement BaueKreatur(CreatureView kreatur, PlayerView besitzer)
        {
            var karte = new VisualElement();
            karte.AddToClassList("feldkarte");
            karte.style.width = FeldkarteBreite;
            karte.style.height = FeldkarteHoehe;
            if (kreatur.IsTapped)
                karte.AddToClassList("feldkarte--getappt");
            if (kreatur.IsAttacking)
                karte.AddToClassList("feldkarte--angreifend");

            var bild = KartenBild(kreatur.CardId);
            if (bild != null)
            {
                karte.style.backgroundImage = new StyleBackground(bild);
            }
            else if (_karten.TryGet(kreatur.CardId, out var definition))
            {
                var name = new Label(_texte.NameOf(definition));
                name.AddToClassList("feldkarte-name");
                karte.Add(name);
            }

            // Shows attack and remaining health, which is Health minus Damage.
            var werte = new Label(string.Format("{0} / {1}", kreatur.Attack, kreatur.Health - kreatur.Damage));
            werte.AddToClassList("feldkarte-werte");
            werte.pickingMode = PickingMode.Ignore;
            karte.Add(werte);

            if (kreatur.HasSummoningSickness)
            {
                var marke = new Label("⧗");
                marke.AddToClassList("feldmarke");
                marke.AddToClassList("feldmarke--wartezeit");
                marke.pickingMode = PickingMode.Ignore;
                marke.tooltip = Texte.Hole("ui.markSick");
                karte.Add(marke);
            }

            if (kreatur.AttachedShardIds.Count > 0)
            {
                var band = new VisualElement();
                band.AddToClassList("splitterband");
                band.pickingMode = PickingMode.Ignore;
                karte.Add(band);
                foreach (int id in kreatur.AttachedShardIds)
                {
                    // Attached shards are looked up among the owner's shards first, then among
                    // both players' shards. Shards that cannot be resolved get no icon.
                    var splitter = besitzer.Shards.FirstOrDefault(sp => sp.InstanceId == id)
                        ?? _ansicht.You.Shards.Concat(_ansicht.Opponent.Shards).FirstOrDefault(sp => sp.InstanceId == id);
                    if (splitter != null && _karten.TryGet(splitter.CardId, out var splitterKarte) && splitterKarte is DeckCardDefinition deckKarte)
                        band.Add(Splitterzeichen(deckKarte.Rune, 26f));
                }
            }

            // Registered before RuesteKreatur so hit animations can find this card by instance ID.
            _kreaturElemente[kreatur.InstanceId] = karte;
            RuesteKreatur(karte, kreatur);
            return karte;
        }

        private void BaueManaleiste(PlayerView spieler, float mitteY)
        {
            var leiste = new VisualElement();
            leiste.AddToClassList("manaleiste");
            Setze(leiste, 1630f, mitteY - ManaleisteHoehe / 2f, ManaleisteBreite, ManaleisteHoehe);
            var grund = Resources.Load<Texture2D>("Brett/mana-aus");
            if (grund != null)
                leiste.style.backgroundImage = new StyleBackground(grund);
            _buehne.Add(leiste);

            // Maximum mana is base mana plus mana stones; the label shows available / maximum.
            int hoechstens = spieler.BaseManaMax + spieler.ManaStoneCount;
            var zahl = new Label(string.Format("{0} / {1}", spieler.AvailableMana, hoechstens));
            zahl.AddToClassList("mana-zahl");
            zahl.pickingMode = PickingMode.Ignore;
            Setze(zahl,
                ManaFeldLinks * ManaleisteBreite,
                ManaFeldOben * ManaleisteHoehe - ManaZahlHoch,
                ManaFeldBreite * ManaleisteBreite,
                ManaFeldHoehe * ManaleisteHoehe);
            leiste.Add(zahl);

            float stein = 26f;
            var steinBild = Resources.Load<Texture2D>("Brett/mana-an");
            for (int i = 0; i < ManasteinAnteilX.Length && i < spieler.ManaStoneCount; i++)
            {
                var manastein = new VisualElement();
                manastein.AddToClassList("manastein");
                manastein.pickingMode = PickingMode.Ignore;
                if (steinBild != null)
                    manastein.style.backgroundImage = new StyleBackground(steinBild);
                Setze(manastein, ManasteinAnteilX[i] * ManaleisteBreite - stein / 2f, ManasteinAnteilY * ManaleisteHoehe - stein / 2f, stein, stein);
                leiste.Add(manastein);
            }
            leiste.tooltip = Texte.Hole("ui.manaTooltip", spieler.AvailableMana, hoechstens, spieler.ManaStoneCount);
        }

        /// <summary>
        /// Builds the state circle. It ends the main phase, or confirms attackers or blocks with
        /// the current picks, and is disabled in any other situation. It pulses when the viewer has
        /// the main phase and KannNochHandeln finds nothing left to do.
        /// </summary>
        private void BaueZustandskreis()
        {
            var offen = _ansicht.Pending;
            bool meins = offen != null && offen.IsYours;
            string schluessel;
            Action tuwas;
            if (meins && offen.Kind == "MainPhaseDecision")
            {
                schluessel = "ui.stateToCombat";
                tuwas = () => Schicke(new ActionMessage { Kind = "endMain" });
            }
            else if (meins && offen.Kind == "DeclareAttackersDecision")
            {
                schluessel = _auswahl.Count > 0 ? "ui.stateAttack" : "ui.stateNoAttack";
                tuwas = () => Schicke(new ActionMessage { Kind = "declareAttackers", AttackerIds = _auswahl.ToList() });
            }
            else if (meins && offen.Kind == "DeclareBlockersDecision")
            {
                schluessel = _bloecke.Count > 0 ? "ui.confirmBlock" : "ui.blockNone";
                tuwas = () => Schicke(new ActionMessage
                {
                    Kind = "declareBlockers",
                    Blocks = _bloecke.Select(p => new BlockMessage { AttackerId = p.Key, BlockerId = p.Value }).ToList()
                });
            }
            else
            {
                schluessel = meins ? "ui.stateYourTurn" : "ui.stateOpponent";
                tuwas = () => { };
            }

            bool aktiv = meins && (offen.Kind == "MainPhaseDecision"
                || offen.Kind == "DeclareAttackersDecision"
                || offen.Kind == "DeclareBlockersDecision");
            var kreis = new Button(tuwas) { text = Texte.Hole(schluessel) };
            kreis.AddToClassList("zustandskreis");
            if (!aktiv)
                kreis.AddToClassList("zustandskreis--passiv");
            kreis.SetEnabled(aktiv);
            var bild = Resources.Load<Texture2D>("Brett/zustandskreis");
            if (bild != null)
                kreis.style.backgroundImage = new StyleBackground(bild);
            Setze(kreis, ZustandskreisX - ZustandskreisGroesse / 2f, ZustandskreisY - ZustandskreisGroesse / 2f, ZustandskreisGroesse, ZustandskreisGroesse);
            kreis.tooltip = Texte.Hole("ui.roundNumber", _ansicht.RoundCounter);
            _buehne.Add(kreis);

            if (!meins || offen.Kind != "MainPhaseDecision" || KannNochHandeln())
                return;
            kreis.AddToClassList("pulsiert");
            Pulsen(kreis, "pulsiert--gross");
        }

        private void BaueStapel(PlayerView spieler, float mitteY)
        {
            // The deck is flagged as short at three cards or fewer; the graveyard gets no hint
            // line.
            Stapel(spieler.DeckCount, 1700f, mitteY, "ui.deckLeft", "ui.deckShort", "ui.deckNotBrowsable", spieler.DeckCount <= 3);
            Stapel(spieler.Graveyard.Count, 1820f, mitteY, "ui.graveyardCount", "ui.graveyardShort", null, false);
        }

        private void Stapel(int anzahl, float mitteX, float mitteY, string titelSchluessel, string kurzSchluessel, string hinweisSchluessel, bool knapp)
        {
            var stapel = new VisualElement();
            stapel.AddToClassList("stapel");
            if (knapp)
                stapel.AddToClassList("stapel--knapp");
            var bild = Resources.Load<Texture2D>("Brett/deck");
            if (bild != null)
                stapel.style.backgroundImage = new StyleBackground(bild);
            Setze(stapel, mitteX - StapelBreite / 2f, mitteY - StapelHoehe / 2f, StapelBreite, StapelHoehe);
            stapel.tooltip = Texte.Hole(titelSchluessel, anzahl)
                + (hinweisSchluessel == null ? "" : "\n" + Texte.Hole(hinweisSchluessel));
            var zahl = new Label(anzahl.ToString());
            zahl.AddToClassList("stapel-zahl");
            zahl.pickingMode = PickingMode.Ignore;
            stapel.Add(zahl);
            _buehne.Add(stapel);

            var name = new Label(Texte.Hole(kurzSchluessel));
            name.AddToClassList("stapel-name");
            name.pickingMode = PickingMode.Ignore;
            Setze(name, mitteX - StapelBreite / 2f, mitteY - StapelHoehe / 2f - 15f, StapelBreite, 14f);
            _buehne.Add(name);
        }

        private void BaueGegnerhand(PlayerView gegner)
        {
            var hand = new VisualElement();
            hand.AddToClassList("gegnerhand");
            var bild = Resources.Load<Texture2D>("Brett/gegnerhand");
            if (bild != null)
                hand.style.backgroundImage = new StyleBackground(bild);
            Setze(hand, 310f, 88f, 78f, 78f);
            hand.tooltip = Texte.Hole("ui.opponentHand", gegner.HandCount);
            _buehne.Add(hand);
            var zahl = new Label(gegner.HandCount.ToString());
            zahl.AddToClassList("gegnerhand-zahl");
            zahl.pickingMode = PickingMode.Ignore;
            Setze(zahl, 388f, 112f, 40f, 34f);
            _buehne.Add(zahl);
        }

        /// <summary>
        /// Draws the viewer's hand in a row that ignores the mouse so only the cards take clicks,
        /// with first and last cards marked. A count label against a limit of 7 is right-aligned to
        /// the row's estimated edge. Example with 5 cards: right edge 960 + 295 + 12 = 1267, top
        /// 917 − 20 − 26 = 871. More than 7 cards are flagged.
        /// </summary>
        private void BaueHand()
        {
            var hand = new VisualElement();
            hand.AddToClassList("hand");
            hand.style.position = Position.Absolute;
            hand.style.left = 380f;
            hand.style.width = 1160f;
            hand.style.height = HandkarteHoehe;
            hand.style.top = 859f;
            hand.pickingMode = PickingMode.Ignore;
            _buehne.Add(hand);

            foreach (var karte in _ansicht.You.Hand)
                hand.Add(BaueHandkarte(karte));
            if (hand.childCount >= 2)
            {
                hand[0].AddToClassList("handkarte--links");
                hand[hand.childCount - 1].AddToClassList("handkarte--rechts");
            }

            int anzahl = _ansicht.You.Hand.Count;
            if (anzahl <= 0)
                return;
            float rechts = BuehneBreite / 2f + HandkarteSchritt * anzahl / 2f + 12f;
            float oben = hand.style.top.value.value + 58f;
            var zahl = new Label(Texte.Hole("ui.handCount", anzahl, 7));
            zahl.AddToClassList("hand-zahl");
            zahl.pickingMode = PickingMode.Ignore;
            zahl.tooltip = Texte.Hole("ui.yourHand", anzahl, 7);
            Setze(zahl, rechts - HandZahlBreite, oben - HandZahlAbstand - HandZahlHoehe, HandZahlBreite, HandZahlHoehe);
            if (anzahl > 7)
                zahl.AddToClassList("hand-zahl--zuviel");
            _buehne.Add(zahl);
        }

        /// <summary>
        /// A card with no deck definition becomes a bare face showing its raw card ID and gets no
        /// handlers.
        /// </summary>
        private VisualElement BaueHandkarte(CardView karte)
        {
            if (!_karten.TryGet(karte.CardId, out var definition) || !(definition is DeckCardDefinition d))
            {
                var leer = new VisualElement();
                leer.AddToClassList("karte-voll");
                leer.Add(new Label(karte.CardId));
                return leer;
            }
            var element = BaueKartenAnsicht(d, false);
            element.style.width = HandkarteBreite;
            element.style.height = HandkarteHoehe;
            RuesteHandkarte(element, karte, d);
            return element;
        }

        /// <summary>
        /// The book toggles the floating history panel, and the redraw adds or drops the panel.
        /// </summary>
        private void BaueVerlaufsbuch()
        {
            var buch = new Button(() =>
            {
                _verlaufOffen = !_verlaufOffen;
                ZeichneBrett();
            });
            buch.AddToClassList("buch");
            var bild = Resources.Load<Texture2D>("Brett/buch");
            if (bild != null)
                buch.style.backgroundImage = new StyleBackground(bild);
            Setze(buch, 168f, 436f, 84f, 68f);
            buch.tooltip = Texte.Hole("ui.historyTitle");
            _buehne.Add(buch);
            if (!_verlaufOffen)
                return;
            var verlauf = BaueVerlauf();
            verlauf.AddToClassList("verlauf-schwebend");
            Setze(verlauf, 258f, 228f, 340f, 480f);
            _buehne.Add(verlauf);
        }

        /// <summary>
        /// Always added, even when empty; with no rejection it gets only the empty class.
        /// </summary>
        private VisualElement BaueAbweisung()
        {
            var abweisung = new Label(_abweisung == null ? "" : Texte.Hole(_abweisung));
            abweisung.AddToClassList("abweisung");
            abweisung.pickingMode = PickingMode.Ignore;
            if (_abweisung == null)
                abweisung.AddToClassList("abweisung--leer");
            Setze(abweisung, 560f, 492f, 800f, 46f);
            return abweisung;
        }

        /// <summary>
        /// The viewer wins when the opponent left or the winner index is the viewer's. The rating
        /// line appears only when both values are present: 1500 to 1516 shows a change of 16.
        /// Without ratings, practice games show the no-rating note.
        /// </summary>
        private VisualElement BaueEndtafel()
        {
            var schleier = new VisualElement();
            schleier.AddToClassList("endschleier");
            var tafel = new VisualElement();
            tafel.AddToClassList("endtafel");
            schleier.Add(tafel);

            bool gegnerWeg = _ende?.Type == "opponentLeft";
            bool gewonnen = gegnerWeg || (_ansicht != null && _ende?.WinnerIndex == _ansicht.ViewerIndex);
            var titel = new Label(Texte.Hole(gewonnen ? "ui.youWon" : "ui.youLost"));
            titel.AddToClassList("endtafel-titel");
            titel.AddToClassList(gewonnen ? "meldung--gut" : "meldung--fehler");
            tafel.Add(titel);

            if (gegnerWeg)
            {
                var weg = new Label(Texte.Hole("ui.opponentLeft"));
                weg.AddToClassList("lage-text");
                tafel.Add(weg);
            }

            if (_ende?.RatingBefore is int vorher && _ende?.RatingAfter is int nachher)
            {
                var wertung = new Label(Texte.Hole("ui.ratingChange", vorher, nachher, nachher - vorher));
                wertung.AddToClassList("lage-text");
                tafel.Add(wertung);
            }
            else if (GegenKi)
            {
                var hinweis = new Label(Texte.Hole("ui.practiceNoRating"));
                hinweis.AddToClassList("hinweis");
                tafel.Add(hinweis);
            }

            var zurueck = new Button(ZurueckInsMenue) { text = Texte.Hole("ui.back") };
            zurueck.AddToClassList("zierknopf");
            tafel.Add(zurueck);
            return schleier;
        }

        #endregion

        #region Freigabe

        /// <summary>
        /// Fade keys combine player index, piece kind and rune, so the same rune is tracked
        /// separately per player and per kind.
        /// </summary>
        private static string RunenSchluessel(int spieler, Rune rune) => spieler + ":rune:" + rune;

        private static string SplitterSchluessel(int spieler, Rune rune) => spieler + ":splitter:" + rune;

        /// <summary>
        /// Fade state machine for board pieces, which are rebuilt from scratch on every redraw. If
        /// the piece should show, the first call returns Neu and later calls return Da. Once it
        /// should no longer show, it returns Geht for AusblendDauer (700 ms), then Weg. A piece
        /// that returns during its fade-out has the fade cancelled and is treated as present.
        /// </summary>
        private Blendstand Blende(string schluessel, bool soll)
        {
            if (soll)
            {
                _ausblendend.Remove(schluessel);
                return _eingeblendet.Add(schluessel) ? Blendstand.Neu : Blendstand.Da;
            }
            if (_eingeblendet.Remove(schluessel))
            {
                _ausblendend.Add(schluessel);
                // After the fade time, redraw once so the piece is dropped as Weg. The redraw
                // happens only if the key is still fading; a piece that came back in the meantime
                // has already been removed from _ausblendend and triggers nothing.
                _wurzel.schedule.Execute(() =>
                {
                    if (_ausblendend.Remove(schluessel))
                        ZeichneBrett();
                }).StartingIn(AusblendDauer);
                return Blendstand.Geht;
            }
            return _ausblendend.Contains(schluessel) ? Blendstand.Geht : Blendstand.Weg;
        }

        /// <summary>
        /// Neu adds the entry class and removes it after 16 ms so its transition plays. Geht adds
        /// the exit class after 16 ms. Da and Weg need nothing.
        /// </summary>
        private static void SetzeBlende(VisualElement element, Blendstand stand, string klasse)
        {
            switch (stand)
            {
                case Blendstand.Neu:
                    element.AddToClassList(klasse + "--auftritt");
                    element.schedule.Execute(() => element.RemoveFromClassList(klasse + "--auftritt")).StartingIn(16L);
                    break;
                case Blendstand.Geht:
                    element.schedule.Execute(() => element.AddToClassList(klasse + "--abgang")).StartingIn(16L);
                    break;
            }
        }

        /// <summary>
        /// Positions an element absolutely within its parent, in stage pixels when the parent is
        /// the stage.
        /// </summary>
        private static void Setze(VisualElement element, float links, float oben, float breite, float hoehe)
        {
            element.style.position = Position.Absolute;
            element.style.left = links;
            element.style.top = oben;
            element.style.width = breite;
            element.style.height = hoehe;
        }

        #endregion

        #region Typen

        /// <summary>
        /// One toast: Fremd picks the top (opponent) column, Schlecht the bad-news style, and
        /// Geboren is its realtime birth in seconds, used for expiry and timing.
        /// </summary>
        private sealed class Ansage
        {
            public string Symbol;
            public string Text;
            public DeckCardDefinition Karte;
            public bool Fremd;
            public bool Schlecht;
            public float Geboren;
        }

        /// <summary>
        /// One queued hit: target and source creature instance IDs and the damage amount; a source
        /// not on the board is simply not marked.
        /// </summary>
        private struct Treffer
        {
            public int ZielId;
            public int QuelleId;
            public int Menge;
        }

        /// <summary>
        /// One history line; Fremd styles opponent entries and Rundenanfang marks the start of a
        /// turn.
        /// </summary>
        private struct Verlaufseintrag
        {
            public string Symbol;
            public string Text;
            public bool Fremd;
            public bool Rundenanfang;
        }

        #endregion
    }
}
