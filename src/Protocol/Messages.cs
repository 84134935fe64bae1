using System.Collections.Generic;
using Galsanix.Protocol.Views;
using Newtonsoft.Json;

namespace Galsanix.Protocol.Messages
{
    /// <summary>
    /// A message from the server on the match socket; which fields are set depends on
    /// <see cref="Type"/>.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public sealed class ServerMessage
    {
        [JsonProperty("type")] public string Type;
        /// <summary>A Texte key, for errors, rejections and cancellations.</summary>
        [JsonProperty("error")] public string Error;
        [JsonProperty("opponentName")] public string OpponentName;
        /// <summary>The code of a private table.</summary>
        [JsonProperty("code")] public string Code;
        [JsonProperty("view")] public GameView View;
        [JsonProperty("winnerIndex")] public int? WinnerIndex;
        [JsonProperty("ratingBefore")] public int? RatingBefore;
        [JsonProperty("ratingAfter")] public int? RatingAfter;
    }

    /// <summary>
    /// A message from the client on the match socket: the sign-in, the lobby commands and
    /// the actions of a match.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public sealed class ClientMessage
    {
        [JsonProperty("type")] public string Type;
        [JsonProperty("token")] public string Token;
        [JsonProperty("practice")] public bool? Practice;
        [JsonProperty("deckId")] public long? DeckId;
        [JsonProperty("code")] public string Code;
        [JsonProperty("accountId")] public long? AccountId;
        [JsonProperty("action")] public ActionMessage Action;
    }

    /// <summary>One input on the board; instance ids are the match's, 0 means none.</summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public sealed class ActionMessage
    {
        [JsonProperty("kind")] public string Kind;
        [JsonProperty("cardId")] public int CardId;
        [JsonProperty("take")] public bool Take;
        /// <summary>The rune's enum name.</summary>
        [JsonProperty("rune")] public string Rune;
        [JsonProperty("pay")] public bool Pay;
        /// <summary><c>gu</c>, <c>ardai</c> or <c>vae</c>.</summary>
        [JsonProperty("form")] public string Form;
        [JsonProperty("attachTo")] public int AttachTo;
        [JsonProperty("chosenIds")] public List<int> ChosenIds;
        [JsonProperty("topOrder")] public List<int> TopOrder;
        [JsonProperty("underDeck")] public List<int> UnderDeck;
        [JsonProperty("shardIds")] public List<int> ShardIds;
        [JsonProperty("attackerIds")] public List<int> AttackerIds;
        [JsonProperty("blocks")] public List<BlockMessage> Blocks;
    }

    /// <summary>One blocker against one attacker.</summary>
    public sealed class BlockMessage
    {
        [JsonProperty("attackerId")] public int AttackerId;
        [JsonProperty("blockerId")] public int BlockerId;
    }
}
