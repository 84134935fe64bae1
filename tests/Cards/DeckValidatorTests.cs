/*
 * Checks DeckValidator against the bundled database. ThirtyFor builds a legal 30-card list for a
 * master, and the tests change it to trigger one error code at a time. Codes reduces a result to
 * its error codes, so most asserts compare exact code arrays. The draft flag relaxes only the
 * lower size limit.
 */
using System.Collections.Generic;
using System.Linq;
using Galsanix.Cards;
using Galsanix.Engine.Decks;
using Xunit;

namespace Galsanix.Tests.Cards
{
    public class DeckValidatorTests
    {
        private static readonly CardDatabase Db = BundledCards.Database;
        private const string Schmied = "der-zwergen-schmied"; // Fire and Earth

        /// <summary>30 cards the master allows, taken from the bundled data.</summary>
        internal static List<string> ThirtyFor(RuneMasterDefinition master)
        {
            var ids = new List<string>();
            // Takes allowed deck cards in id order, so the list is the same on every run.
            foreach (var card in Db.DeckCards.Where(c => DeckValidator.IsRuneAllowed(c, master)).OrderBy(c => c.Id))
            {
                // Min stops the list at 30. For example, at 28 cards a card with MaxCopies 3 adds
                // only 2. If a master allowed fewer copies in total, the list would be shorter;
                // the test for every master asserts exactly 30.
                ids.AddRange(Enumerable.Repeat(card.Id, System.Math.Min(card.MaxCopies, 30 - ids.Count)));
            }
            return ids;
        }

        private static List<string> Thirty() => ThirtyFor((RuneMasterDefinition)Db.Get(Schmied));

        /// <summary>
        /// Keeps only the codes, in the order the validator reports them.
        /// </summary>
        private static DeckErrorCode[] Codes(string master, IEnumerable<string> ids, bool draft = false)
            => DeckValidator.Validate(new DeckList("Test", master, ids.ToList()), Db, draft).Errors.Select(e => e.Code).ToArray();

        [Fact]
        public void EveryMasterCanBuildAValidDeckOfThirtyFromTheBundledCards()
        {
            foreach (var master in Db.RuneMasters)
            {
                var ids = ThirtyFor(master);
                Assert.Equal(30, ids.Count);
                Assert.True(DeckValidator.Validate(new DeckList("Test", master.Id, ids), Db).IsValid, master.Id);
            }
        }

        [Fact]
        public void MasterIsRequired()
        {
            // Even as a draft, a null master is invalid, and it is the first error reported.
            var result = DeckValidator.Validate(new DeckList("Test", null, Thirty()), Db, true);
            Assert.False(result.IsValid);
            Assert.Equal(DeckErrorCode.MasterMissing, result.Errors[0].Code);
            // A card id in the master slot counts as a missing master, and it is the only error.
            Assert.Equal(new[] { DeckErrorCode.MasterMissing }, Codes("glutwolf", Thirty()));
        }

        [Fact]
        public void SizeIsExactlyThirtyAndADraftMayHaveFewerButNotMore()
        {
            var short29 = Thirty().Skip(1).ToList();
            var long31 = Thirty().Append("wandersoeldner").ToList();
            // Dropping one card leaves 29, which is a size error only outside draft mode.
            Assert.Equal(new[] { DeckErrorCode.DeckSizeMismatch }, Codes(Schmied, short29));
            Assert.Empty(Codes(Schmied, short29, draft: true));
            Assert.Empty(Codes(Schmied, new string[0], draft: true));
            // A draft may be short, even empty, but 31 cards still fail.
            Assert.Contains(DeckErrorCode.DeckSizeMismatch, Codes(Schmied, long31, draft: true));
        }

        [Fact]
        public void OnlyTheMastersRunesAndNeutralAreAllowed()
        {
            var master = (RuneMasterDefinition)Db.Get(Schmied);
            Assert.True(DeckValidator.IsRuneAllowed((DeckCardDefinition)Db.Get("glutwolf"), master));
            Assert.True(DeckValidator.IsRuneAllowed((DeckCardDefinition)Db.Get("felsgolem"), master));
            Assert.True(DeckValidator.IsRuneAllowed((DeckCardDefinition)Db.Get("wandersoeldner"), master));
            Assert.False(DeckValidator.IsRuneAllowed((DeckCardDefinition)Db.Get("nebelnixe"), master));

            // Replacing the thirtieth card with a disallowed one gives exactly one rune error.
            var ids = Thirty().Take(29).Append("nebelnixe");
            Assert.Equal(new[] { DeckErrorCode.RuneNotAllowed }, Codes(Schmied, ids));
            Assert.Equal(new[] { DeckErrorCode.RuneNotAllowed }, Codes(Schmied, new[] { "nebelnixe" }, draft: true));
        }

        [Fact]
        public void CopiesAreLimitedToThreeAndALegendaryCreatureToOne()
        {
            Assert.Equal(1, ((DeckCardDefinition)Db.Get("der-flammenkoenig")).MaxCopies);
            // One copy of the legendary creature plus three copies of another card is allowed.
            Assert.Empty(Codes(Schmied, new[] { "der-flammenkoenig", "glutwolf", "glutwolf", "glutwolf" }, draft: true));
            Assert.Equal(new[] { DeckErrorCode.TooManyCopies }, Codes(Schmied, new[] { "der-flammenkoenig", "der-flammenkoenig" }, draft: true));
            // Four copies of a normal card exceed the limit of three.
            Assert.Equal(new[] { DeckErrorCode.TooManyCopies }, Codes(Schmied, Enumerable.Repeat("grauer-splitter", 4), draft: true));
        }

        [Fact]
        public void AnIdThatIsNoDeckCardIsAnErrorOfItsOwn()
        {
            Assert.Equal(new[] { DeckErrorCode.UnknownCard }, Codes(Schmied, new[] { "gibt-es-nicht" }, draft: true));
            // Distinct merges the codes of both ids, so both are reported as unknown cards and
            // nothing else.
            Assert.Equal(new[] { DeckErrorCode.UnknownCard }, Codes(Schmied, new[] { "die-druidin", "hohe-rune-des-feuers" }, draft: true).Distinct());
        }
    }
}
