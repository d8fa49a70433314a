using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PelbeTec.ExamKeywords
{
    /// <summary>
    /// Registry of the words the scanner reads: one <see cref="LanguageKeywords"/> per language,
    /// and the patterns and header checks built from them.
    ///
    /// ACCENT FOLDING: <see cref="Fold"/> drops combining marks, maps every accented letter listed
    /// in <see cref="Variants"/> to its base letter and spells ß, æ and œ out, so hôm=hom,
    /// überprüfen=uberprufen, façon=facon and straße=strasse all compare equal.
    /// <see cref="WordPattern"/> turns each letter into the class of its accented variants.
    ///
    /// VIETNAMESE IS EXACT: a Vietnamese word matches as written or fully folded, never with a
    /// mix of marks (<see cref="EntryPattern"/>); the words of every other language accept any
    /// variant of each letter.
    /// </summary>
    public static class WordKeywords
    {
        /// <summary>
        /// Every language the scanner recognises: vi, en, es, fr, de, pt and id.
        /// </summary>
        public static readonly IReadOnlyList<LanguageKeywords> All = new[]
        {
            new LanguageKeywords
            {
                Code = "vi",
                QuestionWords = A("Câu", "Câu hỏi"),
                ExerciseWords = A("Bài"),
                PartWords = A("Phần"),
                AnswerWords = A("Đáp án", "Đáp số"),
                ReplyWords = A("Trả lời"),
                ChoiceLineWords = A("Chọn"),
                SolutionWords = A("Lời giải", "Bài giải", "Hướng dẫn giải", "Hướng dẫn", "Giải thích", "Đáp án chi tiết"),
                SolutionMarkerExtra = A("Bài làm"),
                ResultWords = A("Kết quả"),
                TrueWords = A("Đúng"),
                FalseWords = A("Sai"),
                TrueFalse = new PartTypeKeys
                {
                    Anywhere = A("tracnghiemdungsai", "traloidungsai", "caudungsai", "cauhoidungsai", "phandungsai", "chondunghoacsai", "tndungsai"),
                    HeadingOnly = A("dungsai"),
                },
                ShortAnswer = new PartTypeKeys
                {
                    Anywhere = A("traloingan", "dienketqua"),
                    HeadingOnly = A("traloingan", "dienketqua"),
                },
                Essay = new PartTypeKeys
                {
                    Anywhere = A("cautuluan", "cauhoituluan", "phantuluan"),
                    HeadingOnly = A("tuluan"),
                },
                Choice = new PartTypeKeys
                {
                    Anywhere = A("chondapandung", "cauhoimotluachon", "cauhoiluachon", "luachondapan", "cauhoinhieuluachon", "cauhoichonmot", "chonphuongandung"),
                },
                ShortAnswerRaw = A("ngắn", "điền"),
                MatchingPhrasesRaw = A(
                    @"hãy\s+nối",
                    @"nối\s+(?:cột|mỗi|các|từng|thông tin|ý|nội dung)",
                    @"nối\s+.{0,40}?\s+với",
                    @"ghép\s+(?:đôi|cặp|mỗi|các|cột|từng)",
                    @"ghép\s+.{0,40}?\s+với"),
                FixedOptionPhrases = A(
                    "(?:tat ca|cac|ca) (?:cac )?(?:phuong an|dap an|y|cau|phat bieu|menh de)(?: tren| con lai)?(?: deu)?(?: dung| sai)?",
                    "tat ca(?: deu)?(?: dung| sai)",
                    "ca (?:hai|ba|bon)(?: phuong an| dap an| y| cau| phat bieu| menh de)?(?: tren)?(?: deu)?(?: dung| sai)?",
                    "khong co (?:phuong an|dap an|y|cau|phat bieu)(?: nao)?(?: dung)?",
                    "khong (?:phuong an|dap an|y) nao(?: dung)?"),
                LetterLeads = A("Cả", "Các", "Đáp án", "Phương án"),
                LetterConnectors = A("và", "hoặc", "với"),
                NotPartLeads = A("loigiai", "baigiai", "dapan", "dapso"),
                ContentHeaders = A("Nội dung", "Câu hỏi", "Đề"),
                TypeHeaders = A("Loại"),
                CodeHeaders = A("Mã", "Mã CH", "Mã câu hỏi"),
                KeyHeaders = A("Đáp án"),
                FixedHeaders = A("Cố định"),
                MatchingHeaders = A("stt", "ma", "tt", "cot", "cota", "cotb", "noidung", "de", "dapan", "ketqua", "noivoi", "tracot", "ghepvoi"),
            },
            new LanguageKeywords
            {
                Code = "en",
                QuestionWords = A("Question"),
                PartWords = A("Part", "Section"),
                AnswerWords = A("Answer", "Correct answer"),
                ReplyWords = A("Key"),
                ChoiceLineWords = A("Choose"),
                SolutionWords = A("Solution", "Explanation"),
                ResultWords = A("Result"),
                TrueWords = A("True"),
                FalseWords = A("False"),
                TrueFalse = new PartTypeKeys { Words = A("truefalse", "trueorfalse") },
                ShortAnswer = new PartTypeKeys { Words = A("shortanswer", "fillintheblank") },
                Essay = new PartTypeKeys { Words = A("essay", "constructedresponse") },
                Choice = new PartTypeKeys { Anywhere = A("choosethebestanswer", "markthelettera,b,c") },
                NounsAfter = A("question"),
                MatchingPhrases = A(
                    @"\bmatch\s+(?:each|the following|the items|items|columns?|words|the (?:words?|terms?|items?|sentences?|columns?|statements?|phrases?|pictures?|questions?|answers?))\b",
                    @"\bpair\s+(?:each|the following)\b"),
                FixedOptionPhrases = A(
                    "all (?:of )?(?:the )?(?:above|these|those|them|answers?|options?|choices?|statements?|others?)(?: (?:are|is))?(?: (?:correct|true|right))?",
                    "none (?:of )?(?:the )?(?:above|these|those|them|answers?|options?|choices?|statements?|others?)(?: (?:are|is))?(?: (?:correct|true|right))?",
                    "neither (?:of )?(?:the )?(?:above|these|those|them|answers?|options?|choices?|statements?)(?: (?:is|are))?(?: (?:correct|true|right))?",
                    "both (?:of )?(?:the )?(?:above|these|those|answers?|options?|choices?|statements?)(?: (?:are|is))?(?: (?:correct|true|right))?",
                    "(?:all|none) (?:are|is) (?:correct|true|right)"),
                LetterLeads = A("Both", "All", "Answers", "Options", "Statements", "Either"),
                LetterConnectors = A("and", "or", "&"),
                NotPartLeads = A("answer", "solution", "correctanswer", "explanation"),
                ContentHeaders = A("Content", "Question"),
                TypeHeaders = A("Type"),
                CodeHeaders = A("Code"),
                KeyHeaders = A("Key", "Answer"),
                FixedHeaders = A("Fixed"),
                MatchingHeaders = A("column", "columna", "columnb", "item", "items", "answer", "result", "no", "number"),
            },
            new LanguageKeywords
            {
                Code = "es",
                QuestionWords = A("Pregunta", "Cuestión"),
                ExerciseWords = A("Ejercicio"),
                PartWords = A("Parte", "Sección"),
                AnswerWords = A("Respuesta", "Respuesta correcta"),
                ReplyWords = A("Clave"),
                ChoiceLineWords = A("Solución", "Opción correcta"),
                SolutionWords = A("Solución", "Resolución", "Explicación"),
                ResultWords = A("Resultado"),
                TrueWords = A("Verdadero", "Verdadera"),
                FalseWords = A("Falso", "Falsa"),
                TrueFalse = new PartTypeKeys { Words = A("verdaderofalso", "verdaderoofalso", "verdaderoyfalso") },
                ShortAnswer = new PartTypeKeys { Words = A("respuestacorta", "respuestascortas", "respuestabreve", "respuestasbreves", "completarespacios", "rellenarhuecos", "rellenarespacios") },
                Essay = new PartTypeKeys { Words = A("ensayo", "desarrollo", "abierta", "abiertas", "redaccion") },
                Choice = new PartTypeKeys
                {
                    Anywhere = A("elijalarespuesta", "marquelaopcion"),
                    Words = A("opcionmultiple", "eleccionmultiple", "seleccionmultiple", "multiplesopciones"),
                },
                NounsAfter = A("pregunta", "preguntas", "cuestion", "cuestiones", "ejercicio", "ejercicios"),
                NounsBefore = A("pregunta", "preguntas", "cuestion", "cuestiones", "ejercicio", "ejercicios"),
                Connectors = A("de", "del", "tipo", "detipo"),
                MatchingPhrases = A(
                    @"\b(?:relacione|relaciona|empareje|empareja|asocie|asocia|haga corresponder|hacer corresponder)\s+(?:cada|las|los|la|el|columnas?|elementos?|terminos?|palabras?|frases?|con)\b"),
                FixedOptionPhrases = A(
                    "(?:todas|todos) (?:las |los )?(?:anteriores|opciones|respuestas|de arriba)(?: son (?:correctas|correctos|ciertas|ciertos|verdaderas|verdaderos))?",
                    "(?:todas|todos) (?:son )?(?:correctas|correctos|ciertas|ciertos|verdaderas|verdaderos)",
                    "todo lo anterior",
                    "ninguna(?: de)?(?: las)?(?: anteriores| opciones| respuestas| de arriba)?(?: es (?:correcta|cierta))?",
                    "ninguno(?: de)?(?: los)?(?: anteriores| de arriba)?",
                    "ambas(?: respuestas| opciones| afirmaciones)?(?: son (?:correctas|ciertas))?",
                    "ambos(?: son (?:correctos|ciertos))?",
                    "(?:las|los) dos(?: son (?:correctas|correctos|ciertas|ciertos))?"),
                LetterLeads = A("Ambas", "Ambos", "Respuestas", "Opciones", "Todas", "Las respuestas"),
                LetterConnectors = A("y", "o", "e", "u", "&"),
                EssayTypeTokens = A("ENSAYO", "DESARROLLO", "REDACCION"),
                ContentHeaders = A("Contenido", "Pregunta"),
                TypeHeaders = A("Tipo"),
                CodeHeaders = A("Código"),
                KeyHeaders = A("Clave", "Respuesta"),
                FixedHeaders = A("Fijo", "Fija"),
                MatchingHeaders = A("columna", "columnaa", "columnab", "contenido", "respuesta", "resultado", "numero", "n"),
            },
            new LanguageKeywords
            {
                Code = "fr",
                QuestionWords = A("Question"),
                ExerciseWords = A("Exercice"),
                PartWords = A("Partie", "Section"),
                AnswerWords = A("Réponse", "Bonne réponse", "Réponse correcte"),
                ReplyWords = A("Clé"),
                ChoiceLineWords = A("Corrigé", "Solution"),
                SolutionWords = A("Solution", "Explication", "Correction", "Corrigé", "Résolution"),
                ResultWords = A("Résultat"),
                TrueWords = A("Vrai", "Vraie"),
                FalseWords = A("Faux", "Fausse"),
                TrueFalse = new PartTypeKeys { Words = A("vraifaux", "vraioufaux", "vraietfaux") },
                ShortAnswer = new PartTypeKeys { Words = A("reponsecourte", "reponsescourtes", "reponsebreve", "reponsesbreves", "textealacunes", "remplirlesblancs", "completerlesblancs") },
                Essay = new PartTypeKeys { Words = A("redaction", "dissertation", "ouverte", "ouvertes", "reponselongue", "essai") },
                Choice = new PartTypeKeys
                {
                    Anywhere = A("choisissezlabonnereponse", "cochezlabonnereponse"),
                    Words = A("choixmultiple", "choixmultiples", "qcm"),
                },
                NounsAfter = A("question", "questions", "exercice", "exercices"),
                NounsBefore = A("question", "questions", "exercice", "exercices"),
                Connectors = A("de", "du", "des", "a", "avec", "detype", "type"),
                MatchingPhrases = A(
                    @"\b(?:associez|associe|reliez|relie|appariez|apparie|faites correspondre|mettez en relation)\s+(?:chaque|les|la|le|colonnes?|elements?|termes?|mots?|phrases?)\b"),
                FixedOptionPhrases = A(
                    "toutes(?: les)?(?: reponses| propositions| options| affirmations| precedentes| autres)?(?: ci dessus| precedentes)?(?: sont (?:correctes|vraies|exactes))?",
                    "aucune?(?: de ces| des| de| d)?(?: reponses?| propositions?| options?| affirmations?| precedentes?)?(?: ci dessus)?(?: n est (?:correcte|vraie|exacte))?",
                    "les deux(?: reponses| propositions| affirmations)?(?: sont (?:correctes|vraies|exactes))?",
                    "ni l un ni l autre"),
                LetterLeads = A("Les deux", "Réponses", "Propositions", "Toutes"),
                LetterConnectors = A("et", "ou", "&"),
                EssayTypeTokens = A("REDACTION", "DISSERTATION", "ESSAI"),
                ContentHeaders = A("Contenu", "Question"),
                TypeHeaders = A("Type"),
                CodeHeaders = A("Code"),
                KeyHeaders = A("Corrigé", "Réponse"),
                FixedHeaders = A("Fixe"),
                MatchingHeaders = A("colonne", "colonnea", "colonneb", "contenu", "reponse", "resultat", "numero"),
            },
            new LanguageKeywords
            {
                Code = "de",
                QuestionWords = A("Frage", "Aufgabe"),
                ExerciseWords = A("Übung"),
                PartWords = A("Teil", "Abschnitt"),
                AnswerWords = A("Antwort", "Richtige Antwort", "Korrekte Antwort"),
                ChoiceLineWords = A("Lösung", "Loesung"),
                SolutionWords = A("Lösung", "Loesung", "Lösungsweg", "Erklärung"),
                ResultWords = A("Ergebnis"),
                TrueWords = A("Richtig", "Wahr"),
                FalseWords = A("Falsch"),
                TrueFalse = new PartTypeKeys { Words = A("richtigfalsch", "richtigoderfalsch", "wahrfalsch", "wahroderfalsch") },
                ShortAnswer = new PartTypeKeys { Words = A("kurzantwort", "kurzantworten", "luckentext", "lueckentext") },
                Essay = new PartTypeKeys { Words = A("essay", "aufsatz", "freitext", "offene", "offenefragen") },
                Choice = new PartTypeKeys
                {
                    Anywhere = A("waehlesiediebesteantwort", "wahlensiediebesteantwort"),
                    Words = A("multiplechoice", "mehrfachauswahl", "auswahl"),
                },
                NounsAfter = A("frage", "fragen", "aufgabe", "aufgaben"),
                NounsBefore = A("frage", "fragen", "aufgabe", "aufgaben"),
                Connectors = A("vom", "von", "typ", "vomtyp"),
                MatchingPhrases = A(
                    @"\b(?:ordnen sie|ordne|verbinden sie|verbinde)\b.{0,60}?\b(?:zu|jeweils|jede[nrs]?)\b"),
                FixedOptionPhrases = A(
                    "alle(?: (?:oben|obigen|genannten|vorgenannten|antworten|aussagen|drei|diese|vorherigen))*(?: sind (?:richtig|korrekt|wahr))?",
                    "keine?(?: (?:der|von))?(?: (?:oben|obigen|genannten|vorherigen|antworten|aussagen|antwort|aussage|davon))*(?: ist (?:richtig|korrekt))?",
                    "beide(?: (?:antworten|aussagen))?(?: sind (?:richtig|korrekt|wahr))?",
                    "beides(?: ist (?:richtig|korrekt))?",
                    "weder noch"),
                LetterLeads = A("Beide", "Antworten", "Aussagen", "Alle"),
                LetterConnectors = A("und", "oder", "&"),
                EssayTypeTokens = A("AUFSATZ", "ESSAY", "FREITEXT"),
                ContentHeaders = A("Inhalt", "Frage", "Aufgabe"),
                TypeHeaders = A("Typ"),
                CodeHeaders = A("Code"),
                KeyHeaders = A("Schlüssel", "Lösung", "Antwort"),
                FixedHeaders = A("Fest", "Fixiert"),
                MatchingHeaders = A("spalte", "spaltea", "spalteb", "inhalt", "antwort", "ergebnis", "nr", "nummer"),
            },
            new LanguageKeywords
            {
                Code = "pt",
                QuestionWords = A("Questão", "Pergunta"),
                ExerciseWords = A("Exercício"),
                PartWords = A("Parte", "Seção", "Secção"),
                AnswerWords = A("Resposta", "Resposta correta", "Gabarito"),
                ChoiceLineWords = A("Alternativa correta", "Opção correta"),
                SolutionWords = A("Resolução", "Solução", "Explicação", "Comentário", "Justificativa"),
                ResultWords = A("Resultado"),
                TrueWords = A("Verdadeiro", "Verdadeira", "Certo", "Certa"),
                FalseWords = A("Falso", "Falsa", "Errado", "Errada"),
                TrueFalse = new PartTypeKeys { Words = A("verdadeirofalso", "verdadeiroofalso", "verdadeiroufalso", "verdadeirooufalso", "certoerrado", "certoouerrado") },
                ShortAnswer = new PartTypeKeys { Words = A("respostacurta", "respostascurtas", "respostabreve", "respostasbreves", "completeaslacunas", "preenchaaslacunas", "preenchaosespacos") },
                Essay = new PartTypeKeys { Words = A("dissertativa", "dissertativas", "discursiva", "discursivas", "redacao", "aberta", "abertas", "ensaio") },
                Choice = new PartTypeKeys
                {
                    Anywhere = A("marqueaalternativa", "assinaleaalternativa", "escolhaaalternativa"),
                    Words = A("multiplaescolha", "escolhamultipla"),
                },
                NounsAfter = A("questao", "questoes", "pergunta", "perguntas", "exercicio", "exercicios"),
                NounsBefore = A("questao", "questoes", "pergunta", "perguntas", "exercicio", "exercicios"),
                Connectors = A("de", "do", "da", "dotipo", "tipo"),
                MatchingPhrases = A(
                    @"\b(?:associe|relacione|ligue|combine)\s+(?:cada|as|os|a|o|colunas?|elementos?|termos?|palavras?|frases?|com)\b"),
                FixedOptionPhrases = A(
                    "todas(?: as)?(?: anteriores| alternativas| opcoes| respostas| acima| de cima)*(?: estao (?:corretas|certas))?",
                    "nenhuma(?: das| de)?(?: as)?(?: anteriores| alternativas| opcoes| respostas| acima| de cima)*(?: esta (?:correta|certa))?",
                    "nenhum(?: dos| das)?(?: anteriores| acima)?",
                    "ambas(?: as)?(?: alternativas| respostas| afirmacoes| opcoes)?(?: estao (?:corretas|certas))?",
                    "ambos(?: estao (?:corretos|certos))?",
                    "as duas(?: estao (?:corretas|certas))?",
                    "os dois(?: estao (?:corretos|certos))?"),
                LetterLeads = A("Ambas", "Ambos", "Alternativas", "Respostas", "Todas", "As duas"),
                LetterConnectors = A("e", "ou", "&"),
                EssayTypeTokens = A("DISSERTATIVA", "DISCURSIVA", "REDACAO", "ENSAIO"),
                ContentHeaders = A("Conteúdo", "Questão", "Pergunta"),
                TypeHeaders = A("Tipo"),
                CodeHeaders = A("Código"),
                KeyHeaders = A("Gabarito", "Resposta"),
                FixedHeaders = A("Fixo", "Fixa"),
                MatchingHeaders = A("coluna", "colunaa", "colunab", "conteudo", "resposta", "resultado", "numero"),
            },
            new LanguageKeywords
            {
                Code = "id",
                QuestionWords = A("Soal", "Pertanyaan"),
                ExerciseWords = A("Latihan"),
                PartWords = A("Bagian"),
                AnswerWords = A("Jawaban", "Kunci jawaban", "Kunci", "Jawaban benar"),
                SolutionWords = A("Pembahasan", "Penyelesaian", "Penjelasan", "Solusi"),
                ResultWords = A("Hasil"),
                TrueWords = A("Benar"),
                FalseWords = A("Salah"),
                TrueFalse = new PartTypeKeys { Words = A("benarsalah", "benaratausalah") },
                ShortAnswer = new PartTypeKeys { Words = A("jawabansingkat", "isiansingkat", "isian") },
                Essay = new PartTypeKeys { Words = A("uraian", "esai", "essay") },
                Choice = new PartTypeKeys
                {
                    Anywhere = A("pilihlahjawabanyangbenar", "pilihjawabanyangtepat"),
                    Words = A("pilihanganda"),
                },
                NounsAfter = A("soal", "pertanyaan"),
                NounsBefore = A("soal", "pertanyaan"),
                Connectors = A("tipe", "jenis", "bertipe"),
                MatchingPhrases = A(
                    @"\b(?:jodohkan|pasangkan|cocokkan|hubungkan)\s+(?:setiap|tiap|kolom|pernyataan|kata|kalimat|istilah|pilihan|jawaban|item|dengan)\b"),
                FixedOptionPhrases = A(
                    "semua(?: (?:jawaban|pilihan|opsi|pernyataan))?(?: (?:di atas|diatas|benar|salah))*",
                    "tidak ada(?: (?:jawaban|pilihan|opsi|pernyataan))?(?: yang)?(?: benar)?",
                    "tidak satupun(?: yang)?(?: benar)?",
                    "keduanya(?: benar| salah)?",
                    "kedua (?:jawaban|pilihan|pernyataan)(?: benar| salah)?"),
                LetterLeads = A("Jawaban", "Pilihan", "Opsi", "Semua", "Kedua"),
                LetterConnectors = A("dan", "atau", "&"),
                EssayTypeTokens = A("URAIAN", "ESAI"),
                ContentHeaders = A("Isi", "Konten", "Soal", "Pertanyaan"),
                TypeHeaders = A("Jenis", "Tipe"),
                CodeHeaders = A("Kode"),
                KeyHeaders = A("Kunci", "Jawaban"),
                FixedHeaders = A("Tetap"),
                MatchingHeaders = A("kolom", "kolomA", "kolomb", "isi", "jawaban", "hasil", "no", "nomor"),
            },
        };

        /// <summary>
        /// Returns null for an unregistered code. Callers here only ask for "vi", which is always
        /// present.
        /// </summary>
        public static LanguageKeywords Get(string code) =>
            All.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));

        // --- accent folding ----------------------------------------------------------------
        // base letter -> its accented variants, lower case (the base letter itself included).
        static readonly Dictionary<char, string> Variants = new()
        {
            ['a'] = "aàáảãạăắằẳẵặâấầẩẫậäåāąǎ",
            ['e'] = "eèéẻẽẹêếềểễệëēėęě",
            ['i'] = "iìíỉĩịîïīįı",
            ['o'] = "oòóỏõọôốồổỗộơớờởỡợöøōő",
            ['u'] = "uùúủũụưứừửữựûüūůűų",
            ['y'] = "yỳýỷỹỵÿ",
            ['d'] = "dđð",
            ['c'] = "cçćč",
            ['n'] = "nñńň",
            ['s'] = "sśšş",
            ['z'] = "zźżž",
            ['l'] = "lł",
            ['g'] = "gğ",
            ['r'] = "rřŕ",
            ['t'] = "tţť",
        };

        /// <summary>accented letter (either case) → its base letter (built once from <see cref="Variants"/>)</summary>
        static readonly Dictionary<char, char> BaseOf = BuildBaseOf();

        /// <summary>
        /// Matching rules of the keyword regexes: case-insensitive and culture-invariant, so
        /// QU, Qu and qu are one word.
        /// </summary>
        const RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // ---------------------------------------------------------------------------------
        //  Accent folding, variant classes, compact and pattern building
        // ---------------------------------------------------------------------------------
        /// <summary>Maps every variant of <see cref="Variants"/>, lower and upper case, to its base letter.</summary>
        static Dictionary<char, char> BuildBaseOf()
        {
            // Maps each accented character to its base letter. It is built from Variants and must
            // be rebuilt if Variants changes, which the static initialiser does only once.
            var map = new Dictionary<char, char>();
            foreach (var kv in Variants)
            {
                foreach (var c in kv.Value)
                {
                    // Each variant is stored in both lower and upper case. If two upper-case forms
                    // coincide, the later key in Variants wins.
                    map[c] = kv.Key; map[char.ToUpperInvariant(c)] = kv.Key;
                }
            }
            return map;
        }

        /// <summary>
        /// Accent- and case-insensitive form of a text, for comparison only (never for display).
        /// Drops combining marks, folds every accented letter of <see cref="Variants"/> to its
        /// plain base, lowercases the rest and spells ß, æ, œ out; a no-break space becomes a
        /// space. hôm=hom, überprüfen=uberprufen, façon=facon, straße=strasse.
        /// </summary>
        public static string Fold(string s)
        {
            // A null or empty input returns "", so Compact and FoldWords also return "" and never
            // throw on null.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                // Combining marks are dropped before anything else. Text in decomposed form (a
                // base letter followed by a separate accent) therefore folds the same way as
                // precomposed text.
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                // BaseOf is checked before lowercasing because it already holds both cases. An
                // accented capital such as 'Ấ' goes straight to 'a'.
                if (BaseOf.TryGetValue(ch, out var b)) { sb.Append(b); continue; }
                // Letters outside Variants are only lowercased. 'ß', 'æ' and 'œ' are spelt out
                // below, which makes the result longer than the input.
                var c = char.ToLowerInvariant(ch);
                switch (c)
                {
                    case 'ß': sb.Append("ss"); break;
                    case 'æ': sb.Append("ae"); break;
                    case 'œ': sb.Append("oe"); break;
                    // A no-break space becomes an ordinary space, so FoldWords and the phrase
                    // patterns treat it as a gap.
                    case '\u00A0': sb.Append(' '); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A WORD in its canonical, comparison-only form: lower case, accent-folded, and all
        /// spacing/punctuation removed ("đáp án" → "dapan", "THỜI GIAN" → "thoigian"). Used to
        /// compare a header cell with a recognised title without being thrown off by two
        /// spaces, capital letters or a missing mark.
        /// </summary>
        public static string Compact(string s)
        {
            var sb = new StringBuilder();
            foreach (var ch in Fold(s))
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Fold but keep words apart: every run of non-letters becomes one space and the end is
        /// trimmed, so "Câu hỏi: Có 4 đáp án." folds to "cau hoi co 4 dap an".
        /// </summary>
        public static string FoldWords(string s)
        {
            string f = Fold(s);
            var sb = new StringBuilder(f.Length);
            bool gap = true;
            foreach (var ch in f)
            {
                // gap starts true, so leading separators are dropped. Only letters and digits
                // survive, each non-letter run becomes one space, and the trailing space is
                // trimmed.
                if (char.IsLetterOrDigit(ch)) { sb.Append(ch); gap = false; }
                else if (!gap) { sb.Append(' '); gap = true; }
            }
            return sb.ToString().TrimEnd();
        }

        // ---------------------------------------------------------------------------------
        //  One-word patterns
        // ---------------------------------------------------------------------------------
        /// <summary>
        /// Spells a word or phrase accent- and spacing-insensitively: each letter that has
        /// variants becomes the class of them, ß and ss stand for each other, and a run of
        /// spaces matches \s*.
        /// </summary>
        public static string WordPattern(string word)
        {
            var sb = new StringBuilder();
            bool space = false;
            foreach (var ch in word)
            {
                if (char.IsWhiteSpace(ch))
                {
                    // Leading whitespace adds nothing, and each run of spaces adds a single \s*.
                    // Because \s* also matches nothing, "Đáp án" also matches "Đápán".
                    if (!space && sb.Length > 0) sb.Append(@"\s*");
                    space = true;
                    continue;
                }
                space = false;
                // A single character is folded to decide its class. 'ô' → 'o' →
                // [oòóỏõọôốồổỗộơớờởỡợöøōő]. Only 'ß' folds to "ss". A plain "ss" in a word stays
                // two separate s classes, so "straße" matches "strasse" but not the other way
                // round through this branch.
                string folded = Fold(ch.ToString());
                // the base letter and all its accented forms are one and the same
                if (folded.Length == 1 && Variants.TryGetValue(folded[0], out var alt))
                    sb.Append('[').Append(alt).Append(']');
                else if (folded == "ss")
                    sb.Append("(?:ß|ss)");
                else
                    sb.Append(Regex.Escape(ch.ToString()));
            }
            // Letters without variants, digits and punctuation are escaped as written. A '.' in a
            // word stays literal.
            return sb.ToString();
        }

        /// <summary>
        /// The text escaped as written, with any run of spaces matched as \s*.
        /// </summary>
        static string Spaced(string text)
        {
            var sb = new StringBuilder();
            bool space = false;
            foreach (var c in text)
            {
                // Same spacing rule as WordPattern, but no variant classes, so only Ci can loosen
                // the match.
                if (char.IsWhiteSpace(c)) { if (!space && sb.Length > 0) sb.Append(@"\s*"); space = true; continue; }
                space = false; sb.Append(Regex.Escape(c.ToString()));
            }
            return sb.ToString();
        }

        /// <summary>One entry: the word plus whether it must keep its own marks (Vietnamese).</summary>
        private struct Entry
        {
            public string Word;
            public bool Exact;
        }

        /// <summary>
        /// One keyword's pattern. An exact (Vietnamese) word matches either as written or fully
        /// folded, never with a mix of marks; any other word goes through the variant classes.
        /// </summary>
        static string EntryPattern(Entry e)
        {
            // Only Vietnamese entries are Exact. Every other word goes through the variant
            // classes, so any accent on any letter is accepted.
            if (!e.Exact) return WordPattern(e.Word);
            string written = Spaced(e.Word);
            string folded = Spaced(Fold(e.Word));
            // "Đáp án" becomes (?:Đáp\s*án|dap\s*an). It matches fully marked or fully bare text,
            // never a mix such as "Đap án". Ci still makes the case free. A word with no marks
            // gives the same text twice, so only one copy is kept.
            return folded == written ? written : "(?:" + written + "|" + folded + ")";
        }

        /// <summary>Collects one word list of every language as <see cref="Entry"/>s, first spelling wins.</summary>
        static List<Entry> Entries(Func<LanguageKeywords, string[]> pick)
        {
            var entries = new List<Entry>();
            foreach (var l in All)
            {
                // A language may leave a list null; it then contributes nothing.
                foreach (var w in pick(l) ?? Array.Empty<string>())
                    if (!entries.Any(e => string.Equals(e.Word, w, StringComparison.OrdinalIgnoreCase)))
                        entries.Add(new Entry { Word = w, Exact = l.Code == "vi" });
            }
            return entries;
        }

        /// <summary>Longest first so the longest alternative wins.</summary>
        static string Alt(IEnumerable<Entry> entries) =>
            "(?:" + string.Join("|", entries.OrderByDescending(e => e.Word.Length).Select(EntryPattern)) + ")";

        /// <summary>Joins entry lists, deduplicated by text.</summary>
        static IEnumerable<Entry> Concat(params List<Entry>[] lists)
        {
            // When the same text appears in several lists, the earliest list's entry is kept,
            // together with its Exact flag.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var list in lists)
                foreach (var e in list)
                    if (seen.Add(e.Word)) yield return e;
        }

        // ---------------------------------------------------------------------------------
        //  The words, per language
        // ---------------------------------------------------------------------------------
        /// <summary>
        /// Alternation of the given words (natural spelling, spacing/accent-insensitive spelt);
        /// each escaped, longest first.
        /// </summary>
        public static string Alternation(IEnumerable<string> words) =>
            "(?:" + string.Join("|", words.Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(w => w.Length).Select(WordPattern)) + ")";

        /// <summary>
        /// Every question title: the legacy titles (Câu / Câu hỏi / Question) first, then the
        /// question words of each language.
        /// </summary>
        public static IReadOnlyList<string> QuestionWordsOrdered
        {
            get
            {
                // The legacy titles come first.
                var list = new List<string>(LegacyQuestionTitles);
                foreach (var l in All)
                    foreach (var w in l.QuestionWords)
                        if (!list.Contains(w, StringComparer.OrdinalIgnoreCase)) list.Add(w);
                return list;
            }
        }

        /// <summary>Every language's question words as one pattern.</summary>
        public static string QuestionWordsPattern => QuestionAlt;

        /// <summary>Question and exercise words of every language as one pattern.</summary>
        public static string WideQuestionWordsPattern =>
            Alt(Concat(Entries(l => l.QuestionWords), Entries(l => l.ExerciseWords)));

        /// <summary>Part words of every language as one pattern.</summary>
        public static string PartWordsPattern => Alt(Entries(l => l.PartWords));

        /// <summary>Shorthand for a word list.</summary>
        static string[] A(params string[] x) => x;

        /// <summary>True for the three legacy titles, spelt exactly.</summary>
        public static bool IsLegacyQuestionTitle(string title) =>
            LegacyQuestionTitles.Contains(title);

        /// <summary>Accent and case ignored, so cau hoi and CÂU HỎI: both qualify.</summary>
        public static bool IsVietnameseQuestionTitle(string title) =>
            Compact(title) is string c && c.Length > 0 && Get("vi").QuestionWords.Any(w => Compact(w) == c);

        /// <summary>
        /// True when the title is a question word of any registered language, other than the
        /// three legacy titles.
        /// </summary>
        public static bool IsNewQuestionTitle(string title) =>
            !string.IsNullOrEmpty(title) && !IsLegacyQuestionTitle(title)
            && All.SelectMany(l => l.QuestionWords).Any(w => Compact(w) == Compact(title));

        /// <summary>Spelt for one title: a Vietnamese title exactly, others lenient.</summary>
        public static string TitleWordPattern(string title) =>
            Get("vi") is LanguageKeywords vi && vi.QuestionWords.Any(w => Compact(w) == Compact(title))
                ? EntryPattern(new Entry { Word = title.Trim(), Exact = true })   // keep Vietnamese exact
                : WordPattern(title.Trim());
        /// <summary>The title followed by an optional number sign and its number.</summary>
        public static string TitleNumberPattern(string title) =>
            TitleWordPattern(title) + @"[ \u00A0\s\t]*" + NumberSignPattern + @"[0-9]+";
        /// <summary>A colon (ASCII or full-width) after optional spaces.</summary>
        public const string ColonPattern = @"\s*[:：]";
        /// <summary>The number sign a template may write after a word: No., No°, NO, N°, Nr., Núm.</summary>
        public const string NumberSignPattern =
            @"(?:\s*(?:n\s*[°º˚]|n\.\s*[°º˚]?|nr\.?|no\.?|nomor|n[uú]m(?:ero|\.)?)\s*)?";

        static readonly string[] LegacyQuestionTitles = { "Câu", "Câu hỏi", "Question" };
        /// <summary>
        /// Built once, before the regexes below that use it. Alt puts the longest word first, so
        /// "Câu hỏi" is tried before "Câu" and "Câu hỏi 3" does not stop after "Câu".
        /// </summary>
        static readonly string QuestionAlt = Alt(Entries(l => l.QuestionWords));

        /// <summary>"Câu 3", "Question 3", "Pregunta nº 3" — a question start. Number match uses \d+ only.</summary>
        public static readonly Regex QuestionStart = new(
            @"^\s*" + QuestionAlt + NumberSignPattern + @"\s*(\d+)\s*[:：.]?", Ci);

        // ---------------------------------------------------------------------------------
        //  Sections ("Phần I", "Part 2", …)
        // ---------------------------------------------------------------------------------
        /// <summary>
        /// The token right after a PART word, whatever the spacing or accents around and between
        /// them: "Phần   II", " phan ii:", "Part 2 ". False when the cell does not start with a
        /// PART word at all.
        /// </summary>
        public static bool TryReadPartNumberToken(string text, out string token)
        {
            token = "";
            if (string.IsNullOrEmpty(text)) return false;
            var m = PartWordThenSpace.Match(text);
            if (!m.Success) return false;
            // The match is anchored at the start, so its length is the offset just past the part
            // word and its spaces. "Phần   II:" gives the token "ii".
            int start = m.Length;
            while (start < text.Length && text[start] == ' ') start++;
            int end = start;
            while (end < text.Length && text[end] != ' ' && text[end] != ':'
                   && text[end] != '.' && text[end] != '：') end++;
            // The token ends at a space, '.', ':' or '：'. It can be empty when the part word ends
            // the text, and the method still returns true.
            token = text.Substring(start, end - start).ToLowerInvariant();
            return true;
        }

        /// <summary>True when the compact text starts with a part word of any language.</summary>
        public static bool StartsWithPartWord(string compactText)
        {
            if (string.IsNullOrEmpty(compactText)) return false;
            // compactText must already be compact; each part word is compacted here to match. This
            // is a plain prefix test, so "sectional…" also counts as starting with "section".
            return All.SelectMany(l => l.PartWords)
                .Any(w => compactText.StartsWith(Compact(w), StringComparison.Ordinal));
        }

        static PartTypeKeys KeysOf(LanguageKeywords l, PartKind kind) => kind switch
        {
            PartKind.TrueFalse => l.TrueFalse,
            PartKind.ShortAnswer => l.ShortAnswer,
            PartKind.Essay => l.Essay,
            _ => l.Choice,
        };

        /// <summary>
        /// True when the folded text names a part of the given kind. "Anywhere" keys count
        /// everywhere (Vietnamese ones only outside a known heading), "HeadingOnly" keys only in
        /// a known heading, and plain words in a heading or next to a question noun.
        /// </summary>
        public static bool IsPartOfKind(string asc, PartKind kind, bool knownHeading)
        {
            if (string.IsNullOrEmpty(asc)) return false;
            // asc is expected to be folded already. Only case is normalised here, and keys are
            // compared with a culture-sensitive Contains.
            string lower = asc.ToLowerInvariant();
            // A text that itself starts with a part word is treated as a heading for plain Words,
            // but not for HeadingOnly keys, which need knownHeading.
            bool heading = knownHeading || StartsWithPartWord(lower);
            foreach (var l in All)
            {
                var keys = KeysOf(l, kind);
                // Inside a known heading, Vietnamese "Anywhere" keys are skipped and only the
                // HeadingOnly list applies. Outside a heading, every language's Anywhere keys
                // count. This is why the Vietnamese ShortAnswer entry repeats its words in both
                // lists.
                if (!knownHeading || l.Code != "vi")
                    foreach (var w in keys.Anywhere)
                        if (lower.Contains(w)) return true;
                if (knownHeading)
                    foreach (var w in keys.HeadingOnly)
                        if (lower.Contains(w)) return true;
                foreach (var w in keys.Words)
                {
                    // A plain word needs context unless the text is a heading. Either a question
                    // noun is glued to it ("opcionmultiple" + "pregunta"), or the noun comes
                    // first, optionally with a connector ("preguntas" + "de" + "opcionmultiple").
                    if (!lower.Contains(w)) continue;
                    if (heading) return true;
                    foreach (var noun in l.NounsAfter)
                        if (lower.Contains(w + noun)) return true;
                    foreach (var noun in l.NounsBefore)
                    {
                        if (lower.Contains(noun + w)) return true;
                        foreach (var connector in l.Connectors)
                            if (lower.Contains(noun + connector + w)) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>True when the lower-case text holds a raw short-answer marker of any language.</summary>
        public static bool HasShortAnswerRawMarker(string lowerText) =>
            All.SelectMany(l => l.ShortAnswerRaw).Any(w => lowerText.Contains(w));

        /// <summary>
        /// True when the compact text starts with an answer or solution label, so it is not a
        /// part heading.
        /// </summary>
        public static bool StartsWithAnswerOrSolution(string compactText)
        {
            if (string.IsNullOrEmpty(compactText)) return false;
            string s = compactText.Trim().ToLowerInvariant();
            foreach (var l in All)
            {
                // When NotPartLeads is set, it is used as given and must already be compact and
                // lower case. Otherwise the leads are derived from the answer, reply, choice-line
                // and solution words.
                var leads = l.NotPartLeads
                    ?? l.AnswerWords.Concat(l.ReplyWords).Concat(l.ChoiceLineWords).Concat(l.SolutionWords).Select(Compact).ToArray();
                // This is a prefix test on the compact text, so "Answer key:" → "answerkey" counts
                // as an answer lead.
                if (leads.Any(w => s.StartsWith(w, StringComparison.Ordinal))) return true;
            }
            return false;
        }

        public const RegexOptions TitleOptions = Ci;
        public const string TitleEndPattern = @"[ \u00A0]?[:：|.]";
        // A part word followed by a Roman or Arabic number; for non-Vietnamese words the number must end there.
        public static readonly Regex PartHeading = new(
            @"^\s*(?:" + Alt(Entries(l => l.PartWords).Where(e => e.Exact)) + @"\s+(?:[IVX]+|\d+)|"
            + Alt(Entries(l => l.PartWords).Where(e => !e.Exact)) + @"\s+(?:[IVX]+|\d+)(?![\p{L}\p{N}]))", Ci);

        /// <summary>A part word at the start of the text followed by at least one space.</summary>
        static readonly Regex PartWordThenSpace = new(
            @"^\s*" + Alt(Entries(l => l.PartWords)) + @"[ \u00A0]+", Ci);

        // ---------------------------------------------------------------------------------
        //  Answers and solutions — per language, with the use they play
        // ---------------------------------------------------------------------------------
        /// <summary>
        /// The label a writer puts in front of the correct answer, across ALL registered
        /// languages — Đáp án, Answer, Respuesta, Réponse, Antwort, Resposta, Jawaban …
        /// </summary>
        static readonly string AnswerAlt = Alt(Entries(l => l.AnswerWords));

        static readonly string SolutionAlt = Alt(Entries(l => l.SolutionWords));

        /// <summary>
        /// An answer label in any registered language followed by a separator: "Đáp án :",
        /// "Answer:", "Respuesta -", "Réponse :".
        /// </summary>
        public static readonly Regex AnswerKey = new(
            @"(?<![\p{L}\p{N}])" + AnswerAlt + @"\s*[:.=\-：]\s*", Ci);

        /// <summary>
        /// Like <see cref="AnswerKey"/>, but a Vietnamese label needs neither a separator nor a
        /// boundary in front of it.
        /// </summary>
        public static readonly Regex AnswerKeyLoose = new(
            Alt(Entries(l => l.AnswerWords).Where(e => e.Exact)) + @"\s*[:.=\-：]?\s*"
            + @"|(?<![\p{L}\p{N}])" + Alt(Entries(l => l.AnswerWords).Where(e => !e.Exact))
            + @"\s*[:.=\-：]\s*", Ci);

        /// <summary>
        /// The ANSWER COLUMN's own line: <c>Đáp án : C</c>, <c>Choose : A</c>, <c>Answer: D</c>,
        /// <c>Key : A</c> — across languages as <see cref="LanguageKeywords.AnswerWords"/>,
        /// <see cref="LanguageKeywords.ReplyWords"/> and <see cref="LanguageKeywords.ChoiceLineWords"/>.
        /// A run of the letters A–D (A, B, AB, A, C …) up to the end of the text.
        /// </summary>
        public static readonly Regex McqAnswerLine = new(
            @"^\s*" + Alt(Concat(Entries(l => l.AnswerWords),
                                  Entries(l => l.ReplyWords),
                                  Entries(l => l.ChoiceLineWords)))
            + @"\s*[:.=\-：]?\s*([A-D][A-D\s,;.&/]*)$", Ci);

        /// <summary>
        /// An answer or reply label at the start of a line, optionally after an arrow, for a
        /// True/False resolution.
        /// </summary>
        public static readonly Regex TfAnswerLine = new(
            @"^\s*(?:→\s*)?" + Alt(Concat(Entries(l => l.AnswerWords), Entries(l => l.ReplyWords)))
            + @"\s*[:.：]?", Ci);

        /// <summary>
        /// Group 1 is the lazy letter run and group 2 the verdict word. "A, C – True" gives "A, C"
        /// and "True". No anchors are used, so the match can occur anywhere in the text.
        /// </summary>
        public static readonly Regex TfVerdict = new(
            @"([a-dA-D][a-dA-D\s,;.&/]*?)\s*[-:–—]?\s*(" + Alt(Concat(Entries(l => l.TrueWords), Entries(l => l.FalseWords))) + @")", Ci);

        /// <summary>
        /// The lookbehind accepts the start of the text or the position after a newline, so a label
        /// can begin any line. SolutionLead below accepts only the very start of the text.
        /// </summary>
        public static readonly Regex SolutionLine = new(
            @"(?<=^|\n)\s*" + SolutionAlt + @"\s*[:.：]", Ci);
        public static readonly Regex SolutionLead = new(
            @"^\s*" + SolutionAlt + @"\s*[:.：]", Ci);

        /// <summary>True and false words of every language as one pattern.</summary>
        public static string TrueFalseWordsPattern =>
            Alt(Concat(Entries(l => l.TrueWords), Entries(l => l.FalseWords)));

        /// <summary>A word meaning True in any registered language, compared on the Compact form.</summary>
        public static bool IsTrueWord(string word) =>
            Concat(Entries(l => l.TrueWords)).Any(e => Compact(e.Word) == Compact(word));

        /// <summary>
        /// A label saying True: it starts with "dung" once compacted, or equals or starts with a
        /// True word of any language.
        /// </summary>
        public static bool IsTrueLabel(string label)
        {
            string c = Compact(label);
            if (c.Length == 0) return false;
            // Any compacted label starting with "dung" counts before the per-language words are
            // tried. Those words match exactly or as a prefix, so "Richtige" matches through
            // "richtig".
            if (c.StartsWith("dung", StringComparison.Ordinal)) return true;
            return All.SelectMany(l => l.TrueWords).Any(w =>
            {
                string t = Compact(w);
                return c == t || c.StartsWith(t, StringComparison.Ordinal);
            });
        }

        /// <summary>
        /// The picked labels of every language as written, plus each accented one once more in
        /// its folded form with a capital first letter.
        /// </summary>
        static IReadOnlyList<string> LabelTexts(Func<LanguageKeywords, string[]> pick)
        {
            var texts = new List<string>();
            foreach (var l in All)
            {
                foreach (var text in pick(l) ?? Array.Empty<string>())
                {
                    if (!texts.Contains(text, StringComparer.OrdinalIgnoreCase)) texts.Add(text);
                    string folded = Fold(text);
                    // A label whose folded form equals its lower-case form has no marks, and no
                    // second copy is added.
                    if (folded != text.ToLowerInvariant())
                    {
                        // folded cannot be empty here because it differs from a non-empty
                        // lower-case text. "Đáp án" adds "Dap an" alongside "Đáp án".
                        string plain = char.ToUpperInvariant(folded[0]) + folded.Substring(1);
                        if (!texts.Contains(plain, StringComparer.OrdinalIgnoreCase)) texts.Add(plain);
                    }
                }
            }
            return texts;
        }

        /// <summary>The answer labels of every language, with the reply labels if asked for.</summary>
        public static IReadOnlyList<string> AnswerLabelTexts(bool includeReply) =>
            LabelTexts(l => includeReply ? l.AnswerWords.Concat(l.ReplyWords).ToArray() : l.AnswerWords);

        /// <summary>Removes every solution label followed by a colon.</summary>
        public static string RemoveSolutionLabels(string text) =>
            Regex.Replace(text ?? "", SolutionAlt + ColonPattern, "", Ci);

        /// <summary>
        /// The markers that end a question cell's text: "#DAPAN", then each answer label with a
        /// colon (true) and each solution label with a colon (false).
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, bool>> QuestionCellMarkers()
        {
            // "#DAPAN" comes first. The bool is true for answer labels and false for solution
            // labels and "#DAPAN".
            var markers = new List<KeyValuePair<string, bool>> { new("#DAPAN", false) };
            // Each label is listed with and without a space before an ASCII or full-width colon,
            // for example "Answer:", "Answer :", "Answer：" and "Answer ：".
            string[] colons = { ":", " :", "：", " ：" };
            foreach (var label in LabelTexts(l => l.AnswerWords))
                foreach (var colon in colons)
                    markers.Add(new(label + colon, true));
            foreach (var label in LabelTexts(l => l.SolutionWords.Concat(l.SolutionMarkerExtra).ToArray()))
                foreach (var colon in colons)
                    markers.Add(new(label + colon, false));
            return markers;
        }

        /// <summary>Answer, reply and choice-line labels of every language as one pattern.</summary>
        public static string ChoiceAnswerWordsPattern =>
            Alt(Concat(Entries(l => l.AnswerWords), Entries(l => l.ReplyWords), Entries(l => l.ChoiceLineWords)));

        /// <summary>Answer and result labels of every language as one pattern.</summary>
        public static string ValueAnswerWordsPattern =>
            Alt(Concat(Entries(l => l.AnswerWords), Entries(l => l.ResultWords)));

        /// <summary>True when the stem asks to match items, in any registered language.</summary>
        public static bool IsMatchingInstruction(string stem)
        {
            if (string.IsNullOrWhiteSpace(stem)) return false;
            // Raw phrases hold Vietnamese marks, so they are matched on lower-cased text with the
            // marks kept. The other phrases are written folded, with single spaces, and are
            // matched on FoldWords output.
            return MatchingRaw.IsMatch(stem.ToLowerInvariant()) || MatchingFolded.IsMatch(FoldWords(stem));
        }

        static readonly Regex MatchingFolded = new(
            "(?:" + string.Join("|", All.SelectMany(l => l.MatchingPhrases)) + ")", Ci);
        static readonly Regex MatchingRaw = new(
            "(?:" + string.Join("|", All.SelectMany(l => l.MatchingPhrasesRaw)) + ")", Ci);
        static readonly Regex OptionLabel = new(
            @"^\s*#?[A-Ma-m]\s*[.)．]\s*", RegexOptions.CultureInvariant);
        /// <summary>
        /// The pattern is anchored at both ends, so the whole option must be the phrase. Input
        /// comes from FoldWords, so punctuation has become spaces: "None of the above." → "none of
        /// the above", and "n'est" → "n est".
        /// </summary>
        static readonly Regex FixedPhrase = new(
            "^(?:" + string.Join("|", All.SelectMany(l => l.FixedOptionPhrases)) + ")$", Ci);
        static readonly Regex LetterList = BuildLetterList();
        static readonly Regex LetterToken = new(
            @"(?<![\p{L}\p{N}])[A-M](?![\p{L}\p{N}])", RegexOptions.CultureInvariant);
        /// <summary>A question word followed by its number anywhere in the text ("see Question 3").</summary>
        public static readonly Regex QuestionReference = new(
            @"(?<![\p{L}\p{N}])(" + QuestionAlt + @")\s+(\d+)", Ci);

        /// <summary>
        /// An option that only lists other options by letter ("A and B", "Both A, C"): an
        /// optional lead, two or more capital letters joined by separators or connectors, and
        /// at most four trailing words.
        /// </summary>
        static Regex BuildLetterList()
        {
            string leads = Alt(Entries(l => l.LetterLeads));
            string connectors = Alt(Entries(l => l.LetterConnectors));
            // Leads and connectors are case-insensitive through (?i:), but the option letters
            // themselves must be capitals. At least two letters are needed, and up to four
            // trailing words without digits may follow, as in "A and B are correct."
            return new Regex(
                @"^(?:(?i:" + leads + @")\s+)?(?:(?i:(?:the\s+)?(?:options?|answers?|statements?))\s+)?([A-M])"
                + @"(?:\s*(?:[,;/]|(?i:" + connectors + @"))\s*(?:(?i:" + connectors + @")\s*)?[A-M])+"
                + @"(?:\s+[^\d\s]+){0,4}\s*[.!]?$", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// True for an option that refers to the other options — "All of the above", "A and B".
        /// The letters it names are added to <paramref name="referencedOptions"/> as 0-based indexes.
        /// </summary>
        public static bool IsFixedPositionOption(string optionText, ICollection<int>? referencedOptions = null)
        {
            if (string.IsNullOrWhiteSpace(optionText)) return false;
            // A leading option label such as "C.", "#b)" or "d．" is removed before testing. Only
            // labels A–M, in either case, are recognised.
            string body = OptionLabel.Replace(optionText.Trim(), "").Trim();
            // Empty bodies and bodies longer than 160 characters are never treated as
            // fixed-position options.
            if (body.Length == 0 || body.Length > 160) return false;
            if (LetterList.IsMatch(body))
            {
                // LetterToken is case-sensitive, so only capital A–M standalone letters count,
                // mapped to 0–12. "Both A and C" adds 0 and 2. A letter named twice is added
                // twice, and a capital single letter anywhere in the body is also counted.
                if (referencedOptions != null) foreach (Match m in LetterToken.Matches(body)) referencedOptions.Add(char.ToUpperInvariant(m.Value[0]) - 'A');
                return true;
            }
            var words = FoldWords(body);
            return words.Length > 0 && FixedPhrase.IsMatch(words);
        }
        public static bool IsEssayTypeToken(string token) =>
            Compact(token) is string c && c.Length > 0
            && All.SelectMany(l => l.EssayTypeTokens).Any(t => Compact(t) == c);
        static bool HeaderIs(string cell, IEnumerable<string> words)
        {
            string c = Compact(cell);
            if (c.Length == 0) return false;
            foreach (var w in words)
            {
                string wc = Compact(w);
                // A header matches when it equals the word, or starts with it when the word
                // compacts to four or more characters. "Typeofquestion" matches "Type", but "Typ"
                // (three characters) matches only exactly.
                if (c == wc || (wc.Length >= 4 && c.StartsWith(wc, StringComparison.Ordinal))) return true;
            }
            return false;
        }



        // ---------------------------------------------------------------------------------
        //  Excel template headers / labels — per language (the writer may use any language for
        //  the template's column names and its answer/choice markers).
        // ---------------------------------------------------------------------------------
        public static bool IsContentHeader(string cell)
        {
            string cs = (cell ?? "").Trim().ToLowerInvariant();
            // Vietnamese headers are checked raw first, with and without marks. "de " needs the
            // trailing space so that longer words starting with "de" are not taken for "Đề".
            if (!IsCodeHeader(cell) && (cs.Contains("nội dung") || cs.Contains("noi dung") || cs.Contains("câu hỏi") || cs.Contains("cau hoi") || cs.StartsWith("đề") || cs.StartsWith("de ")))
                return true;
            return HeaderIs(cell, All.SelectMany(l => l.ContentHeaders));
        }
        public static bool IsTypeHeader(string cell)
        {
            string cs = (cell ?? "").Trim().ToLowerInvariant();
            // Any cell starting with "loai" counts, for example "Loại câu".
            if (cs.StartsWith("loại") || cs.StartsWith("loai")) return true;
            return HeaderIs(cell, All.SelectMany(l => l.TypeHeaders));
        }
        public static bool IsCodeHeader(string cell)
        {
            string cs = (cell ?? "").Trim().ToLowerInvariant();
            // Vietnamese code headers are decided only by these raw checks. The vi CodeHeaders are
            // left out of HeaderIs, so "Mã" compacted to "ma" is not matched in any other way.
            if (cs == "mã" || cs == "ma" || cs.StartsWith("mã câu") || cs.StartsWith("ma cau") || cs == "mã ch") return true;
            return HeaderIs(cell, All.Where(l => l.Code != "vi").SelectMany(l => l.CodeHeaders));
        }

        /// <summary>An answer-key header: "Đáp án" / "dap an" raw, or a key header of any language.</summary>
        public static bool IsKeyHeader(string cell)
        {
            string cs = (cell ?? "").Trim().ToLowerInvariant();
            // A substring test, so a cell such as "Đáp án đúng" also counts as a key header.
            if (cs.Contains("đáp án") || cs.Contains("dap an")) return true;
            return HeaderIs(cell, All.SelectMany(l => l.KeyHeaders));
        }
        public static bool IsFixedHeader(string cell)
        {
            string cs = (cell ?? "").Trim().ToLowerInvariant();
            if (cs.Contains("cố định") || cs.Contains("co dinh")) return true;
            return HeaderIs(cell, All.SelectMany(l => l.FixedHeaders));
        }

        /// <summary>A running-number header: STT, Số TT, #, No, Nr, N, Num, Nomor.</summary>
        public static bool IsIndexHeader(string cell)
        {
            string cs = (cell ?? "").Trim().ToLowerInvariant();
            // "#" and "stt" must match exactly. The compact check also accepts spelt-out variants
            // such as "N." → "n" and "No." → "no".
            if (cs == "stt" || cs.StartsWith("số tt") || cs.StartsWith("so tt") || cs == "#") return true;
            string cc = Compact(cell);
            return cc == "no" || cc == "nr" || cc == "n" || cc == "num" || cc == "nomor";
        }
        public static bool IsMatchingTableHeader(string cell)
        {
            string c = Compact(cell);
            // Only exact compact matches count. "Cột A" → "cota" is in the list, but "Cột A (nội
            // dung)" is not.
            return c.Length > 0 && All.SelectMany(l => l.MatchingHeaders).Any(w => Compact(w) == c);
        }

        /// <summary>
        /// If <paramref name="rowText"/> contains recognised template header cells (Nội dung /
        /// Đáp án / Mã câu hỏi, or a content or key header of another language), return true.
        /// Used to skip the first indexed row that only restates column headers.
        /// </summary>
        public static bool IsTemplateHeaderRow(string rowText) =>
            (rowText ?? "").ToLowerInvariant() is string low
            && (low.Contains("nội dung") || low.Contains("đáp án") || low.Contains("mã câu hỏi")
                || All.Where(l => l.Code != "vi").SelectMany(l => l.ContentHeaders.Concat(l.KeyHeaders)).Select(Fold)
                      .Where(w => w.Length >= 4 && w != "question" && w != "frage")
                      .Any(w => Fold(low).Contains(w)));
    }
}
