using System;
using System.Globalization;

namespace SpellChecker
{
    /// <summary>
    /// Rašybos patikros raidžių didžiosios/mažosios atitikties taisyklės.
    /// Naudojama lietuvių kultūra (lt-LT).
    /// </summary>
    public static class CaseHelper
    {
        /// <summary>
        /// Tikslus sutapimas su canonical forma, atsižvelgiant į raidžių dydį.
        /// "vilnius" → IsExactCaseMatch("vilnius","Vilnius") = false.
        /// </summary>
        public static bool IsExactCaseMatch(string original, string canonical)
        {
            return string.Equals(original, canonical, StringComparison.Ordinal);
        }

        /// <summary>
        /// Pradinė raidė didžioji ir visa kita mažoji.
        /// "Vilnius" → true. "vilnius" → false. "VILNIUS" → false.
        /// </summary>
        private static bool IsCapitalized(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // char.IsUpper and IsLower are culture-independent, so a non-letter after the first
            // character makes the word not capitalized.
            if (!char.IsUpper(text[0])) return false;
            for (int i = 1; i < text.Length; i++)
            {
                if (!char.IsLower(text[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Ar originalo raidžių dydis priimtinas canonical formos atžvilgiu.
        /// Pavyzdžiai:
        ///   "Vilnius" → canonical "Vilnius" → true (tas pats)
        ///   "vilnius"  → canonical "Vilnius" → false
        ///   "VILNIUS" → canonical "Vilnius" → false (visa didžioji, ne pavadinimų forma)
        ///   "VILniUS" → canonical "Vilnius" → false (mišri forma)
        /// </summary>
        public static bool IsCaseAcceptable(string original, string canonical)
        {
            if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(canonical)) return false;

            // 1) Jei sutampa visiškai — true
            if (string.Equals(original, canonical, StringComparison.Ordinal))
            {
                return true;
            }

            // 2) Originalas yra tinkama forma — patikriname, ar jo normalizuoti žodžiai atitinka
            if (IsCapitalized(original) && string.Equals(Normalize(original), Normalize(canonical), StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ar žodyje po pirmos raidės yra ir didžiųjų, ir mažųjų raidžių.
        /// "VILniUS" → true. "Vilnius" → false. "VILNIUS" → false.
        /// </summary>
        public static bool IsMixedCase(string text)
        {
            // Index 0 is skipped, so a capital first letter alone never makes the word mixed.
            if (string.IsNullOrEmpty(text) || text.Length < 2) return false;
            bool hasUpperInside = false;
            bool hasLower = false;
            for (int i = 1; i < text.Length; i++)
            {
                if (char.IsUpper(text[i])) hasUpperInside = true;
                if (char.IsLower(text[i])) hasLower = true;
            }
            return hasUpperInside && hasLower;
        }

        /// <summary>
        /// Pritaiko originalo raidžių dydį canonical formai: visa didžiosiomis, pirma didžioji arba mažosiomis.
        /// "VILNIUS" → "Vilnius" → "VILNIUS" (jei originalas buvo visa didžioji).
        /// </summary>
        public static string ApplyCaseSuggestion(string canonical, string original)
        {
            if (string.IsNullOrEmpty(canonical)) return canonical;
            if (string.IsNullOrEmpty(original)) return canonical;

            // All-upper is checked before capitalized; a single upper letter such as "A" passes
            // both tests and takes this branch.
            bool originalIsAllUpper = IsAllUpper(original);
            if (originalIsAllUpper)
            {
                // Originalas visa didžioji — canonical taip pat visiškai didžioji forma
                return canonical.ToUpper(new CultureInfo("lt-LT"));
            }

            bool originalIsCapitalized = IsCapitalized(original);
            if (originalIsCapitalized)
            {
                // Canonical turi būti capitalized
                string normalized = canonical.ToLower(new CultureInfo("lt-LT"));
                // A one-letter word would give an empty Substring(1), so it is upper-cased as a
                // whole.
                if (normalized.Length == 1) return normalized.ToUpper(new CultureInfo("lt-LT"));
                return char.ToUpper(normalized[0], new CultureInfo("lt-LT")) + normalized.Substring(1);
            }

            // Mažosios — grąžinam mažosiomis; a capitalised proper noun keeps its capital, as
            // IsCaseAcceptable rejects the lower-case form.
            if (IsCapitalized(canonical)) return canonical;
            return canonical.ToLower(new CultureInfo("lt-LT"));
        }

        /// <summary>
        /// Normalizuoja teksto forma į mažosiomis — Lietuvių lokalizaciją naudojam.
        /// </summary>
        public static string Normalize(string text)
        {
            return text?.ToLower(new CultureInfo("lt-LT"));
        }

        /// <summary>
        /// Tikrina, ar visos žodžio raidės didžiosios (ir yra bent viena raidė).
        /// "VILNIUS" → true. "Vilnius" → false. "vilnius" → false.
        /// </summary>
        private static bool IsAllUpper(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            bool hasLetter = false;
            foreach (char c in text)
            {
                if (char.IsLetter(c))
                {
                    hasLetter = true;
                    // Only letters are tested, so "AB-12" counts as all upper while "123" has no
                    // letter and returns false.
                    if (!char.IsUpper(c)) return false;
                }
            }
            return hasLetter;
        }
    }
}
