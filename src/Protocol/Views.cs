using System.Collections.Generic;
using Galsanix.Cards;
using Galsanix.Engine.Actions;
using Galsanix.Engine.State;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Galsanix.Protocol.Views
{
    /// <summary>The board as one player may see it.</summary>
    public sealed class GameView
    {
        [JsonProperty("viewerIndex")] public int ViewerIndex;
        [JsonProperty("activePlayerIndex")] public int ActivePlayerIndex;
        [JsonProperty("roundCounter")] public int RoundCounter;
        [JsonProperty("isOver")] public bool IsOver;
        [JsonProperty("you")] public PlayerView You;
        /// <summary>The opponent, without the cards of the hand.</summary>
        [JsonProperty("opponent")] public PlayerView Opponent;
        /// <summary>The open decision, or null.</summary>
        [JsonProperty("pending")] public DecisionView Pending;
        /// <summary>What happened since the previous view, in order.</summary>
        [JsonProperty("events")] public List<EventView> Events;
    }

    /// <summary>One side of the board.</summary>
    public sealed class PlayerView
    {
        [JsonProperty("index")] public int Index;
        [JsonProperty("displayName")] public string DisplayName;
        [JsonProperty("runeMasterId")] public string RuneMasterId;
        [JsonProperty("life")] public int Life;
        [JsonProperty("availableMana")] public int AvailableMana;
        [JsonProperty("baseManaMax")] public int BaseManaMax;
        [JsonProperty("manaStoneCount")] public int ManaStoneCount;
        [JsonProperty("manaStoneLaidThisTurn")] public bool ManaStoneLaidThisTurn;
        [JsonProperty("deckCount")] public int DeckCount;
        [JsonProperty("handCount")] public int HandCount;
        [JsonProperty("hand")] public List<CardView> Hand = new List<CardView>();
        [JsonProperty("graveyard")] public List<CardView> Graveyard = new List<CardView>();
        [JsonProperty("creatures")] public List<CreatureView> Creatures = new List<CreatureView>();
        /// <summary>Shards placed on the board.</summary>
        [JsonProperty("shards")] public List<CardView> Shards = new List<CardView>();
        /// <summary>The active high runes.</summary>
        [JsonProperty("runes")] public List<RuneView> Runes = new List<RuneView>();
    }

    /// <summary>An active high rune.</summary>
    public sealed class RuneView
    {
        [JsonProperty("rune"), JsonConverter(typeof(StringEnumConverter))] public Rune Rune;
        [JsonProperty("nourishedThisPhase")] public bool NourishedThisPhase;
    }

    /// <summary>A card in a hand, graveyard, row of shards or reveal.</summary>
    public sealed class CardView
    {
        [JsonProperty("instanceId")] public int InstanceId;
        [JsonProperty("cardId")] public string CardId;
        /// <summary>Lent from the opponent's graveyard until the round ends.</summary>
        [JsonProperty("borrowed")] public bool Borrowed;
    }

    /// <summary>A creature on the board.</summary>
    public sealed class CreatureView
    {
        [JsonProperty("instanceId")] public int InstanceId;
        [JsonProperty("cardId")] public string CardId;
        [JsonProperty("ownerIndex")] public int OwnerIndex;
        [JsonProperty("attack")] public int Attack;
        [JsonProperty("health")] public int Health;
        /// <summary>Damage taken this turn.</summary>
        [JsonProperty("damage")] public int Damage;
        [JsonProperty("isTapped")] public bool IsTapped;
        [JsonProperty("isAttacking")] public bool IsAttacking;
        [JsonProperty("hasSummoningSickness")] public bool HasSummoningSickness;
        [JsonProperty("attachedShardIds")] public List<int> AttachedShardIds = new List<int>();
    }

    /// <summary>The decision the match waits for.</summary>
    public sealed class DecisionView
    {
        /// <summary>E.g. <c>MainPhaseDecision</c>, <c>ChooseDecision</c>.</summary>
        [JsonProperty("kind")] public string Kind;
        [JsonProperty("isYours")] public bool IsYours;
        [JsonProperty("promptKey")] public string PromptKey;
        [JsonProperty("sourceCardId")] public string SourceCardId;
        [JsonProperty("scope"), JsonConverter(typeof(StringEnumConverter))] public ChoiceScope? Scope;
        [JsonProperty("minimum")] public int Minimum;
        /// <summary>At most this many picks; 0 or less: no limit.</summary>
        [JsonProperty("maximum")] public int Maximum;
        /// <summary>Instance ids, or rune numbers for <see cref="ChoiceScope.Runes"/>.</summary>
        [JsonProperty("options")] public List<int> Options = new List<int>();
        [JsonProperty("revealedCards")] public List<CardView> RevealedCards = new List<CardView>();
        [JsonProperty("mayPutUnderDeck")] public bool MayPutUnderDeck;
        [JsonProperty("undecidedRunes", ItemConverterType = typeof(StringEnumConverter))]
        public List<Rune> UndecidedRunes = new List<Rune>();
        [JsonProperty("eligibleAttackerIds")] public List<int> EligibleAttackerIds = new List<int>();
        [JsonProperty("eligibleBlockerIds")] public List<int> EligibleBlockerIds = new List<int>();
        [JsonProperty("attackerIds")] public List<int> AttackerIds = new List<int>();
        [JsonProperty("blockableAttackerIds")] public List<int> BlockableAttackerIds = new List<int>();
    }

    /// <summary>Something that happened in the match.</summary>
    public sealed class EventView
    {
        [JsonProperty("kind"), JsonConverter(typeof(StringEnumConverter))] public GameEventKind Kind;
        [JsonProperty("playerIndex")] public int PlayerIndex;
        [JsonProperty("cardId")] public string CardId;
        [JsonProperty("instanceId")] public int InstanceId;
        [JsonProperty("sourceInstanceId")] public int SourceInstanceId;
        /// <summary>Damage, round, stones or count, by kind.</summary>
        [JsonProperty("amount")] public int Amount;
        /// <summary>Why no block was possible: <c>noUntapped</c>, <c>unblockable</c>.</summary>
        [JsonProperty("detail")] public string Detail;
    }
}
