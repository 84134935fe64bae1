/*
 * Holds the main menu's layout constants and per-panel state, measured on a 1920 by 1080 stage,
 * and draws the avatar selection overlay. ZeigeAvatarwahl preselects the session's current avatar,
 * clears the busy flag and the scroll position, then hands off to ZeichneAvatarwahl.
 * ZeichneAvatarwahl opens the overlay and builds a backdrop image, a window, a scrolling portrait
 * grid and a footer. A click on a portrait stores its id and the current scroll offset in fields,
 * then redraws the whole overlay. Each build therefore recomputes the highlight and the save
 * button's enabled state from those fields. Saving runs as a coroutine, and cancelling closes the
 * overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;
using Galsanix.Cards.Localization;
using Galsanix.Netzwerk;
using UnityEngine;
using UnityEngine.UIElements;

namespace Galsanix.UI
{
    /// <summary>
    /// Das gesamte Hauptmenue wird hier im Programmcode entworfen und gezeichnet; nur die
    /// Absicht ist festgelegt. Die Wirkung wird ueber Stylesheets gesteuert.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed partial class Hauptmenue : MonoBehaviour
    {
        private const float AvatarFensterBreite = 780f;

        private const float AvatarFensterHoehe = 569f;

        /// <summary>
        /// Together with AvatarFensterOben this centres the window on the stage: (1920 - 780) / 2 =
        /// 570 and (1080 - 569) / 2 = 255.5. The code, profile and table windows use the same box.
        /// </summary>
        private const float AvatarFensterLinks = 570f;

        private const float AvatarFensterOben = 255.5f;

        private const float AvatarTitelOben = 34f;

        private const float AvatarStrichOben = 92f;

        /// <summary>
        /// Five portraits per row, so BaueAvatargitter takes the column from i % 5 and the row from
        /// i / 5.
        /// </summary>
        private const int AvatarSpalten = 5;

        private const float AvatarLuft = 18f;

        /// <summary>
        /// AvatarGroesse plus AvatarLuft gives AvatarSchritt (118 + 18 = 136), so neighbouring
        /// portraits are 18 apart. A full row is 5 * 136 - 18 = 662 wide, with no trailing gap.
        /// </summary>
        private const float AvatarGroesse = 118f;

        private const float AvatarSchritt = 136f;

        /// <summary>
        /// The scroll view runs from here down to AvatarGitterUnten, 422 - 128 = 294 high. Two rows
        /// (2 * 136 - 18 = 254) fit, and a third row makes the list scroll.
        /// </summary>
        private const float AvatarGitterOben = 128f;

        private const float AvatarGitterUnten = 422f;

        /// <summary>
        /// Width reserved right of the grid for the vertical scroller, which makes the scroll view
        /// this much wider than the grid.
        /// </summary>
        private const float AvatarBalken = 15f;

        /// <summary>
        /// Recreated on every draw. The click handlers read its scrollOffset just before they
        /// trigger the next draw.
        /// </summary>
        private ScrollView _avatarListe;

        // Rollstand ueber die Aufbauten hinweg.
        private Vector2 _avatarStand;

        private const float AvatarFussStrichOben = 442f;

        private const float AvatarKnopfOben = 470f;

        /// <summary>
        /// Rune master id currently highlighted. It is compared with Sitzung.Avatar to decide
        /// whether saving would change anything.
        /// </summary>
        private string _avatarWahl;

        /// <summary>
        /// While true, the save button is built disabled. ZeigeAvatarwahl clears it each time the
        /// overlay opens.
        /// </summary>
        private bool _avatarLaeuft;

        /// <summary>
        /// Status label created empty in the footer and kept as a field, so a text can be written
        /// into it after the build.
        /// </summary>
        private Label _avatarMeldung;

        private const float CodeBreite = 780f;

        private const float CodeHoehe = 569f;

        private const float CodeLinks = 570f;

        private const float CodeOben = 255.5f;

        /// <summary>
        /// Side margin as a share of the frame image. With the top and bottom shares it determines
        /// CodeRahmenBreite and CodeRahmenHoehe.
        /// </summary>
        private const float CodeSaumSeite = 0.018f;

        private const float CodeSaumOben = 0.0258f;

        private const float CodeSaumUnten = 0.0368f;

        /// <summary>
        /// Visible size grown so the image's margins fall outside it: 780 / (1 - 2 * 0.018) =
        /// 809.13 and 569 / (1 - 0.0258 - 0.0368) = 607.0.
        /// </summary>
        private const float CodeRahmenBreite = 809.12866f;

        private const float CodeRahmenHoehe = 606.9981f;

        private const float CodeTitelOben = 34f;

        private const float CodeStrichOben = 92f;

        private const float CodeLinieLinks = 28f;

        /// <summary>
        /// Window width less CodeLinieLinks on each side: 780 - 2 * 28 = 724.
        /// </summary>
        private const float CodeLinieBreite = 724f;

        private const float CodeLinieHoehe = 28f;

        private const float CodeSchliessenGroesse = 34f;

        private const float CodeSchliessenLinks = 707f;

        private const float CodeSchliessenOben = 35f;

        private const float KartenSichtbarBreite = 240f;

        private const float KartenSichtbarHoehe = 266f;

        private const float KartenSaumLinks = 0.075f;

        private const float KartenSaumRechts = 0.0885f;

        private const float KartenSaumOben = 0.0167f;

        private const float KartenSaumUnten = 0.0558f;

        /// <summary>
        /// Box side derived from the visible card width and its side margins: 240 / (1 - 0.075 -
        /// 0.0885) = 286.91.
        /// </summary>
        private const float KartenKasten = 286.90976f;

        private const float KartenLinks = 74f;

        private const float KartenOben = 130f;

        private const float CodeTextLinks = 365f;

        private const float CodeTextBreite = 340f;

        private const float CodeErklaerungOben = 152f;

        private const float CodeLabelOben = 250f;

        private const float CodeFeldOben = 286f;

        private const float CodeFeldBreite = 308f;

        private const float CodeFeldHoehe = 69f;

        private const float CodeFeldSaumSeite = 0.0359f;

        private const float CodeFeldSaumOben = 0.1809f;

        private const float CodeFeldSaumUnten = 0.2251f;

        private const float CodeHilfeLinks = 692f;

        private const float CodeHilfeGroesse = 38f;

        private const float CodeBeispielOben = 362f;

        private const float CodeFussStrichOben = 442f;

        private const float CodeKnopfOben = 470f;

        /// <summary>
        /// The avatar footer reuses these cancel and import positions, so its buttons line up with
        /// those of the code window, which is just as wide.
        /// </summary>
        private const float CodeAbbrechenLinks = 84f;

        private const float CodeAbbrechenBreite = 192f;

        private const float CodeImportLinks = 480f;

        private const float CodeImportBreite = 232f;
        private TextField _codeFeld;

        private Label _codeMeldung;

        private bool _codeLaeuft;

        /// <summary>
        /// BeispielCode is three groups of four characters, twelve without the dashes, which
        /// matches this length.
        /// </summary>
        private const int ShareCodeLaenge = 12;

        private const string BeispielCode = "ABCD-EFGH-JKMN";

        private const float SucheInnenLinks = 18f;

        private const float SucheInnenRechts = 432.64285f;

        private const float SucheInnenOben = 74.58283f;

        private const float SucheInnenUnten = 916.9301f;

        private const float SucheLuft = 20f;

        private const float SucheLinks = 38f;

        /// <summary>
        /// Inner width less the left inset and SucheLuft on both sides: 432.64 - 18 - 2 * 20 =
        /// 374.64. SucheLinks starts at 18 + 20 = 38.
        /// </summary>
        private const float SucheBreite = 374.64285f;

        private const float SucheTitelOben = 89f;

        /// <summary>
        /// Field height is the search width over this ratio plus SucheFeldZugabe: 374.64 / 10.29 +
        /// 5 = 41.41, which is the value of SucheFeldHoehe.
        /// </summary>
        private const float SucheFeldVerhaeltnis = 10.29f;

        private const float SucheFeldZugabe = 5f;

        private const float SucheFeldOben = 156f;

        private const float SucheFeldHoehe = 41.40844f;

        private const float SucheFeldTextLinks = 44f;

        private const float SucheKopfEinsOben = 212f;

        private const float SucheFeldEinsOben = 236f;

        private const float SucheKopfZweiOben = 284f;

        private const float SucheFeldZweiOben = 308f;

        /// <summary>
        /// Half of SucheBreite after an 18-unit gap: (374.64 - 18) / 2 = 178.32.
        /// </summary>
        private const float SucheWahlBreite = 178.32143f;

        private const float SucheWahlHoehe = 41.40844f;

        private const float SucheZeileHoehe = 88f;

        private const float SucheZeileSchritt = 96f;

        private const float SucheBildHoehe = 84f;

        private const float SucheBildBreite = 56f;

        private const float SucheMedaillon = 40f;

        private const float SucheListeOben = 373.40845f;

        private const float SucheListeUnten = 953.9301f;

        private const int SucheZeilenJeSeite = 6;

        /// <summary>
        /// Six rows (SucheZeilenJeSeite) at a step of 96: 6 * 96 = 576.
        /// </summary>
        private const float SucheListeHoehe = 576f;

        private Rune? _deckFilterRune;

        private int _deckFilterArt;

        private int _deckFilterKosten;

        private int _offenesWahlfeld;

        private bool _meisterWahlOffen;

        private DeckbauFrage _deckbauFrage;

        private Label _deckStatus;

        private Button _speichernKnopf;

        private ScrollView _suchliste;

        private Vector2 _suchlisteStand;

        private const float AnteilVorschauHoehe = 0.52f;

        /// <summary>
        /// Card width over height, two to three. Both 114 by 171 and 182 by 273 keep this ratio.
        /// </summary>
        private const float KartenSeitenverhaeltnis = 0.6666667f;

        private VisualElement _kartenVorschau;

        private const float DeckFlaecheLinks = 239f;

        private const float DeckFlaecheOben = 23f;

        private const float DeckFlaecheRechts = 1887f;

        private const float DeckFlaecheUnten = 1033f;

        /// <summary>
        /// DeckFlaecheRechts minus DeckFlaecheLinks, 1887 - 239. DeckFlaecheHoehe is likewise 1033
        /// - 23, and DeckSpalteHoehe is 999 - 57.
        /// </summary>
        private const float DeckFlaecheBreite = 1648f;

        private const float DeckFlaecheHoehe = 1010f;

        private const float DeckSpalteBreite = 450f;

        private const float DeckSpalteHoehe = 942f;

        private const float DeckSpalteOben = 57f;

        private const float DeckSpalteUnten = 999f;

        private const float DeckSpalteRand = 40f;

        private const float DeckSpalteFuge = 12f;

        private const float DeckSpalteLuft = 26f;

        /// <summary>
        /// Column width less DeckSpalteLuft on both sides: 450 - 2 * 26 = 398.
        /// </summary>
        private const float DeckSpalteInhaltBreite = 398f;

        /// <summary>
        /// The left column starts DeckSpalteRand inside the area (239 + 40 = 279), and the right
        /// one ends that far inside: 1887 - 40 - 450 = 1397.
        /// </summary>
        private const float DeckSpalteLinksX = 279f;

        private const float DeckSpalteRechtsX = 1397f;

        /// <summary>
        /// Left column start plus column width plus DeckSpalteFuge: 279 + 450 + 12 = 741.
        /// </summary>
        private const float DeckGitterRechtsX = 741f;

        private const float DeckGitterLinksX = 279f;

        private const float DeckGitterFlaeche = 1106f;

        private const float DeckKopfLuft = 44f;

        private const float DeckKopfPortraetLinks = 14f;

        private const float DeckKopfPortraetOben = 84f;

        private const float DeckKopfPortraetGroesse = 96f;

        private const float DeckKopfTextLinks = 132f;

        private const float DeckKopfNameOben = 88f;

        private const float DeckKopfNameHoehe = 46f;

        private const float DeckKopfMeisterOben = 138f;

        private const float DeckKopfRuneOben = 170f;

        private const float DeckKopfRuneGroesse = 34f;

        private const float DeckKopfRuneSchritt = 46f;

        private const float DeckZaehlerZeileOben = 237f;

        private const float DeckZaehlerZeileHoehe = 32f;

        private const float DeckKopfKnopfBreite = 240f;

        private const float DeckKurveBreite = 224f;

        private const float DeckKurveHoehe = 132f;

        private const float DeckKurveOben = 100f;

        private const float DeckKurveRand = 16f;

        private const float DeckKarteBreite = 182f;

        private const float DeckKarteHoehe = 273f;

        private const float DeckKarteSchritt = 202f;

        private const int DeckGitterSpalten = 5;

        private const int DeckGitterZeilen = 2;

        /// <summary>
        /// DeckGitterSpalten times DeckGitterZeilen, 5 * 2.
        /// </summary>
        private const int DeckProSeite = 10;

        private const float DeckGitterOben = 292f;

        private const float DeckGitterZeilenSchritt = 326f;

        /// <summary>
        /// Five cards at a step of 202, less the final gap: 5 * 202 - 20 = 990. The gap is
        /// DeckKarteSchritt minus DeckKarteBreite, 202 - 182.
        /// </summary>
        private const float DeckGitterInhaltBreite = 990f;

        private const float DeckStatusOben = 911f;

        private const float DeckStatusHoehe = 28f;

        private const float DeckBlaetternOben = 950f;

        private const float DeckBlaetternHoehe = 44f;

        private int _deckGitterSeite;

        private VisualElement _deckFlaeche;

        private const float SuchbannerBreite = 300f;

        private const float SuchbannerHoehe = 46f;

        private const float SuchbannerOben = 26f;

        private Label _bannerUhr;

        private const int DeckGrenze = 20;

        private const float DeckListeTitelOben = 96f;

        private const float DeckListeKnopfOben = 156f;

        private const float DeckListeZeilenOben = 240f;

        private const float DeckListenZeileHoehe = 80f;

        private const float DeckListenZeileSchritt = 96f;

        private const float DeckListenPortraet = 60f;

        private const float FreundeBreite = 980f;

        private const float FreundeHoehe = 700f;

        /// <summary>
        /// Centred like the other large windows: (1920 - 980) / 2 = 470 and (1080 - 700) / 2 = 190.
        /// The mail window uses the same box.
        /// </summary>
        private const float FreundeLinks = 470f;

        private const float FreundeOben = 190f;

        private const float FreundeTitelOben = 30f;

        private const float FreundeReiterOben = 96f;

        private const float FreundeReiterHoehe = 40f;

        private const float FreundeLinieOben = 148f;

        private const float FreundeListeLinks = 36f;

        private const float FreundeListeBreite = 590f;

        private const float FreundeListeOben = 176f;

        private const float FreundeListeUnten = 610f;

        private const float FreundeTafelLinks = 656f;

        private const float FreundeTafelBreite = 288f;

        private const float FreundeZeileHoehe = 62f;

        private const float FreundeZeileSchritt = 70f;

        private const float FreundeBildGroesse = 46f;

        private const float FreundeFussOben = 626f;

        private int _freundeReiter;

        private FreundeAntwort _freundeDaten;

        private long _freundGewaehlt;

        private bool _freundeLaeuft;

        private Label _freundeMeldung;

        private TextField _freundeFeld;

        private Vector2 _freundeStand;

        private ScrollView _freundeListe;

        private const float AnfragenErstePruefung = 10f;

        private bool _freundeOffen;

        private const float LogoLinks = 43f;

        private const float LogoOben = 33f;

        private const float LogoGroesse = 150f;

        private const float SchriftzugSaumLinks = 0.028f;

        private const float SchriftzugOben = 30f;

        private const float SchriftzugBreite = 546f;

        private const float SchriftzugHoehe = 218.4f;

        /// <summary>
        /// Placed so the lettering's visible edge lands on InhaltLinks. Its left margin is 0.028 *
        /// 546 = 15.288, and 253.712 + 15.288 = 269.
        /// </summary>
        private const float SchriftzugLinks = 253.712f;

        private const float TafelOben = -5f;

        private const float TafelBreite = 577f;

        private const float TafelHoehe = 324.73505f;

        private const float TafelSaumRechts = 0.02f;

        /// <summary>
        /// Keeps the visible part of the panel flush with InhaltRechts. That part is 577 * (1 -
        /// 0.02) = 565.46 wide, and 1901 - 565.46 = 1335.54.
        /// </summary>
        private const float TafelLinks = 1335.54f;

        private const float TafelIkonSichtbar = 84f;

        private const float TafelIkonSaumLinks = 0.096f;

        private const float TafelIkonSaumRechts = 0.095f;

        private const float TafelIkonSaumOben = 0.085f;

        private const float TafelIkonSaumUnten = 0.119f;

        /// <summary>
        /// Icon box derived from the visible icon and its side margins: 84 / (1 - 0.096 - 0.095) =
        /// 103.83.
        /// </summary>
        private const float TafelIkonKasten = 103.83189f;

        private const float TafelTitelOben = 90f;

        private const float TafelZeileOben = 114f;

        private const float TafelUhrBreite = 76f;

        private VisualElement _kopf;

        private Label _uhr;

        private Label _wartemeldung;

        private PartieVerbindung _verbindung;

        private bool _wartet;

        private NachAnmeldung _dannTun;

        private string _dannCode;

        private long _dannKonto;

        private bool _inWarteschlange;

        private bool _uebergeben;

        private float _warteBeginn;

        private long _warteDeck;

        private bool _warteGegenKi;

        private const float NavBildBreite = 540f;

        private const float NavBildHoehe = 1080f;

        private const float NavKoerperImBildLinks = 0.25479144f;

        /// <summary>
        /// Shifts the 540-wide image so the body, which starts at 0.2548 of its width, begins at
        /// the stage's left edge: -137.587 + 540 * 0.2548 ≈ 0.
        /// </summary>
        private const float NavBildLinks = -137.58737f;

        private const float NavKoerperRechts = 225.86246f;

        private const float NavMarkeOben = 187.50845f;

        private const float NavMarkeHoehe = 125.4115f;

        private const float NavErsterPunktY = 250f;

        private const float NavPunktSchritt = 100f;

        private const float NavPunktHoehe = 72f;

        private const float NavIkonMitteX = 62f;

        private const float NavIkonGroesse = 44f;

        private const float NavTextLinks = 100f;

        private const float NavProfilOben = 886.4036f;

        private const float NavProfilUnten = 968.4036f;

        private const float NavAvatarLinks = 16f;

        private const float NavAvatarGroesse = 58f;

        private const float NavAvatarOben = 894.4036f;

        private const float NavNameLinks = 86f;

        private const float NavNameOben = 897.4036f;

        private const float NavStufeOben = 921.4036f;

        private const float NavBalkenLinks = 88f;

        private const float NavBalkenOben = 945.4036f;

        private const float NavBalkenBreite = 108f;

        private const float NavBalkenHoehe = 8f;

        private const float NavFussIkonY = 1006.4036f;

        private const float NavFussIkonGroesse = 32f;

        private VisualElement _navigation;

        private const float PostBreite = 980f;

        private const float PostHoehe = 700f;

        private const float PostLinks = 470f;

        private const float PostOben = 190f;

        private const float PostTitelOben = 30f;

        private const float PostLinieOben = 148f;

        private const float PostRand = 36f;

        private const float PostInhaltBreite = 908f;

        private const float PostListeOben = 176f;

        private const float PostListeUnten = 606f;

        private const float PostFussOben = 626f;

        private const float PostZeileHoehe = 68f;

        private const float PostZeileSchritt = 76f;

        private const float PostBildGroesse = 46f;

        private const float PostKopfOben = 100f;

        private const float PostKopfHoehe = 60f;

        private const float PostBlaseRand = 54f;

        private const float PostBlaseBreite = 800f;

        private const float PostEingabeOben = 610f;

        private const float PostSendeBreite = 120f;

        private const float PostFeldOben = 190f;

        private const float PostBetreffOben = 286f;

        private const float PostTextOben = 382f;

        private const float PostTextHoehe = 200f;

        private Postschritt _postschritt;

        private bool _postOffen;

        private PostfachAntwort _postfach;

        private VerlaufAntwort _verlauf;

        private long _postPartner;

        private ScrollView _postListe;

        private Vector2 _postStand;

        private TextField _postAn;

        private TextField _postBetreff;

        private TextField _postText;

        private TextField _postAntwort;

        private Label _postMeldung;

        private bool _postLaeuft;

        private (string Frage, Action Tat)? _postRueckfrage;

        private SpielerAntwort _postEmpfaenger;

        private string _postEmpfaengerFehler;

        private string _postGeprueft;

        private Label _postEmpfaengerZeile;

        private const float ProfilBreite = 780f;

        private const float ProfilHoehe = 569f;

        private const float ProfilLinks = 570f;

        private const float ProfilOben = 255.5f;

        private const float ProfilTitelOben = 34f;

        private const float ProfilStrichOben = 92f;

        private const float ProfilSchliessenGroesse = 34f;

        private const float ProfilSchliessenLinks = 707f;

        private const float ProfilSchliessenOben = 35f;

        private const float ProfilLinieLinks = 28f;

        private const float ProfilLinieBreite = 724f;

        private const float ProfilLinieHoehe = 28f;

        private const float ProfilBildGroesse = 150f;

        private const float ProfilBildLinks = 62f;

        private const float ProfilBildOben = 126f;

        private const float ProfilTextLinks = 244f;

        private const float ProfilTextBreite = 474f;

        private const float ProfilKachelOben = 310f;

        private const float ProfilKachelHoehe = 78f;

        private const float ProfilKachelLuft = 14f;

        private const int ProfilKacheln = 4;

        /// <summary>
        /// Four tiles with three gaps across the line width: (724 - 3 * 14) / 4 = 170.5.
        /// </summary>
        private const float ProfilKachelBreite = 170.5f;

        private const float ProfilFussStrichOben = 442f;

        private const float ProfilKnopfOben = 470f;

        private bool _profilOffen;

        private ProfilAntwort _profil;

        private long _profilWen;

        private Label _profilMeldung;

        private const float DruckSuchfeldX = 0.47928175f;

        private const float DruckSuchfeldBreite = 0.28176796f;

        private const float DruckFilterX = 0.77209944f;

        private const float DruckFilterBreite = 0.06906077f;

        private const float DruckReset = 0.8508287f;

        private const float DruckResetBreite = 0.1160221f;

        private const float DruckStreifenY = 0.08103131f;

        private const float DruckStreifenHoehe = 0.044198897f;

        private const float DruckBlaetternY = 0.86372006f;

        private const float DruckBlaetternHoehe = 0.040515654f;

        private const float DruckZurueckX = 0.3377072f;

        private const float DruckPfeilBreite = 0.05801105f;

        private const float DruckVorX = 0.60359114f;

        private const float InnenLinks = 0.029005526f;

        private const float InnenRechts = 0.9703039f;

        private const float InnenOben = 0.16206262f;

        private const float InnenUnten = 0.83241254f;

        private const float GitterLuft = 8f;

        private const float KarteBreite = 114f;

        private const float KarteHoehe = 171f;

        private const float KarteLuft = 22f;

        private const float KarteZeilenLuft = 12f;

        private Rune? _filterRune;

        private int _filterArt;

        private bool _filterOffen;

        private int _sammlungSeite;

        private VisualElement _gitter;

        private Label _blaetterAnzeige;

        private const float SeiteRahmenBreiteSichtbar = 900f;

        private const float SeiteRahmenBreite = 1475.4098f;

        private const float SeiteRahmenHoehe = 742.06757f;

        private const float SeiteInnenLinks = 635f;

        private const float SeiteRahmenLinks = 347.2951f;

        private const float SeiteRahmenOben = 251.83725f;

        private const float SeiteTitelOben = 288f;

        private const float SeiteStrichOben = 338f;

        private const float SeiteInhaltOben = 360f;

        private Label _sucheErgebnis;

        private const float FensterBreite = 880f;

        private const float FensterHoehe = 700f;

        private const float FensterLinks = 520f;

        private const float FensterOben = 190f;

        private const float RahmenSaumLinks = 0.0166f;

        private const float RahmenSaumRechts = 0.0145f;

        private const float RahmenSaumOben = 0.012f;

        private const float RahmenSaumUnten = 0.0543f;

        /// <summary>
        /// Frame grown from the window so its margins fall outside: 880 / (1 - 0.0166 - 0.0145) =
        /// 908.25 and 700 / (1 - 0.012 - 0.0543) = 749.71. The window itself sits centred at (1920
        /// - 880) / 2 = 520.
        /// </summary>
        private const float RahmenBreite = 908.2465f;

        private const float RahmenHoehe = 749.7055f;

        private const float BeiTitelOben = 34f;

        private const float BeiUntertitelOben = 84f;

        private const float BeiLinieOben = 112f;

        private const float BeiLinieHoehe = 26f;

        private const float BeiSpalteOben = 172f;

        private const float BeiSpalteHoehe = 430f;

        private const float BeiKopfOben = 144f;

        private const float BeiListeLinks = 34f;

        private const float BeiListeBreite = 420f;

        private const float BeiZeileHoehe = 62f;

        private const float BeiZeileSchritt = 70f;

        private const float BeiGegnerLinks = 496f;

        private const float BeiGegnerBreite = 350f;

        private const float BeiKnopfOben = 620f;

        private const float BeiAbbrechenLinks = 116f;

        private const float BeiAbbrechenBreite = 224f;

        private const float BeiBeitretenLinks = 456f;

        private const float BeiBeitretenBreite = 300f;

        private const float BeiBearbeitenBreite = 250f;

        private bool _gegnerGefunden;

        private long? _beitrittsDeck;

        private bool _deckGemeldet;

        private Label _beitrittsMeldung;

        private const float BeitrittsFrist = 60f;

        private float _beitrittBeginn;

        private Label _beitrittsUhr;

        private const float DeckRahmenLinks = 121f;

        private const float DeckRahmenOben = 252f;

        private const float DeckRahmenBreite = 757f;

        private const float DeckRahmenHoehe = 742f;

        private const float SammlungRahmenLinks = 734f;

        private const float SammlungRahmenOben = 219f;

        private const float SammlungRahmenBreite = 720f;

        private const float SammlungRahmenHoehe = 829f;

        private const float SucheRahmenLinks = 1421f;

        private const float SucheRahmenOben = 250f;

        private const float SucheRahmenBreite = 517f;

        private const float SucheRahmenHoehe = 780f;

        private const float DeckInnenLinks = 283.5877f;

        private const float DeckInnenRechts = 715.9351f;

        private const float DeckInnenOben = 364.05157f;

        private const float DeckInnenUnten = 949.58936f;

        private const float DeckLuft = 10f;

        private const float DeckLinks = 293.5877f;

        /// <summary>
        /// Inner width less DeckLuft on both sides: 715.94 - 283.59 - 2 * 10 = 412.35. DeckLinks
        /// and DeckListeOben are likewise the inner edges plus 10.
        /// </summary>
        private const float DeckBreite = 412.3474f;

        private const float DeckTitelOben = 288f;

        private const float DeckListeOben = 374.05157f;

        private const float DeckKnopfBreite = 282f;

        private const float DeckKnopfOben = 877.58936f;

        /// <summary>
        /// Centres the button in the list width: 293.59 + (412.35 - 282) / 2 = 358.76.
        /// </summary>
        private const float DeckKnopfLinks = 358.7614f;

        private const float DeckFussStrichOben = 861.58936f;

        private const float DeckListeHoehe = 475.53778f;

        private const float DeckZeileHoehe = 80f;

        private const float DeckZeileSchritt = 95f;

        private const float DeckPortraetBreite = 138f;

        private const float DeckPortraetHoehe = 76f;

        private const float DeckRuneLinks = 311f;

        private const float DeckRuneOben = 46f;

        private const float DeckRuneGroesse = 18f;

        private const float DeckRuneSchritt = 28f;

        private const float RuneRingAnteil = 0.73f;

        private const float RuneRingMitteX = 0.495f;

        private const float RuneRingMitteY = 0.48f;

        /// <summary>
        /// Rune size over the ring share: 18 / 0.73 = 24.66.
        /// </summary>
        private const float DeckRuneKasten = 24.657534f;

        private const float DeckSternLinks = 370.3474f;

        private const float SuchGrundLinks = 1466f;

        private const float SuchGrundOben = 358f;

        private const float SuchGrundBreite = 428f;

        private const float SuchGrundHoehe = 570f;

        private const float SuchBoxLinks = 1474f;

        private const float SuchBoxBreite = 412f;

        private const float SuchBoxHoehe = 131f;

        /// <summary>
        /// Box height plus a 10-unit gap, 131 + 10.
        /// </summary>
        private const float SuchBoxSchritt = 141f;

        private const float SuchBoxErsteOben = 366f;

        private const float SuchRauteLinks = 16f;

        private const float SuchRauteGroesse = 72f;

        private const float SuchTextLinks = 104f;

        private const float SuchTextBreite = 300f;

        private const float SuchTitelOben = 8f;

        private const float SuchErklaerungOben = 34f;

        private const float SuchKnopfOben = 64f;

        private const float SuchKnopfBreite = 240f;

        private const float TischBreite = 780f;

        private const float TischHoehe = 569f;

        private const float TischLinks = 570f;

        private const float TischOben = 255.5f;

        private const float TischTitelOben = 34f;

        private const float TischStrichOben = 92f;

        private const float TischSchliessenGroesse = 34f;

        private const float TischSchliessenLinks = 707f;

        private const float TischSchliessenOben = 35f;

        private const float TischLinieLinks = 28f;

        private const float TischLinieBreite = 724f;

        private const float TischLinieHoehe = 28f;

        private const float TischFussStrichOben = 442f;

        private const float TischKnopfOben = 470f;

        private const float TischBlockHoehe = 118f;

        private const float TischBlockErsteOben = 132f;

        private const float TischBlockSchritt = 148f;

        private const float TischRauteLinks = 56f;

        private const float TischRauteGroesse = 76f;

        private const float TischBlockTextLinks = 156f;

        private const float TischBlockTextBreite = 320f;

        private const float TischBlockKnopfLinks = 512f;

        private const float TischBlockKnopfBreite = 212f;

        private const float TischFeldBreite = 340f;

        private const float TischFeldLinks = 220f;

        private const float TischSanduhrGroesse = 84f;

        private Tischschritt _tischschritt;

        private bool _tischOffen;

        private string _tischCode;

        private string _einladungVon;

        private string _einladungCode;

        private TextField _tischFeld;

        private Label _tischMeldung;

        /// <summary>
        /// Size of the full-stage layer built in ZeichneAvatarwahl. Window positions such as 570
        /// and 255.5 centre on it.
        /// </summary>
        private const float BuehneBreite = 1920f;

        private const float BuehneHoehe = 1080f;

        private const float InhaltLinks = 269f;

        private const float InhaltOben = 260f;

        private const float InhaltRechts = 1901f;

        private const float InhaltUnten = 985f;

        /// <summary>
        /// InhaltRechts minus InhaltLinks, 1901 - 269. InhaltHoehe is likewise 985 - 260.
        /// </summary>
        private const float InhaltBreite = 1632f;

        private const float InhaltHoehe = 725f;

        private Seite _seite;

        /// <summary>
        /// Private but serialized, so both style sheets are assigned in the Unity inspector.
        /// </summary>
        [SerializeField] private StyleSheet grundstil;

        [SerializeField] private StyleSheet stil;

        /// <summary>
        /// RequireComponent on the class makes Unity keep a UIDocument on the same GameObject.
        /// </summary>
        private UIDocument _dokument;

        private VisualElement _wurzel;

        private VisualElement _buehne;

        private VisualElement _seitenflaeche;

        private VisualElement _inhalt;

        private CardDatabase _karten;

        private CardTextCatalog _texte;

        private long? _gewaehltesDeck;

        private RanglistenEintrag _meinPlatz;

        private bool _geladen;

        private long? _bearbeiteteDeckId;

        private bool _imDeckbau;

        private bool _deckbauOffen;

        private bool _vorschau;

        private const float KnopfHoehe = 62f;

        private const float KnopfBreite = 110f;

        private const float FeldHoehe = 64f;

        /// <summary>
        /// Opens avatar selection with a fresh state: the current session avatar preselected, no
        /// save in progress and the list scrolled to the top. Only this entry resets these fields.
        /// Clicks call ZeichneAvatarwahl directly, so the choice and scroll position survive each
        /// redraw.
        /// </summary>
        private void ZeigeAvatarwahl()
        {
            _avatarWahl = Sitzung.Avatar;
            _avatarLaeuft = false;
            _avatarStand = Vector2.zero;
            ZeichneAvatarwahl();
        }

        private void ZeichneAvatarwahl()
        {
            // OeffneUeberlagerung runs first, before anything is added to _inhalt.
            OeffneUeberlagerung();

            // Full-stage layer that ignores picking, so the backdrop image it carries never takes
            // clicks meant for the window. Its stage-sized box lets the image be placed in stage
            // coordinates.
            var rahmen = new VisualElement { pickingMode = PickingMode.Ignore };
            Setze(rahmen, 0f, 0f, BuehneBreite, BuehneHoehe);
            _inhalt.Add(rahmen);
            rahmen.Add(Bauteile.Bild("fenster-klein", AvatarFensterLinks, AvatarFensterOben, AvatarFensterBreite, AvatarFensterHoehe));

            // Same box as the backdrop image, but interactive. All later positions in the grid and
            // footer are relative to this window.
            var fenster = new VisualElement();
            fenster.AddToClassList("codefenster");
            Setze(fenster, AvatarFensterLinks, AvatarFensterOben, AvatarFensterBreite, AvatarFensterHoehe);
            _inhalt.Add(fenster);

            fenster.Add(Schrift(Texte.Hole("ui.chooseAvatar"), "beitritt-titel", 0f, AvatarTitelOben, AvatarFensterBreite, 44f));
            fenster.Add(Bauteile.Bild("zierlinie", 62f, 90f, 656f, 4f));

            // The grid is built before the footer. The save button reads _avatarWahl and
            // _avatarLaeuft as they stand at build time, so each redraw refreshes it.
            BaueAvatargitter(fenster);
            BaueAvatarfuss(fenster);
        }

        /// <summary>
        /// Lays out every rune master as a square portrait tile in a vertically scrolling grid
        /// inside the window.
        /// </summary>
        private void BaueAvatargitter(VisualElement fenster)
        {
            List<RuneMasterDefinition> meister = _karten.RuneMasters.ToList();
            // Without rune masters nothing is added, and the window shows only its title and
            // footer.
            if (meister.Count == 0)
            {
                return;
            }

            // Rows are rounded up, so 12 masters give ceil(12 / 5) = 3 rows.
            int zeilen = Mathf.CeilToInt(meister.Count / (float)AvatarSpalten);
            float innenBreite = AvatarSpalten * AvatarSchritt - AvatarLuft;
            // Centres grid plus scroller in the window: (780 - 662 - 15) / 2 = 51.5.
            float links = (AvatarFensterBreite - innenBreite - AvatarBalken) / 2f;

            _avatarListe = new ScrollView
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Auto
            };
            _avatarListe.AddToClassList("avatar-liste");
            Setze(_avatarListe, links, AvatarGitterOben, innenBreite + AvatarBalken, AvatarGitterUnten - AvatarGitterOben);
            fenster.Add(_avatarListe);

            var gitter = new VisualElement();
            gitter.AddToClassList("avatar-gitter");
            // Tiles are placed at explicit coordinates, so the grid's height is set directly to
            // give the scroll view something to scroll. Three rows give 3 * 136 - 18 = 390, more
            // than the 294 visible, so the scroller appears. flexShrink 0 stops the scroll view
            // from squeezing that height.
            gitter.style.height = zeilen * AvatarSchritt - AvatarLuft;
            gitter.style.flexShrink = 0f;
            _avatarListe.Add(gitter);
            // Deferred so the stored offset is applied once the new view is attached. This
            // restores the position saved by the click that caused the redraw; after
            // ZeigeAvatarwahl it is zero.
            _avatarListe.schedule.Execute(() => _avatarListe.scrollOffset = _avatarStand);

            for (int i = 0; i < meister.Count; i++)
            {
                RuneMasterDefinition eintrag = meister[i];
                var wahl = new VisualElement();
                wahl.AddToClassList("avatar-wahl");
                // String comparison with the stored choice marks the tile whose id matches.
                if (eintrag.Id == _avatarWahl)
                {
                    wahl.AddToClassList("avatar-wahl--gewaehlt");
                }

                // Portrait looked up by id under Resources. Without a texture the tile has no
                // background image but stays clickable.
                Texture2D bild = Resources.Load<Texture2D>("Brett/Meister/" + eintrag.Id);
                if (bild != null)
                {
                    wahl.style.backgroundImage = new StyleBackground(bild);
                }

                wahl.tooltip = _texte.NameOf(eintrag);
                // Column comes from i % 5 and row from integer division: i = 7 lands at x = 2 *
                // 136 = 272, y = 1 * 136 = 136.
                Setze(wahl, i % AvatarSpalten * AvatarSchritt, i / AvatarSpalten * AvatarSchritt, AvatarGroesse, AvatarGroesse);

                // The click handler captures this entry's id.
                string id = eintrag.Id;
                // Stores the choice and the current scroll offset, then rebuilds the whole overlay
                // so the highlight and the save button follow the new choice.
                wahl.RegisterCallback<ClickEvent>(_ =>
                {
                    _avatarWahl = id;
                    if (_avatarListe != null)
                    {
                        _avatarStand = _avatarListe.scrollOffset;
                    }
                    ZeichneAvatarwahl();
                });
                gitter.Add(wahl);
            }
        }

        /// <summary>
        /// Adds the lower divider, an empty status label and the cancel and save buttons, all in
        /// window coordinates.
        /// </summary>
        private void BaueAvatarfuss(VisualElement fenster)
        {
            fenster.Add(Bauteile.Bild("zierlinie", 62f, 440f, 656f, 4f));

            _avatarMeldung = Schrift(string.Empty, "seiten-meldung", 40f, 446f, 700f, 26f);
            fenster.Add(_avatarMeldung);

            // Cancel only closes the overlay, so the chosen id is not saved.
            fenster.Add(Bauteile.Knopf(Texte.Hole("ui.cancel"), SchliesseUeberlagerung, CodeAbbrechenLinks, AvatarKnopfOben, CodeAbbrechenBreite, Bauteile.Knopfart.Leer));

            // Saving runs as a coroutine started on this component.
            Button speichern = Bauteile.Knopf(Texte.Hole("ui.save"), () => StartCoroutine(SpeichereAvatar()), CodeImportLinks, AvatarKnopfOben, CodeImportBreite, Bauteile.Knopfart.Voll);
            // Disabled while a save is running or when the choice equals the session's current
            // avatar. Reopening the window therefore offers saving only after another portrait is
            // picked.
            speichern.SetEnabled(!_avatarLaeuft && _avatarWahl != Sitzung.Avatar);
            fenster.Add(speichern);
        }
    }
}
