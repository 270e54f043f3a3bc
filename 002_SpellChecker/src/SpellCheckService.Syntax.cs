using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        private bool AllowsImplicitSubject(WordMetadata verb, SyntaxNode node, SyntaxGraph graph)
        {
            throw new NotImplementedException();
        }

        private bool TryGetExtraNominativeArgument(SyntaxNode node, SyntaxGraph graph, out WordMetadata extraNominative, out List<int> cases)
        {
            throw new NotImplementedException();
        }

        private bool IsNonArgumentOfVerbByContext(WordMetadata analysis, SyntaxNode node, SyntaxGraph graph)
        {
            throw new NotImplementedException();
        }

        private bool CanPassThroughForNominalSearch(SyntaxGraph graph, SyntaxNode node)
        {
            throw new NotImplementedException();
        }

        private int TrySkipPrepositionalPhraseToRightForModifierSearch(SyntaxGraph graph, ClauseInfo clause, SyntaxNode modifierNode, SyntaxNode prepositionNode)
        {
            throw new NotImplementedException();
        }

        private bool IsImpersonalVerb(WordMetadata verb, SyntaxNode node, SyntaxGraph graph)
        {
            throw new NotImplementedException();
        }

        private bool IsImmediatelyPrecedingCanonicalSubject(SyntaxEdge subject, SyntaxNode verbNode)
        {
            throw new NotImplementedException();
        }

        private bool IsImmediatelyPrecededByText(SyntaxNode node, SyntaxGraph graph, string text)
        {
            throw new NotImplementedException();
        }

        private bool IsElidedHeadNounAfterPreposition(SyntaxNode prepositionNode, SyntaxGraph graph)
        {
            throw new NotImplementedException();
        }

        private bool IsDanglingPrepositionAllowed(SyntaxNode node, SyntaxGraph graph)
        {
            throw new NotImplementedException();
        }

        private bool HasPadalyvisComplementToRight(SyntaxNode node, SyntaxGraph graph)
        {
            throw new NotImplementedException();
        }

        private EdgeCandidate FindSubjectLikeHeadForPostposedParticiple(SyntaxGraph graph, ClauseInfo clause, SyntaxNode modifierNode, List<WordMetadata> modifierAnalyses, bool numericSource)
        {
            throw new NotImplementedException();
        }

        private EdgeCandidate FindPreposedCopulaModifierHead(SyntaxGraph graph, ClauseInfo clause, SyntaxNode modifierNode, List<WordMetadata> modifierAnalyses, bool numericSource)
        {
            throw new NotImplementedException();
        }
    }
}
