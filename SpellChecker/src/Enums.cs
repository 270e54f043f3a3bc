/*
 * Declares enums for spell-check outcomes, syntax edge kinds and verb requirement kinds, with
 * nullable reference annotations enabled for the file.
 */
#nullable enable

using System;
using System.Collections.Concurrent;

namespace SpellChecker
{
    public enum SpellCheckStatus
    {
        EmptyInput,
        ExactLexiconMatch,
        MorphologyMatch,
        SuggestionsFound,
        NoMatch
    }

    internal enum SyntaxEdgeType
    {
        Subject,
        Object,
        PrepositionObject,
        Modifier,
        PredicateComplement,
        InfinitiveComplement,
        Coordination,
        Apposition,
        Adverbial,
        RelativeClause,
        PreObjectQuestionRole,
        NumeralModifier,
        Possessive
    }

    public enum VerbRequirementKind
    {
        /// <summary>
        /// Values are explicit and start at 1, so default(VerbRequirementKind) is 0 and matches no
        /// named member.
        /// </summary>
        Case = 1,
        PrepositionalCase = 2,
        Infinitive = 3,
        Clause = 4,
        Place = 5
    }
}
