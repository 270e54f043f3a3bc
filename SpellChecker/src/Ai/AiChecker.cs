/*
 * Declares two enums that name the supported AI providers and AI checking modes.
 */
using System.Web.Script.Serialization;

namespace SpellChecker.Ai
{
    public enum AiProvider { OpenAi, Claude, Gemini, LmStudio }

    public enum AiMode { Off, Hybrid, AiOnly }
}
