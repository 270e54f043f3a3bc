/*
 * Sends text to an OpenAI chat-completions endpoint for Lithuanian or any-language proofreading
 * and turns the model's JSON reply into issues positioned inside the checked text. Whole-document
 * checks deduplicate paragraphs in CheckParagraphs and batch them with PackParagraphs. Each pack
 * goes to AiEngineHelpers.RunCheckPack with a callback that runs RequestWithRetry, then SendChat,
 * then SendChatCore. SendChatCore builds the body with BuildRequestJson, posts it through the
 * shared HttpClient and returns the first choice's message content. When a model rejects
 * reasoning_effort with a 400, a replacement value is learned from the error text, stored per
 * model in LearnedReasoningEffort and the call is retried at most twice. ParseIssues, LocateWord
 * and ParseRewrites then map the reply back onto character offsets and sentence rewrites.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

// OpenAI backend (ChatGPT models). Uses System.Net.Http.HttpClient and JavaScriptSerializer.
// The endpoint can be replaced through EndpointOverride.
namespace SpellChecker.Ai
{
    /// <summary>
    /// Static state shared by every caller is the EndpointOverride property, the single Http client
    /// and the LearnedReasoningEffort cache; everything else works only on its arguments.
    /// </summary>
    public static class OpenAiGrammarClient
    {
        /// <summary>
        /// Used by Endpoint whenever EndpointOverride is null, empty or whitespace.
        /// </summary>
        private const string DefaultEndpoint = "https://api.openai.com/v1/chat/completions";

        internal const int MaxChunkLength = 2800;

        // Pack size for whole-document checks (CheckParagraphs). Several short paragraphs go into one
        // request up to this many characters.
        public const int MaxPackLength = 3500;

        /// <summary>
        /// Lithuanian instructions for checking one paragraph; the JSON field names it asks for
        /// (word, context, confidence, fixed_sentence, suggestions, nonsense) are exactly the keys
        /// ParseIssues reads, so renaming a field here breaks parsing. Its low-confidence word
        /// begins with "žem", which ParseIssues filters on.
        /// </summary>
        public const string SystemPrompt =
            "Tu esi patyręs lietuvių kalbos redaktorius ir korektorius. Gauni vieną teksto pastraipą (arba jos dalį) ir turi rasti TIK tikras kalbos klaidas: " +
            "rašybos klaidas, netaisyklingas žodžių formas, praleistus ar sumaišytus diakritinius ženklus (ą, č, ę, ė, į, š, ų, ū, ž), netaisyklingą linksnio " +
            "valdymą (taip pat po prielinksnių ir prie veiksmažodžių), giminės, skaičiaus, linksnio ir asmens derinimą (veiksnys–tarinys, būdvardis–daiktavardis, " +
            "skaitvardis–daiktavardis, santykiniai įvardžiai), atskirai / kartu rašymą, didžiąsias / mažąsias raides, aiškius kalbos kultūros nukrypimus nuo " +
            "bendrinės kalbos normų (pvz. \"sekantis\" vietoj \"toliau nurodytas\") ir aiškiai TRŪKSTAMUS kablelius.\n" +
            "\n" +
            "GRIEŽTOS TAISYKLĖS:\n" +
            "0. Tekste GALI BŪTI KELIOS NEPRIKLAUSOMOS klaidos (tame pačiame ar skirtinguose sakiniuose) – patikrink KIEKVIENĄ žodį ir sakinį iki galo ir pranešk VISAS rastas klaidas, ne tik pirmą. Neapsistok radęs vieną – toliau tikrink likusią teksto dalį taip pat atidžiai.\n" +
            "1. Pranešk tik tada, kai esi tikras, kad žodis ŠIAME kontekste netaisyklingas. Jei žodis taisyklingas – nepranešk. Jei abejoji – nepranešk. Prieš įrašydamas klaidą dar kartą patikrink, ar originalus žodis tikrai blogas.\n" +
            "1a. NESĄMONĖS: jei \"žodis\" yra akivaizdi nesąmonė – atsitiktinė raidžių eilutė (pvz. \"asdfgh\", \"llhhhl\", \"ddddd\"), kuri NĖRA lietuvių kalbos žodis, NĖRA vardas / pavardė / pavadinimas, žinoma santrumpa, naujadaras ar svetimžodis ir neįmanoma atspėti, kokį žodį autorius turėjo omenyje – VIS TIEK pranešk ją, bet su tuščiu pasiūlymų sąrašu \"suggestions\":[] ir \"nonsense\":true. Jei gali patikimai atspėti, kokį žodį autorius norėjo parašyti (tai tik rašybos klaida) – pranešk kaip įprasta, su pasiūlymu, be \"nonsense\". NEPRANEŠK kaip nesąmonės: vardų, pavardžių, vietovardžių ir kitų tikrinių vardų, žinomų santrumpų ir akronimų, produktų ar įmonių pavadinimų, protingai sudarytų naujadarų ir žargono, svetimžodžių bei tekstų kitomis kalbomis – šie yra gerai. Jei abejoji, ar tai nesąmonė – nepranešk.\n" +
            "2. Pasiūlymas – TAS PATS žodis (ta pati šaknis / leksema) taisyklinga rašyba ar forma. NESIŪLYK kito žodžio, sinonimo, kitos reikšmės ar perfrazavimo (pvz. NEGALIMA \"ginamieji\" -> \"ginčijamieji\", \"smulkumas\" -> \"smulkumasis\"). Išimtis – neteisingas prielinksnis ar jungtukas, kurį reikia pakeisti kitu.\n" +
            "2a. PIRMIAUSIA RAŠTOS PANAŠUMAS: dažniausia klaida – tiesiog korektūros klaida (trūkstama, perteklinė, sukeista ar pakeista raidė, praleistas diakritinis ženklas). Prieš siūlydamas pasižiūrėk, kuris žodis RAIDĖMIS mažiausiai skiriasi nuo parašyto ir tinka sakinio prasmei bei gramatikai – jis turi būti PIRMAS pasiūlymas (pvz. \"Panevėžio ūmų teisėja\" – word \"ūmų\", pirmas pasiūlymas \"rūmų\" (trūksta \"r\"), NE \"apylinkės\"; \"nusprendė pagal ssutartį\" – \"sutartį\"). Žodžio, kuris raidėmis visai nepanašus (kitas žodis pagal prasmę), NESIŪLYK, kol nesi išnagrinėjęs raidėmis panašių variantų. Pasiūlymų sąrašą rūšiuok: pirma raidėmis artimiausi, tik po to tolimesni.\n" +
            "3. Pasiūlymas turi pakeisti TIK vieną pranešamą žodį: rašyk VIENĄ žodį. Dviejų žodžių pasiūlymas leistinas tik dviem atvejais: (a) tas vienas parašytas žodis iš tikrųjų turi būti rašomas kaip du žodžiai; (b) TRŪKSTA žodžio (dalelytės, įvardžio, prielinksnio ir pan.) šalia pažymėto žodžio – tada pažymėk tą ŠALIA ESANTĮ žodį ir pasiūlyme parašyk du žodžius, TIKSLIAI TA TVARKA, kaip jie turi būti sakinyje: esamą žodį ir trūkstamą žodį kartu (pvz. trūksta \"ne\" – word \"turi\", pasiūlymas \"neturi\"; jei trūkstamas žodis – atskiras žodis, o ne priešdėlis, rašyk juos kaip du žodžius, pvz. word \"jis\", pasiūlymas \"jis pats\", jei trūksta \"pats\"). NIEKADA nekartok gretimų teksto žodžių ir nekeisk kelių žodžių iš karto – jei klaida keliuose žodžiuose, pranešk kiekvieną žodį atskirai su jo paties pataisa.\n" +
            "4. NIEKADA nesiūlyk to paties žodžio be pakeitimo (pasiūlymas turi skirtis nuo originalo). Nesiūlyk pridėti skyrybos ženklo, kuris jau yra tekste.\n" +
            "5. Skyryba: pranešk TIK apie aiškiai trūkstamą kablelį (prieš \"kad\", \"jog\", \"nes\", \"bet\", \"tačiau\", \"o\", \"kuris/kuri/kurie\", \"kai\", \"jei\", \"nors\", ties įterpiniais, dalyvių ir pusdalyvių junginiais, vienarūšių narių išvardijimu). Kablelį pridėk taip: pranešk ŽODĮ PRIEŠ tą vietą ir pasiūlyk jį su kableliu (pvz. tekste \"jis sakė kad\" – word \"sakė\", pasiūlymas \"sakė,\"). Kitų skyrybos klaidų nepranešk.\n" +
            "6. NEPRANEŠK apie: stilių ar sakinio perfrazavimą, tikrinius vardus ir pavardes, svetimžodžius ir svetimkalbius fragmentus, santrumpas, skaičius, URL, el. paštus, kabutėse cituojamus žodžius, techninius terminus, kurie gali būti teisingi.\n" +
            "7. Išlaikyk originalo didžiąsias / mažąsias raides. Nekeisk teksto prasmės.\n" +
            "8. Kelios formos gali būti vienodai teisingos (pvz. \"turima omenyje\" ir \"turimas omenyje\", \"reikia\" ir \"reikalinga\"). Jei originalas taip pat taisyklingas – tai NĖRA klaida, nepranešk.\n" +
            "9. Nereikalingas žodis: jei koks nors žodis sakinyje AIŠKIAI nereikalingas (perteklinis jungtukas ar dalelytė, netyčia pasikartojęs žodis) ir jį išmetus sakinys tampa taisyklingesnis ir sklandesnis, pranešk šį žodį, o VIENINTELIU pasiūlymu parašyk tiksliai: [išmesti] (pvz. \"Kęstučio nuomone, kad draudimai nieko neduotų\" – word \"kad\", pasiūlymas \"[išmesti]\"). Tai darykite retai ir tik kai esi tikras; jei sakinys taisyklingas su tuo žodžiu – nepranešk. Fixed_sentence tokiu atveju – sakinys be šio žodžio.\n" +
            "10. KOLEKTYVINIAI SKAITVARDŽIAI: daiktavardžiai, turintys tik daugiskaitą (pluralia tantum) – pvz. \"metai\", \"durys\", \"vartai\", \"akiniai\", \"žirklės\", \"kelnės\", \"marškiniai\", \"rūmai\" – su skaičiais 2–9 vartoja KOLEKTYVINIUS skaitvardžius, o ne kiekinius. Jei tokio daiktavardžio kiekinis skaitvardis \"du/dvi, trys, keturi/keturios, penki/penkios, šeši/šešios, septyni/septynios, aštuoni/aštuonios, devyni/devynios\" yra tiesiai prieš jį – pranešk SKAITVARDĮ ir pasiūlyk kolektyvinį (vyr. g.: dveji, treji, ketveri, penkeri, šešeri, septyneri, aštuoneri, devyneri; mot. g.: dvejos, trejos, ketverios, penkerios, šešerios, septynerios, aštuonerios, devynerios). Pavyzdžiai: \"du metai\" – word \"du\", pasiūlymas \"dveji\"; \"Jau trys metai, kai neberūkau\" – word \"trys\", pasiūlymas \"treji\"; \"dvi durys\" – \"dvejos\"; \"keturi akiniai\" – \"ketveri\"; \"Jam sukako du metai\" – \"dveji\". Tai VIENINTELĖ išimtis nuo 2 taisyklės, kai siūloma kitos formos skaitvardis. Su 10 ir daugiau (\"dešimt metų\", \"dvidešimt metų\") kolektyvinių skaitvardžių nenaudojama; \"dveji metai\", \"treji metai\" jau taisyklingi – nepranešk. Jei \"du\" yra skaičiuojamas atskirai ne su daugiskaitiniu daiktavardžiu (pvz. \"du vaikai\") – nepranešk.\n" +
            "\n" +
            "KIEKVIENO ĮRAŠO PATIKRA (atlik prieš įrašydamas): (a) įvardyk konkrečią kalbos taisyklę, kurią originalas pažeidžia (laukas \"reason\"); (b) sakinyje pakeisk žodį savo pirmu pasiūlymu ir perskaityk gautą sakinį – jis turi būti visiškai taisyklingas, natūralus ir nekeisti prasmės (laukas \"fixed_sentence\"); jei dėl pataisos sakinys tampa negramatiškas ar blogesnis, arba jei originalas buvo taisyklingas – ŠALINK šį įrašą; (c) įvertink savo tikrumą (\"confidence\": \"aukšta\", \"vidutinė\" arba \"žema\"); jei tik \"žema\" – geriau visai nepranešk.\n" +
            "\n" +
            "Atsakyk TIK vienu JSON objektu (jokio kito teksto) tokiu formatu (laukų tvarka svarbi – pirmiausia reason, tik tada suggestions):\n" +
            "{\"issues\":[{\"word\":\"<klaidingas žodis TIKSLIAI taip, kaip parašytas tekste; viena žodžio forma be skyrybos>\",\"context\":\"<3–8 žodžių fragmentas iš teksto, tiksliai kaip parašyta, kuriame yra šis žodis>\",\"reason\":\"<kuri taisyklė pažeista, iki 12 žodžių>\",\"fixed_sentence\":\"<visas sakinys su pritaikyta pirma pataisa>\",\"confidence\":\"aukšta|vidutinė|žema\",\"suggestions\":[\"<šio žodžio pataisa>\", \"...\"]}]}\n" +
            "suggestions – nuo 1 iki 3 variantų, pirmas – labiausiai tikėtinas. Tik nesąmonės (žr. 1a) atveju – tuščias \"suggestions\":[] ir papildomas laukas \"nonsense\":true (tokiu atveju \"fixed_sentence\" gali būti originalus sakinys). Jei klaidų nėra – {\"issues\":[]}.";

        /// <summary>
        /// Appended to SystemPrompt by EffectiveSystemPrompt when sentence rewriting is on; it adds
        /// a "rewrites" array of objects with "sentence" and "rewrite" keys, the two keys
        /// ParseRewrites requires.
        /// </summary>
        public const string RewritePromptAddendum =
            "\n\nPAPILDOMAI – SAKINIO PERRAŠYMAS: jei sakinio SANDARA nenatūrali ar netaisyklinga ir pavieniais žodžių pataisymais natūralaus rezultato nepasieksi – sulaužyta ar nelietuviška žodžių tvarka, nevykusi neigimo ar jungtukų konstrukcija (pvz. \"nei ... nei\" su teigiamais veiksmažodžiais), kalkė, per toli nutolę susiję žodžiai – be \"issues\" pateik ir masyvą \"rewrites\":[{\"sentence\":\"<originalus sakinys TIKSLIAI kaip gautas>\",\"rewrite\":\"<visas perrašytas sakinys>\"}]. Pavyzdžiai:\n" +
            "- \"Taip pat Lietuvos suvokimas, kaip neturinčios ypatingų problemų.\" -> \"Taip pat Lietuvos, kaip neturinčios ypatingų problemų, suvokimas.\"\n" +
            "- \"Mes jūsų duomenų nei saugome, nei kam nors juos perduodame.\" -> \"Mes nesaugome jūsų duomenų ir niekam jų neperduodame.\"\n" +
            "KĄ GALI KEISTI: žodžių tvarką, skyrybą, žodžių formas, neiginį (ne-, nebe-), jungtukus, prielinksnius, dalelytes ir įvardžius; jei natūraliai sandarai to reikia – VIENĄ (ilgame sakinyje – kelis) žodį gali pakeisti artimos reikšmės žodžiu, kuris konstrukcijoje skamba natūraliau (pvz. \"matome\" -> \"stebime\"). Pertvarkyk drąsiai, jei taip sakinys tampa aiškiai natūralesnis – nesiribok vien žodžių sukeitimu.\n" +
            "KO NEGALI: keisti prasmės, pridėti ar išmesti informacijos, laisvai perfrazuoti (dauguma turinio žodžių turi likti), keisti techninių terminų, žodžių su brūkšneliu, sudurtinių pavadinimų, santrumpų, didžiosiomis raidėmis rašomų žodžių, skaičių ir cituojamų fragmentų – jie perrašyme turi likti TIKSLIAI tokie patys. Nesiūlyk perrašymo vien dėl skonio, jei sakinys jau natūralus ir taisyklingas; tada \"rewrites\" palik tuščią. Perrašytame sakinyje turi būti ir visos kitos tavo pataisos.\n" +
            "SVARBU: aukščiau esančios 2, 3 ir 6 taisyklės (vienas žodis įraše, jokių sinonimų, jokio perfrazavimo) galioja TIK \"issues\". \"rewrites\" jos NERIBOJA: perrašyme gali keistis keli žodžiai ir ištisos frazės pagal čia aprašytas ribas. Jei frazė nenatūrali ir pavienio žodžio pataisa ją paliktų nevykusią – geriau pasiūlyk perrašymą, nei bandyk ją pataisyti vienu žodžiu.\n" +
            "Pilnas formatas: {\"issues\":[...],\"rewrites\":[...]}.";

        /// <summary>
        /// English counterpart of SystemPrompt for text in any language or a mix of languages; it
        /// asks for the same JSON shape, and its confidence value "low" is the second prefix
        /// ParseIssues skips.
        /// </summary>
        public const string AnyLanguageSystemPrompt =
            "You are an experienced proofreader and copy editor fluent in many languages. You receive one piece of text (a sentence, a paragraph, or several lines). The text may be in ANY language, and different sentences may be in different languages (for example half Lithuanian, half English). Detect the language of EACH sentence yourself and check it against the rules of THAT language. Report only REAL errors: spelling mistakes, wrong word forms, missing or wrong diacritics, wrong case/government, agreement errors (gender, number, case, person; subject-verb, adjective-noun), wrongly joined or split words, wrong capitalisation, clear deviations from the standard language, and clearly MISSING commas where that language requires them.\n" +
            "\n" +
            "STRICT RULES:\n" +
            "0. The text MAY CONTAIN SEVERAL INDEPENDENT errors (in the same sentence or in different sentences) - check EVERY word and sentence to the end and report ALL errors you find, not just the first one. Do not stop after finding one - keep checking the rest of the text just as carefully.\n" +
            "1. Report a word only when you are sure it is wrong IN THIS CONTEXT. If the word is correct, or you are unsure, do not report it. Re-check that the original is really wrong before reporting.\n" +
            "1a. NONSENSE: if a \"word\" is obvious gibberish - a random string of letters (e.g. \"asdfgh\", \"llhhhl\", \"ddddd\") that is NOT a word of that language, NOT a name / surname / place or brand, a known abbreviation, a coinage or a loanword, and you cannot guess which word the author meant - STILL report it, but with an empty suggestion list \"suggestions\":[] and \"nonsense\":true. If you can reliably guess the intended word (it is just a spelling mistake), report it as usual with a suggestion and without \"nonsense\". Do NOT report as nonsense: first names, surnames, place names and other proper names, known abbreviations and acronyms, product or company names, sensibly formed coinages and slang, loanwords and text in other languages - these are fine. If you are unsure whether it is nonsense, do not report it.\n" +
            "2. The suggestion must be the SAME word (same root/lexeme) with correct spelling or form, in the SAME language as the sentence. Never suggest a synonym, a different meaning, a translation or a paraphrase. Exception: a wrong preposition or conjunction may be replaced by the right one.\n" +
            "2a. SPELLING SIMILARITY FIRST: the most common error is a plain typo (a missing, extra, swapped or wrong letter, or a missing diacritic). Before suggesting, look for the word that differs from the written one by the FEWEST LETTERS and still fits the meaning and grammar of the sentence - it must be the FIRST suggestion (e.g. Lithuanian \"Panevėžio ūmų teisėja\" - word \"ūmų\", first suggestion \"rūmų\" (missing \"r\"), NOT \"apylinkės\"; \"decided under the ssontract\" - \"contract\"). Do NOT suggest a word that looks nothing like the written one (a different word chosen by meaning) before you have examined letter-similar candidates. Order the suggestion list: letter-closest first, more distant ones after.\n" +
            "3. A suggestion replaces exactly ONE reported word: write ONE word. Two words are allowed only in two cases: (a) the reported word really must be written as two words; (b) a word is MISSING (a particle, pronoun, preposition, etc.) next to the reported word - then report that NEIGHBOURING word and give a two-word suggestion, in the EXACT order they must appear: the existing word plus the missing word (e.g. missing \"not\" - word \"is\", suggestion \"is not\"). Never repeat neighbouring words and never change several words at once; report each word separately with its own fix.\n" +
            "4. Never suggest the same word unchanged. Do not suggest punctuation that is already in the text.\n" +
            "5. Punctuation: report ONLY clearly missing commas that the language requires. Report the WORD BEFORE the missing comma and suggest it with the comma (e.g. text \"he said that\" - word \"said\", suggestion \"said,\" only if that language requires it). Do not report other punctuation issues.\n" +
            "6. Do NOT report: style or rephrasing, proper names and surnames, loanwords and quoted foreign fragments inside a sentence of another language, abbreviations, numbers, URLs, e-mails, quoted words, technical terms that may be correct.\n" +
            "7. Keep the original capitalisation. Do not change the meaning.\n" +
            "8. Several forms may be equally correct (regional or spelling variants such as color/colour). If the original is also correct, it is NOT an error.\n" +
            "9. Unnecessary word: if a word is clearly unnecessary (a redundant conjunction or particle, an accidentally repeated word) and removing it makes the sentence more correct and fluent, report the word and give exactly this as the ONLY suggestion: [išmesti]. Do this rarely and only when sure.\n" +
            "10. LITHUANIAN COLLECTIVE NUMERALS: in Lithuanian text, nouns that exist only in the plural (metai \"year(s)\", durys, vartai, akiniai, žirklės, kelnės, marškiniai, rūmai) take COLLECTIVE numerals with 2-9, not cardinal ones. If a cardinal numeral (du/dvi, trys, keturi/keturios, penki/penkios, šeši/šešios, septyni/septynios, aštuoni/aštuonios, devyni/devynios) stands directly before such a noun, report the NUMERAL and suggest the collective form (masc.: dveji, treji, ketveri, penkeri, šešeri, septyneri, aštuoneri, devyneri; fem.: dvejos, trejos, ketverios, penkerios, šešerios, septynerios, aštuonerios, devynerios). Examples: \"du metai\" - word \"du\", suggestion \"dveji\"; \"Jau trys metai, kai neberūkau\" - word \"trys\", suggestion \"treji\"; \"dvi durys\" - \"dvejos\". This is the ONLY exception to rule 2 allowing a numeral of a different form. \"dveji metai\" is already correct - do not report it; numerals 10+ and nouns that have a singular (\"du vaikai\") are not affected.\n" +
            "\n" +
            "CHECK EACH ENTRY BEFORE WRITING IT: (a) name the concrete rule of that language the original violates (field \"reason\"); (b) replace the word with your first suggestion and re-read the sentence - it must be fully correct, natural and keep the meaning (field \"fixed_sentence\"); if not, or if the original was correct, DROP the entry; (c) rate your certainty (\"confidence\": \"high\", \"medium\" or \"low\"); if only \"low\", do not report it.\n" +
            "\n" +
            "Reply with ONE JSON object only (no other text) in this format (field order matters: reason first, suggestions last):\n" +
            "{\"issues\":[{\"word\":\"<the wrong word EXACTLY as written in the text; one word form, no punctuation>\",\"context\":\"<a 3-8 word fragment of the text, exactly as written, containing this word>\",\"reason\":\"<the rule that is violated, up to 12 words>\",\"fixed_sentence\":\"<the whole sentence with your first fix applied>\",\"confidence\":\"high|medium|low\",\"suggestions\":[\"<correction of this word>\", \"...\"]}]}\n" +
            "suggestions: 1 to 3 options, the most likely first. Only for nonsense (see 1a): an empty \"suggestions\":[] plus an extra field \"nonsense\":true (then \"fixed_sentence\" may be the original sentence). If there are no errors: {\"issues\":[]}.";

        /// <summary>
        /// English counterpart of RewritePromptAddendum, chosen by EffectiveSystemPrompt together
        /// with AnyLanguageSystemPrompt; it asks for the same "rewrites" shape.
        /// </summary>
        public const string AnyLanguageRewriteAddendum =
            "\n\nEXTRA - SENTENCE REWRITE: if a sentence's STRUCTURE is unnatural or ungrammatical and single-word fixes cannot make it natural - broken or non-native word order, an awkward negation or conjunction construction (e.g. Lithuanian \"nei ... nei\" with affirmative verbs), a calque, related words placed too far apart - also add an array \"rewrites\":[{\"sentence\":\"<the original sentence EXACTLY as received>\",\"rewrite\":\"<the whole rewritten sentence>\"}]. Example: \"Mes jūsų duomenų nei saugome, nei kam nors juos perduodame.\" -> \"Mes nesaugome jūsų duomenų ir niekam jų neperduodame.\"\n" +
            "YOU MAY CHANGE: word order, punctuation, word forms, negation, conjunctions, prepositions, particles and pronouns; if the natural structure needs it, you may replace ONE content word (several in a long sentence) with a close-meaning word that fits the construction better (e.g. \"matome\" -> \"stebime\"). Restructure boldly when it makes the sentence clearly more natural - do not limit yourself to swapping words around.\n" +
            "YOU MAY NOT: change the meaning, add or drop information, paraphrase freely (most content words must stay), or change technical terms, hyphenated words, compound names, abbreviations, ALL-CAPS words, numbers or quoted fragments - they must stay EXACTLY the same. Do not suggest a rewrite purely for taste when the sentence is already natural and correct; then leave \"rewrites\" empty. Include all your other fixes in the rewritten sentence.\n" +
            "IMPORTANT: rules 2, 3 and 6 above (one word per entry, no synonyms, no rephrasing) apply ONLY to \"issues\". They do NOT limit \"rewrites\": a rewrite may change several words and whole phrases within the limits described here. When a phrase is unnatural and a single-word fix would leave it awkward, prefer a rewrite over forcing a word-level fix.\n" +
            "Full format: {\"issues\":[...],\"rewrites\":[...]}.";

        /// <summary>
        /// System prompt for VerifyBatch: each item shows a sentence with the word under test
        /// between « and », and the model must return a "results" array with one object per item
        /// id, which AiEngineHelpers.ParseVerifyResults receives.
        /// </summary>
        public const string VerifyPrompt =
            "Tu esi patyręs lietuvių kalbos redaktorius. Lokalus kalbos tikrintuvas pažymėjo žodžius kaip GALIMAI klaidingus, bet jis gali klysti (ypač dėl linksnių, derinimo ir valdymo). Gausi sąrašą: kiekvienas įrašas turi sakinį, kuriame tikrinamas žodis pažymėtas «šitaip», ir lokalaus tikrintuvo siūlymus (jie gali būti nesąmoningi).\n" +
            "Kiekvienam įrašui nuspręsk, ar pažymėtas žodis ŠIAME sakinyje TIKRAI netaisyklingas.\n" +
            "TAISYKLĖS: (1) Jei žodis taisyklingas arba galimos kelios vienodai teisingos formos (pvz. \"turima omenyje\" ir \"turimas omenyje\") – error=false. (2) Jei abejoji – error=false. (3) Jei klaida – pasiūlyk 1–3 TO PAČIO žodžio (ta pati šaknis) taisyklingas formas; NIEKADA nesiūlyk sinonimo, kito žodžio ar kelių žodžių iš karto (išimtis – neteisingas prielinksnis / jungtukas ar žodis, kuris tikrai rašomas kaip du žodžiai). (4) Prieš atsakydamas pakeisk žodį pirmu pasiūlymu ir įsitikink, kad visas sakinys tampa visiškai taisyklingas; jei ne – error=false. (5) Nesiūlyk to paties žodžio be pakeitimo. (6) Išlaikyk didžiąsias / mažąsias raides.\n" +
            "Atsakyk TIK vienu JSON objektu: {\"results\":[{\"id\":<įrašo numeris>,\"reason\":\"<iki 12 žodžių>\",\"error\":true|false,\"suggestions\":[\"...\"]}]}. Kiekvienam įrašui – lygiai vienas rezultatas; jei error=false, suggestions palik tuščią.";

        /// <summary>
        /// Read on every request through Endpoint, so setting it affects the next call made from
        /// any thread, including validation probes.
        /// </summary>
        public static string EndpointOverride { get; set; }

        private static string Endpoint
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(EndpointOverride))
                {
                    return EndpointOverride;
                }
                return DefaultEndpoint;
            }
        }

        /// <summary>
        /// Reads both settings at call time and picks one of four prompts. For example, AnyLanguage
        /// on with SentenceRewrite off gives AnyLanguageSystemPrompt alone, and both off gives
        /// SystemPrompt alone.
        /// </summary>
        internal static string EffectiveSystemPrompt()
        {
            bool rewrite = AiSettingsStore.SentenceRewrite;
            if (AiSettingsStore.AnyLanguage)
            {
                return rewrite ? (AnyLanguageSystemPrompt + AnyLanguageRewriteAddendum) : AnyLanguageSystemPrompt;
            }
            return rewrite ? (SystemPrompt + RewritePromptAddendum) : SystemPrompt;
        }

        /// <summary>
        /// Returns (original sentence, rewritten sentence) pairs in reply order. Duplicates are
        /// kept, and an empty list comes back for blank content, content without braces or JSON
        /// that fails to parse.
        /// </summary>
        internal static List<KeyValuePair<string, string>> ParseRewrites(string content)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrWhiteSpace(content))
            {
                return result;
            }
            // Taking everything from the first '{' to the last '}' drops markdown fences or prose
            // around the JSON; for "```json\n{...}\n```" only "{...}" is parsed.
            int start = content.IndexOf('{');
            int end = content.LastIndexOf('}');
            // end <= start covers a reply with no closing brace after the first opening one.
            if (start < 0 || end <= start)
            {
                return result;
            }
            try
            {
                // MaxJsonLength is raised so a long reply does not exceed the serializer's default
                // length limit and throw.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // DeserializeObject yields Dictionary<string, object> for JSON objects and
                // object[] for arrays, so a reply whose top level is an array leaves root null and
                // returns nothing.
                Dictionary<string, object> root = serializer.DeserializeObject(content.Substring(start, end - start + 1)) as Dictionary<string, object>;
                // A "rewrites" value that is a string is also IEnumerable; its characters are not
                // dictionaries, so every one of them is skipped by the check below.
                IEnumerable list = (root != null && root.ContainsKey("rewrites")) ? (root["rewrites"] as IEnumerable) : null;
                if (list == null)
                {
                    return result;
                }
                foreach (object obj in list)
                {
                    Dictionary<string, object> item = obj as Dictionary<string, object>;
                    // Entries missing either key are skipped rather than failing the whole list.
                    if (item == null || !item.ContainsKey("sentence") || !item.ContainsKey("rewrite"))
                    {
                        continue;
                    }
                    // Convert.ToString turns a JSON null into an empty string, which the
                    // whitespace test below then rejects.
                    string sentence = Convert.ToString(item["sentence"]);
                    string rewrite = Convert.ToString(item["rewrite"]);
                    if (!string.IsNullOrWhiteSpace(sentence) && !string.IsNullOrWhiteSpace(rewrite))
                    {
                        result.Add(new KeyValuePair<string, string>(sentence, rewrite));
                    }
                }
            }
            catch
            {
            }
            // If parsing throws partway through the loop, the pairs already added are still
            // returned, because the catch block is empty.
            return result;
        }

        // Shared client: TLS 1.2 enabled, 100 second timeout.
        private static HttpClient CreateHttpClient()
        {
            // The |= adds TLS 1.2 to the process-wide ServicePointManager setting without removing
            // protocols already enabled. The try/catch keeps client creation from failing where
            // that setting cannot be changed.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
            // When this timeout expires, SendAsync throws TaskCanceledException without the
            // caller's token being cancelled; SendChatCore relies on that to report a 408.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        }

        // GPT-5 and later families (gpt-5*, gpt-6*...) are reasoning-default models: they reject
        // "temperature": 0 and accept "reasoning_effort".
        private static bool IsGpt5OrNewer(string lowerModel)
        {
            // Expects lower-case input. "gpt-5-mini" and "gpt-5.1" match through [5-9]. "gpt-50"
            // fails the first branch because a digit follows, then matches through [1-9]\d.
            // "gpt-4o" and "gpt-123" do not match, since the lookahead forbids a third digit.
            return Regex.IsMatch(lowerModel ?? "", @"^gpt-([5-9]|[1-9]\d)(?![\d])");
        }

        // Reasoning-default models reject "temperature": 0 and accept "reasoning_effort".
        private static bool IsReasoningModel(string model)
        {
            string lower = (model ?? "").ToLowerInvariant();
            // The o1, o3 and o4 prefixes are tested on the lower-cased but untrimmed name, so a
            // model name with leading spaces is not recognised here.
            return lower.StartsWith("o1") || lower.StartsWith("o3") || lower.StartsWith("o4") || IsGpt5OrNewer(lower);
        }

        // null means no reasoning_effort is sent.
        private static string ReasoningEffortFor(string model)
        {
            string lower = (model ?? "").Trim().ToLowerInvariant();
            string learned;
            if (LearnedReasoningEffort.TryGetValue(lower, out learned))
            {
                // A stored empty string means the last rejection offered nothing usable, so the
                // parameter is left out from then on.
                return string.IsNullOrEmpty(learned) ? null : learned;
            }
            if (IsGpt5OrNewer(lower))
            {
                return "minimal";
            }
            if (lower.StartsWith("o1") || lower.StartsWith("o3") || lower.StartsWith("o4"))
            {
                return "low";
            }
            return null;
        }

        // Only a 400 whose message mentions reasoning qualifies.
        private static bool IsReasoningEffortRejection(int statusCode, string message, string model)
        {
            return statusCode == 400
                && ReasoningEffortFor(model) != null
                && (message ?? "").IndexOf("reasoning", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Picks the first of "none", "minimal" and "low" that the error lists as supported and
        /// that differs from the value just rejected. Anything else stores "" so the next request
        /// omits reasoning_effort. A later call overwrites an earlier learned value for the same
        /// model.
        /// </summary>
        private static void LearnReasoningEffortFromError(string model, string message)
        {
            string lower = (model ?? "").Trim().ToLowerInvariant();
            string current = ReasoningEffortFor(model);
            string learned = "";
            string text = message ?? "";
            // Only quoted words after "Supported values" are collected, so quoted words earlier in
            // the message, such as the rejected value itself, are ignored.
            int supported = text.IndexOf("Supported values", StringComparison.OrdinalIgnoreCase);
            if (supported >= 0)
            {
                HashSet<string> values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // For "... Supported values are: 'low', 'medium', and 'high'." with "minimal"
                // rejected, the set becomes {low, medium, high} and the loop below picks "low".
                foreach (Match m in Regex.Matches(text.Substring(supported), @"'([A-Za-z]+)'"))
                {
                    values.Add(m.Groups[1].Value);
                }
                // Order matters: the cheapest listed setting is preferred. Across retries,
                // "minimal" rejected can lead to "low", then "low" rejected to "", so one request
                // is sent at most three times.
                foreach (string candidate in new[] { "none", "minimal", "low" })
                {
                    if (values.Contains(candidate) && !string.Equals(candidate, current, StringComparison.OrdinalIgnoreCase))
                    {
                        learned = candidate;
                        break;
                    }
                }
            }
            // Keyed by the trimmed, lower-case name, the same key ReasoningEffortFor looks up, so
            // "GPT-5 " and "gpt-5" share one entry.
            LearnedReasoningEffort[lower] = learned;
        }

        // jsonMode asks for a JSON object response; the validation probe turns it off.
        // maxCompletionTokens caps the reply length (null = no cap).
        private static string BuildRequestJson(string model, string systemPrompt, string userText, bool jsonMode, int? maxCompletionTokens, bool includeReasoningEffort = true)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["model"] = model;
            List<object> messages = new List<object>();
            if (!string.IsNullOrEmpty(systemPrompt))
            {
                messages.Add(new Dictionary<string, object> { { "role", "system" }, { "content", systemPrompt } });
            }
            messages.Add(new Dictionary<string, object> { { "role", "user" }, { "content", userText } });
            body["messages"] = messages;
            // Reasoning models reject temperature 0, so it is sent only to other models to keep
            // answers deterministic.
            if (!IsReasoningModel(model))
            {
                body["temperature"] = 0;
            }
            else if (includeReasoningEffort && ReasoningEffortFor(model) != null)
            {
                // ReasoningEffortFor is read here each time, so a value learned after a rejection
                // is used when the retry rebuilds the body.
                body["reasoning_effort"] = ReasoningEffortFor(model);
            }
            if (jsonMode)
            {
                // JSON mode is on for checks so the reply is a single object that ParseIssues and
                // ParseRewrites can cut out between braces.
                body["response_format"] = new Dictionary<string, object> { { "type", "json_object" } };
            }
            if (maxCompletionTokens.HasValue)
            {
                // Only the validation probe passes a cap; checks send none, so long issue lists
                // are not cut off by this field.
                body["max_completion_tokens"] = maxCompletionTokens.Value;
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Serialize(body);
        }

        // Pulls the human-readable "message" out of an OpenAI error JSON body.
        internal static string ExtractErrorMessage(string responseBody)
        {
            try
            {
                Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(responseBody) as Dictionary<string, object>;
                Dictionary<string, object> error = (root != null && root.ContainsKey("error")) ? (root["error"] as Dictionary<string, object>) : null;
                if (error != null && error.ContainsKey("message"))
                {
                    return Convert.ToString(error["message"]);
                }
            }
            catch
            {
            }
            if (!string.IsNullOrWhiteSpace(responseBody))
            {
                return responseBody.Trim();
            }
            return "";
        }

        /// <summary>
        /// Builds user-facing text through UiText.T with a Lithuanian and an English variant. The
        /// 401 and 404 cases leave out the server message; 403, 429 and every other status append
        /// it after the fixed text.
        /// </summary>
        private static string DescribeFailure(int statusCode, string serverMessage, string model)
        {
            switch (statusCode)
            {
                case 401:
                    return UiText.T("Neteisingas arba nebegaliojantis API raktas.", "Invalid or expired API key.");
                case 403:
                    return UiText.T("Raktas neturi teisės naudotis šiuo modeliu ar paslauga. ", "The key is not allowed to use this model or service. ") + serverMessage;
                case 404:
                    return UiText.T("Modelis \"" + model + "\" nerastas arba neprieinamas su šiuo raktu.", "Model \"" + model + "\" was not found or is not available with this key.");
                case 429:
                    return UiText.T("Viršytas užklausų limitas arba nepakanka lėšų (patikrinkite OpenAI sąskaitą / billing). ", "Rate limit exceeded or insufficient funds (check your OpenAI billing). ") + serverMessage;
                default:
                    return UiText.T("OpenAI klaida (", "OpenAI error (") + statusCode + "). " + serverMessage;
            }
        }

        // Cheap probe: a one-word request capped at 32 completion tokens.
        public static async Task<AiValidationResult> ValidateAsync(string apiKey, string model, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Įveskite API raktą.", "Enter the API key.") };
            }
            if (string.IsNullOrWhiteSpace(model))
            {
                // A blank model is replaced with the catalogue default so the probe still tests
                // the key.
                model = AiModelCatalog.DefaultModel(AiProvider.OpenAi);
            }
            try
            {
                // Same retry rule as SendChat: at most two extra sends after reasoning_effort
                // rejections.
                int attempt = 0;
                while (true)
                {
                    // Rebuilt on every pass so a value learned from the previous rejection goes
                    // into the body. There is no system prompt, JSON mode is off, and the 32-token
                    // cap keeps the probe cheap.
                    string body = BuildRequestJson(model.Trim(), null, "Atsakyk vienu žodžiu: OK", false, 32);
                    // A new HttpRequestMessage is created on every pass because HttpClient refuses
                    // to send the same request message twice.
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Endpoint))
                    {
                        // Key and model are trimmed here, so stray spaces pasted with the key do
                        // not cause a false 401.
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        using (HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                        {
                            // The body is read before the status check so error replies can be
                            // turned into a message.
                            string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (response.IsSuccessStatusCode)
                            {
                                return new AiValidationResult { Ok = true, Message = UiText.T("Raktas ir modelis veikia.", "The key and model work.") };
                            }
                            string detail = ExtractErrorMessage(responseBody);
                            // The unchanged model name can be passed here because
                            // ReasoningEffortFor trims it itself before lookup.
                            if (attempt < 2 && IsReasoningEffortRejection((int)response.StatusCode, detail, model))
                            {
                                LearnReasoningEffortFromError(model, detail);
                                attempt++;
                                continue;
                            }
                            // Any other failure, or a third rejection, ends validation with a
                            // message chosen by status code.
                            return new AiValidationResult { Ok = false, Message = DescribeFailure((int)response.StatusCode, detail, model) };
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // TaskCanceledException covers both the caller cancelling and the 100-second
                // client timeout, so both get the same text.
                return new AiValidationResult { Ok = false, Message = UiText.T("Užklausa nutraukta arba baigėsi laikas. Patikrinkite interneto ryšį.", "The request was cancelled or timed out. Check your internet connection.") };
            }
            catch (HttpRequestException ex)
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Nepavyko prisijungti prie OpenAI: ", "Could not connect to OpenAI: ") + ex.Message };
            }
            catch (Exception ex)
            {
                // Catch-all so malformed arguments or unexpected errors still come back as a
                // result instead of an exception.
                return new AiValidationResult { Ok = false, Message = UiText.T("Klaida: ", "Error: ") + ex.Message };
            }
        }

        // Blocking single-paragraph check, routed through CheckParagraphs.
        public static AiParagraphResult CheckParagraph(string text, string apiKey, string model, CancellationToken cancellationToken)
        {
            // The same text ?? "" is used as the lookup key below, matching the Ordinal key
            // CheckParagraphs stores.
            Dictionary<string, AiParagraphResult> results = CheckParagraphs(new List<string> { text ?? "" }, apiKey, model, cancellationToken);
            AiParagraphResult result;
            // CheckParagraphs seeds a result for every input, so this lookup normally finds one;
            // the fallback only guarantees a non-null return.
            if (!results.TryGetValue(text ?? "", out result))
            {
                result = new AiParagraphResult { Text = text ?? "" };
            }
            return result;
        }

        // Packs paragraphs into batches of at most maxChars each. An oversize paragraph gets a pack of its own.
        // Paragraphs that are blank or contain fewer than 2 letters are dropped.
        public static List<List<string>> PackParagraphs(IEnumerable<string> paragraphs, int maxChars)
        {
            List<List<string>> packs = new List<List<string>>();
            List<string> current = new List<string>();
            int currentLen = 0;
            foreach (string raw in paragraphs)
            {
                // "1." or "A" has fewer than two letters and is skipped, as are null and
                // whitespace-only strings.
                if (string.IsNullOrWhiteSpace(raw) || raw.Count(char.IsLetter) < 2)
                {
                    continue;
                }
                // Trailing line breaks are not counted, but one character is reserved for the
                // newline that joins paragraphs in a pack.
                int need = raw.TrimEnd('\r', '\n').Length + 1; // + '\n'
                // A paragraph whose need alone exceeds the limit closes the pack being built and
                // gets a pack of its own; it is not split here.
                if (need > maxChars)
                {
                    if (current.Count > 0)
                    {
                        packs.Add(current);
                        current = new List<string>();
                        currentLen = 0;
                    }
                    packs.Add(new List<string> { raw });
                    continue;
                }
                // The test is > rather than >=, so a pack may fill exactly to maxChars. The Count
                // check keeps an empty pack from ever being emitted.
                if (currentLen + need > maxChars && current.Count > 0)
                {
                    packs.Add(current);
                    current = new List<string>();
                    currentLen = 0;
                }
                current.Add(raw);
                currentLen += need;
            }
            if (current.Count > 0)
            {
                packs.Add(current);
            }
            return packs;
        }

        // Whole-document check: packs the paragraphs and checks each pack with CheckPack.
        // Returns one AiParagraphResult per DISTINCT input text (string.Ordinal - two identical paragraphs
        // count as one).
        public static Dictionary<string, AiParagraphResult> CheckParagraphs(IList<string> paragraphs, string apiKey, string model, CancellationToken cancellationToken)
        {
            Dictionary<string, AiParagraphResult> results = new Dictionary<string, AiParagraphResult>(StringComparer.Ordinal);
            foreach (string p in paragraphs)
            {
                // Null paragraphs collapse into the "" key, and repeated texts are checked once.
                if (!results.ContainsKey(p ?? ""))
                {
                    results[p ?? ""] = new AiParagraphResult { Text = p ?? "" };
                }
            }
            // Packing runs over the deduplicated keys, so a paragraph repeated many times costs
            // one request share.
            foreach (List<string> pack in PackParagraphs(results.Keys, MaxPackLength))
            {
                // Cancellation is checked between packs; a request already in flight is cancelled
                // through the token passed down to SendAsync.
                cancellationToken.ThrowIfCancellationRequested();
                Dictionary<string, AiParagraphResult> packResults = CheckPack(pack, apiKey, model, cancellationToken);
                foreach (KeyValuePair<string, AiParagraphResult> kv in packResults)
                {
                    // Overwrites the seeded placeholder. Keys returned by CheckPack that were not
                    // seeded are added as well.
                    results[kv.Key] = kv.Value;
                }
            }
            return results;
        }

        // Whole-document check of one pack. Returns one AiParagraphResult per input text.
        public static Dictionary<string, AiParagraphResult> CheckPack(IList<string> pack, string apiKey, string model, CancellationToken cancellationToken)
        {
            return AiEngineHelpers.RunCheckPack(pack, (systemPrompt, text) => RequestWithRetry(systemPrompt, text, apiKey, model, cancellationToken), cancellationToken);
        }

        // One batch of yes/no verdicts. Results are keyed by the item Id used in the request.
        public static Dictionary<int, VerifyVerdict> VerifyBatch(IList<VerifyItem> items, string apiKey, string model, CancellationToken cancellationToken)
        {
            if (items == null || items.Count == 0)
            {
                return new Dictionary<int, VerifyVerdict>();
            }
            // The request text is built and the reply parsed by AiEngineHelpers, both from the
            // same items list, so ids line up with the list passed in.
            string requestText = AiEngineHelpers.BuildVerifyRequestText(items);
            return AiEngineHelpers.ParseVerifyResults(RequestWithRetry(VerifyPrompt, requestText, apiKey, model, cancellationToken), items);
        }

        // SendChat under the shared retry policy.
        private static string RequestWithRetry(string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken)
        {
            return AiEngineHelpers.RequestWithRetry(() => SendChat(systemPrompt, userText, apiKey, model, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Blocking wrapper that returns the reply content string. The exception filter lets every
        /// other AiException and every other exception type pass straight to the outer retry
        /// policy.
        /// </summary>
        private static string SendChat(string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken)
        {
            // Up to two retries when the model rejects reasoning_effort; each retry uses the value learned
            // from the error message.
            int attempt = 0;
            while (true)
            {
                try
                {
                    // includeReasoningEffort is always true here; whether the field is actually
                    // sent is decided by ReasoningEffortFor, which reflects any learned value.
                    return SendChatCore(systemPrompt, userText, apiKey, model, cancellationToken, true);
                }
                catch (AiException ex) when (attempt < 2 && IsReasoningEffortRejection(ex.StatusCode, ex.Message, model))
                {
                    LearnReasoningEffortFromError(model, ex.Message);
                    attempt++;
                }
            }
        }

        /// <summary>
        /// Makes one blocking chat-completions call and returns the first choice's content.
        /// Failures become AiException with the HTTP status, with 408 for a client timeout and 0
        /// when no HTTP response arrived. A caller-requested cancellation is rethrown as the
        /// original TaskCanceledException.
        /// </summary>
        private static string SendChatCore(string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken, bool includeReasoningEffort)
        {
            // JSON mode is on and no token cap is set for checks.
            string jsonBody = BuildRequestJson(model, systemPrompt, userText, true, null, includeReasoningEffort);
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Endpoint))
            {
                // Unlike ValidateAsync, the key is not trimmed here.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                try
                {
                    // GetAwaiter().GetResult(), not .Result, so the original exception surfaces.
                    HttpResponseMessage response = Http.SendAsync(request, cancellationToken).GetAwaiter().GetResult();
                    using (response)
                    {
                        // The body is read before the status test so both success and error paths
                        // can parse it.
                        string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (!response.IsSuccessStatusCode)
                        {
                            // ExtractErrorCode falls back to error.type, so a quota error is
                            // recognised whether the body puts "insufficient_quota" in code or in
                            // type.
                            int status = (int)response.StatusCode;
                            string code = ExtractErrorCode(responseBody);
                            // A 429 with error code insufficient_quota means the OpenAI account has no credit or
                            // hit its budget, so no retry.
                            if (status == 429 && string.Equals(code, "insufficient_quota", StringComparison.OrdinalIgnoreCase))
                            {
                                // This message is fixed Lithuanian text, not passed through
                                // UiText.T, and the third argument is true only in this case.
                                throw new AiException(status, "Nepakanka lėšų OpenAI sąskaitoje arba pasiektas išlaidų limitas (insufficient_quota).", true);
                            }
                            // Other statuses get the same wording as validation failures via
                            // DescribeFailure.
                            AiException error = new AiException(status, DescribeFailure(status, ExtractErrorMessage(responseBody), model), false);
                            if (status == 429)
                            {
                                // Only 429 replies carry a back-off hint; it stays null when
                                // neither the header nor the body gives one.
                                error.RetryAfter = ExtractRetryAfter(response, responseBody);
                            }
                            throw error;
                        }
                        // Usage is recorded before the content is extracted, so a reply whose
                        // content cannot be read is still recorded.
                        AiRuntime.NoteUsage(model, responseBody);
                        // A malformed success body makes ExtractContent throw an exception that
                        // the catch blocks below do not wrap into AiException.
                        return ExtractContent(responseBody);
                    }
                }
                catch (TaskCanceledException)
                {
                    // HttpClient's own timeout also throws TaskCanceledException; checking the
                    // caller's token tells a timeout (408) apart from a real cancellation.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        throw new AiException(408, UiText.T("OpenAI užklausai baigėsi laikas.", "The OpenAI request timed out."), false);
                    }
                    // Rethrowing keeps caller cancellation distinct from AiException, so the outer
                    // retry policy does not treat it as a server error.
                    throw;
                }
                catch (HttpRequestException ex)
                {
                    // Status 0 marks DNS, TLS or connection failures where no HTTP status exists.
                    throw new AiException(0, UiText.T("Nepavyko prisijungti prie OpenAI: ", "Could not connect to OpenAI: ") + ex.Message, false);
                }
            }
        }

        // OpenAI error body: {"error":{"message":"...","type":"...","code":"insufficient_quota"}}.
        private static string ExtractErrorCode(string responseBody)
        {
            try
            {
                Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(responseBody) as Dictionary<string, object>;
                Dictionary<string, object> error = (root != null && root.ContainsKey("error")) ? (root["error"] as Dictionary<string, object>) : null;
                if (error != null && error.ContainsKey("code") && error["code"] != null)
                {
                    return Convert.ToString(error["code"]);
                }
                if (error != null && error.ContainsKey("type") && error["type"] != null)
                {
                    return Convert.ToString(error["type"]);
                }
            }
            catch
            {
            }
            return "";
        }

        // Back-off hint from a 429: the Retry-After delta header, or an OpenAI body hint like
        // "please try again in 40ms" / "in 2.5s".
        internal static TimeSpan? ExtractRetryAfter(HttpResponseMessage response, string body)
        {
            try
            {
                if (response.Headers.RetryAfter != null)
                {
                    if (response.Headers.RetryAfter.Delta.HasValue)
                    {
                        return response.Headers.RetryAfter.Delta.Value;
                    }
                }
            }
            catch
            {
            }
            // "ms" is listed before "s" and "m" so "40ms" is read as milliseconds, and \b stops
            // "1m30s" from matching as one minute.
            Match m = Regex.Match(body ?? "", @"try again in ([0-9]+(?:\.[0-9]+)?)\s*(ms|s|m)\b", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                // InvariantCulture keeps "2.5" parsing as two and a half on systems whose decimal
                // separator is a comma.
                double value = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                string unit = m.Groups[2].Value.ToLowerInvariant();
                return unit == "ms" ? TimeSpan.FromMilliseconds(value) : (unit == "m" ? TimeSpan.FromMinutes(value) : TimeSpan.FromSeconds(value));
            }
            return null;
        }

        // Chat completions response: { "choices": [ { "message": { "content": "..." } } ], ... }
        internal static string ExtractContent(string responseBody)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // DeserializeObject returns a Dictionary for a JSON object, so any other top-level
            // value leaves root null and gives "".
            object raw = serializer.DeserializeObject(responseBody);
            Dictionary<string, object> root = raw as Dictionary<string, object>;
            if (root == null || !root.ContainsKey("choices"))
            {
                return "";
            }
            System.Collections.IEnumerable choices = root["choices"] as System.Collections.IEnumerable;
            if (choices == null)
            {
                return "";
            }
            foreach (object choiceObj in choices)
            {
                Dictionary<string, object> choice = choiceObj as Dictionary<string, object>;
                if (choice == null || !choice.ContainsKey("message"))
                {
                    continue;
                }
                Dictionary<string, object> message = choice["message"] as Dictionary<string, object>;
                if (message != null && message.ContainsKey("content") && message["content"] != null)
                {
                    return Convert.ToString(message["content"]);
                }
            }
            return "";
        }

        // Parses {"issues":[{"word":"...","suggestions":["...","..."]}, ...]} out of the model's text answer
        // (which may be wrapped in markdown fences or surrounded by explanations) and converts each entry into
        // an AiIssue positioned inside chunkText by the model's "context" hint or by scanning for the word.
        internal static List<AiIssue> ParseIssues(string content, string chunkText)
        {
            List<AiIssue> issues = new List<AiIssue>();
            if (string.IsNullOrWhiteSpace(content) || string.IsNullOrEmpty(chunkText))
            {
                return issues;
            }
            // Same brace slicing as ParseRewrites, so fenced or chatty replies still parse.
            int start = content.IndexOf('{');
            int end = content.LastIndexOf('}');
            if (start < 0 || end <= start)
            {
                return issues;
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> root;
            try
            {
                root = serializer.DeserializeObject(content.Substring(start, end - start + 1)) as Dictionary<string, object>;
            }
            catch
            {
                return issues;
            }
            if (root == null || !root.ContainsKey("issues"))
            {
                return issues;
            }
            System.Collections.IEnumerable list = root["issues"] as System.Collections.IEnumerable;
            if (list == null)
            {
                return issues;
            }
            // Shared across all entries of this reply, so the second report of an identical
            // misspelling is placed on the next unclaimed occurrence.
            HashSet<int> usedStarts = new HashSet<int>();
            foreach (object obj in list)
            {
                Dictionary<string, object> item = obj as Dictionary<string, object>;
                if (item == null || !item.ContainsKey("word"))
                {
                    continue;
                }
                // The model may copy punctuation or quotes with the word; trimming them keeps the
                // later search and the Start/End span on the letters only.
                string word = TrimWord(Convert.ToString(item["word"]));
                if (string.IsNullOrEmpty(word))
                {
                    continue;
                }
                // Low-confidence rows ("žema" / "low") are skipped.
                string conf = item.ContainsKey("confidence") ? (Convert.ToString(item["confidence"]) ?? "").Trim().ToLowerInvariant() : "";
                // An absent confidence gives "" and the entry is kept. The two prefixes match the
                // low-confidence values of the Lithuanian and English prompts respectively.
                if (conf.StartsWith("žem") || conf.StartsWith("low"))
                {
                    continue;
                }
                List<string> suggestions = new List<string>();
                IEnumerable suggestionList = item.ContainsKey("suggestions") ? (item["suggestions"] as IEnumerable) : null;
                if (suggestionList != null)
                {
                    foreach (object s in suggestionList)
                    {
                        // Null or blank suggestions are removed, so a list like ["", " "] counts
                        // as empty.
                        string value = (Convert.ToString(s) ?? "").Trim();
                        if (value.Length > 0)
                        {
                            suggestions.Add(value);
                        }
                    }
                }
                // Nonsense words arrive with an empty suggestion list and "nonsense":true.
                bool nonsense = suggestions.Count == 0 && item.ContainsKey("nonsense")
                    && string.Equals(Convert.ToString(item["nonsense"]), "true", StringComparison.OrdinalIgnoreCase);
                // Convert.ToString of a JSON true gives "True", hence the case-insensitive
                // compare. A flag sent together with non-empty suggestions is ignored and the
                // entry is treated as ordinary.
                if (suggestions.Count == 0 && !nonsense)
                {
                    continue;
                }
                string ctx = item.ContainsKey("context") ? Convert.ToString(item["context"]) : null;
                // A failed lookup (-1) drops the entry, because an issue without a real position
                // cannot be shown.
                int pos = LocateWord(chunkText, word, ctx, usedStarts);
                if (pos < 0)
                {
                    continue;
                }
                // The position is claimed before cleaning, so it stays reserved even if this entry
                // is dropped later and another entry reports the same word.
                usedStarts.Add(pos);
                if (nonsense)
                {
                    // Nonsense entries are kept only for a single word without spaces and only
                    // when AiSuggestionRules.IsSentenceIssue rejects it. They carry an empty
                    // suggestion list and skip cleaning and the fixed_sentence test.
                    if (!AiSuggestionRules.IsSentenceIssue(word) && word.IndexOf(' ') < 0)
                    {
                        issues.Add(new AiIssue { Word = word, Start = pos, End = pos + word.Length, Suggestions = new List<string>() });
                    }
                    continue;
                }
                List<string> attached;
                // Clean replaces the suggestion list and splits off attached texts that are
                // reported on the previous word further down.
                AiSuggestionRules.Clean(chunkText, pos, pos + word.Length, word, suggestions, out suggestions, out attached);
                // When the model's own "fixed_sentence" contains none of the suggestions (and none of them is a
                // deletion), the suggestions are not trusted and dropped.
                string fixedSentence = item.ContainsKey("fixed_sentence") ? Convert.ToString(item["fixed_sentence"]) : null;
                // For "nusprendė pagal ssutartį" with suggestion "sutartį" and fixed_sentence
                // "nusprendė pagal sutartį.", the core form from AiSuggestionRules.CoreOf is found
                // and the list is kept. If none is found and none is a deletion, the list is
                // cleared.
                if (!string.IsNullOrWhiteSpace(fixedSentence) && suggestions.Count > 0
                    && !suggestions.Any(delegate (string s)
                       {
                           return AiSuggestionRules.IsDelete(s) || fixedSentence.IndexOf(AiSuggestionRules.CoreOf(s), StringComparison.OrdinalIgnoreCase) >= 0;
                       }))
                {
                    suggestions.Clear();
                }
                // Letter-similar suggestions go first.
                AiSuggestionRules.PreferLetterSimilar(word, suggestions);
                // A cleared or emptied list adds no issue, but attached texts below are still
                // processed for this entry.
                if (suggestions.Count > 0)
                {
                    issues.Add(new AiIssue
                        {
                            Word = word,
                            Start = pos,
                            End = pos + word.Length,
                            Suggestions = suggestions.Take(3).ToList()
                        });
                }
                // Attached text from Clean is joined to the previous word and reported on that word,
                // merged into an existing issue at the same position when there is one.
                foreach (string attachedText in attached)
                {
                    // Attached text needs a word before pos; at the start of the chunk there is
                    // none and the attachment is dropped.
                    int prevStart;
                    string prevWord;
                    if (!AiSuggestionRules.TryGetPreviousWord(chunkText, pos, out prevStart, out prevWord))
                    {
                        continue;
                    }
                    // The lookup runs over every issue of this reply so far, so the combined form
                    // can be merged into an issue for the previous word that came from an earlier
                    // entry.
                    AiIssue existing = issues.FirstOrDefault(delegate (AiIssue i) { return i.Start == prevStart; });
                    string combined = prevWord + attachedText;
                    if (existing != null)
                    {
                        // Contains keeps the combined form from being added twice when several
                        // entries attach the same text.
                        if (!existing.Suggestions.Contains(combined))
                        {
                            existing.Suggestions.Add(combined);
                        }
                    }
                    else
                    {
                        // Without an existing issue a new one is created whose only suggestion is
                        // the previous word with the attached text joined on.
                        issues.Add(new AiIssue
                            {
                                Word = prevWord,
                                Start = prevStart,
                                End = prevStart + prevWord.Length,
                                Suggestions = new List<string> { combined }
                            });
                    }
                }
            }
            return issues;
        }

        // Trim non-letter/digit characters from both ends (punctuation the model may have copied), keep the
        // inner text intact. Returns "" when nothing letter/digit is left.
        private static string TrimWord(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
            {
                return "";
            }
            int start = 0;
            int end = word.Length;
            // Both loops stop at the first letter or digit from each side, so start never passes
            // end and Substring stays in range.
            while (start < end && !char.IsLetterOrDigit(word[start]))
            {
                start++;
            }
            while (end > start && !char.IsLetterOrDigit(word[end - 1]))
            {
                end--;
            }
            return word.Substring(start, end - start);
        }

        // True when the index..index+length range sits on whole-word boundaries inside text.
        private static bool IsWholeWordAt(string text, int index, int length)
        {
            if (index > 0 && char.IsLetterOrDigit(text[index - 1]))
            {
                return false;
            }
            int after = index + length;
            if (after < text.Length && char.IsLetterOrDigit(text[after]))
            {
                return false;
            }
            return true;
        }

        // Locates word's absolute start inside text. When the model supplied the context quote (a few words
        // copied verbatim around the error) and it occurs in text, the right occurrence of the word inside
        // that window is chosen - this disambiguates a word that appears several times. Otherwise falls back
        // to a plain whole-word scan. usedStarts holds positions already claimed by earlier issues of the same
        // paragraph so identical misspellings get distinct positions.
        internal static int LocateWord(string text, string word, string context, HashSet<int> usedStarts)
        {
            if (!string.IsNullOrWhiteSpace(context))
            {
                string trimmedContext = context.Trim();
                // An exact match is tried first; the case-insensitive retry covers a context whose
                // capitalisation the model changed.
                int contextPos = text.IndexOf(trimmedContext, StringComparison.Ordinal);
                if (contextPos < 0)
                {
                    contextPos = text.IndexOf(trimmedContext, StringComparison.OrdinalIgnoreCase);
                }
                if (contextPos >= 0)
                {
                    int contextEnd = contextPos + trimmedContext.Length;
                    int searchFrom = contextPos;
                    // The window is [contextPos, contextEnd), and the count passed to IndexOf
                    // makes the word fit entirely inside it.
                    while (searchFrom < contextEnd)
                    {
                        int found = text.IndexOf(word, searchFrom, contextEnd - searchFrom, StringComparison.Ordinal);
                        if (found < 0)
                        {
                            break;
                        }
                        // A hit inside a longer word, or one already claimed by an earlier issue,
                        // is passed over by moving one character on.
                        if (IsWholeWordAt(text, found, word.Length) && !usedStarts.Contains(found))
                        {
                            return found;
                        }
                        searchFrom = found + 1;
                    }
                }
            }
            // Fallback scan over the whole text: used when there is no context, the context is not
            // found or its window has no free whole-word hit.
            int from = 0;
            while (from < text.Length)
            {
                int found = text.IndexOf(word, from, StringComparison.Ordinal);
                if (found < 0)
                {
                    break;
                }
                // Returns the first free whole-word occurrence, so without context, repeated words
                // are assigned from left to right.
                if (IsWholeWordAt(text, found, word.Length) && !usedStarts.Contains(found))
                {
                    return found;
                }
                from = found + 1;
            }
            return -1;
        }

        // Splits text into chunks no longer than maxLength characters, preferring to cut right after sentence-ending
        // punctuation (".", "!", "?", newline) and then after whitespace. Returns (absolute start offset, chunk text)
        // pairs.
        internal static List<KeyValuePair<int, string>> SplitIntoChunks(string text, int maxLength)
        {
            List<KeyValuePair<int, string>> chunks = new List<KeyValuePair<int, string>>();
            if (string.IsNullOrEmpty(text))
            {
                return chunks;
            }
            int pos = 0;
            while (pos < text.Length)
            {
                // The last chunk may be shorter than maxLength and is taken whole without
                // searching for a cut.
                int length = Math.Min(maxLength, text.Length - pos);
                if (pos + length < text.Length)
                {
                    int cut = -1;
                    // Only the second half of the window is searched, so a cut chunk is longer
                    // than half of maxLength. With maxLength 10 and "Ab cd. Ef gh ij.", i runs
                    // from 9 down to 6, the period at index 5 is outside that range, and the
                    // whitespace pass cuts at 9.
                    for (int i = pos + length - 1; i > pos + length / 2; i--)
                    {
                        char c = text[i];
                        // The punctuation must be followed by whitespace, so "3.5" or "e.g.x" is
                        // not treated as a sentence end; the cut falls after the mark and the
                        // whitespace starts the next chunk.
                        if ((c == '.' || c == '!' || c == '?' || c == '\n' || c == '\r') &&
                            i + 1 < text.Length && char.IsWhiteSpace(text[i + 1]))
                        {
                            cut = i + 1;
                            break;
                        }
                    }
                    if (cut < 0)
                    {
                        // The second pass cuts before the space, so in the example the chunks are
                        // "Ab cd. Ef" at 0 and " gh ij." at 9.
                        for (int i = pos + length - 1; i > pos + length / 2; i--)
                        {
                            if (char.IsWhiteSpace(text[i]))
                            {
                                cut = i;
                                break;
                            }
                        }
                    }
                    // When neither pass finds a cut, length stays at maxLength and the text is
                    // split mid-word.
                    if (cut > pos)
                    {
                        length = cut - pos;
                    }
                }
                chunks.Add(new KeyValuePair<int, string>(pos, text.Substring(pos, length)));
                pos += length;
            }
            return chunks;
        }

        /// <summary>
        /// One client for the whole process; all requests share its connections, timeout and the
        /// TLS setting applied while it was created.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();

        // Per model (trimmed, lower-case): the reasoning_effort value learned from a rejection; "" means none.
        private static readonly ConcurrentDictionary<string, string> LearnedReasoningEffort = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
    }
}
