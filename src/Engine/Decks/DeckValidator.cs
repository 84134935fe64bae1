using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;

namespace Galsanix.Engine.Decks
{
    /// <summary>
    /// What is wrong with a deck.
    /// </summary>
    public enum DeckErrorCode
    {
        MasterMissing,
        DeckSizeMismatch,
        RuneNotAllowed,
        TooManyCopies,
        UnknownCard,
    }

    /// <summary>
    /// One broken rule, with an English message.
    /// </summary>
    public sealed class DeckError
    {
        public DeckError(DeckErrorCode code, string message)
        {
            Code = code;
            Message = message;
        }

        public DeckErrorCode Code { get; }
        public string Message { get; }
    }

    /// <summary>
    /// The outcome of a check: valid when no rule is broken.
    /// </summary>
    public sealed class DeckValidationResult
    {
        public DeckValidationResult(IReadOnlyList<DeckError> errors)
        {
            Errors = errors;
        }

        public bool IsValid => Errors.Count == 0;
        public IReadOnlyList<DeckError> Errors { get; }
    }

    /// <summary>
    /// The deck rules: a rune master; exactly 30 cards (a draft: at most 30); only the master's two
    /// runes and Neutral; no card more often than its MaxCopies. What the player owns is not checked.
    /// </summary>
    public static class DeckValidator
    {
        private const int DeckSize = 30;

        public static bool IsRuneAllowed(DeckCardDefinition card, RuneMasterDefinition master)
            => card.Rune == Rune.Neutral || card.Rune == master.FirstRune || card.Rune == master.SecondRune;

        public static DeckValidationResult Validate(DeckList deck, CardDatabase database, bool allowIncomplete = false)
        {
            var errors = new List<DeckError>();
            RuneMasterDefinition master = null;
            if (database.TryGet(deck.MasterId, out var card) && card is RuneMasterDefinition m)
            {
                master = m;
            }
            else
            {
                errors.Add(new DeckError(DeckErrorCode.MasterMissing, string.IsNullOrEmpty(deck.MasterId)
                    ? "The deck has no rune master."
                    : $"'{deck.MasterId}' is not a rune master."));
            }

            var count = deck.CardIds.Count;
            if (count > DeckSize || (!allowIncomplete && count != DeckSize))
            {
                errors.Add(new DeckError(DeckErrorCode.DeckSizeMismatch, $"The deck has {count} cards; it needs exactly {DeckSize}."));
            }

            foreach (var group in deck.CardIds.GroupBy(id => id))
            {
                if (!database.TryGet(group.Key, out var found) || !(found is DeckCardDefinition deckCard))
                {
                    errors.Add(new DeckError(DeckErrorCode.UnknownCard, $"'{group.Key}' is not a deck card."));
                    continue;
                }
                if (master != null && !IsRuneAllowed(deckCard, master))
                {
                    errors.Add(new DeckError(DeckErrorCode.RuneNotAllowed, $"'{group.Key}' ({deckCard.Rune}) is not allowed by {master.Id}."));
                }
                if (group.Count() > deckCard.MaxCopies)
                {
                    errors.Add(new DeckError(DeckErrorCode.TooManyCopies, $"'{group.Key}' is in the deck {group.Count()} times; at most {deckCard.MaxCopies} are allowed."));
                }
            }
            return new DeckValidationResult(errors);
        }
    }
}
