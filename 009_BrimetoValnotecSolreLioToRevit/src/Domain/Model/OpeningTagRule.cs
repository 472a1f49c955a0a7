using System;
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Recovers an unclassified element's opening class from the name its exporter wrote into it.
/// A door and a window exported as proxies are told apart only by the words in that name.
/// </summary>
/// <remarks>
/// This is pure string work, so it lives in the domain layer and can be tested without Revit.
/// </remarks>
public static class OpeningTagRule
{
    /// <summary>
    /// Whether the class is a placeholder: empty, or a building-element proxy in either spelling.
    /// Any other value already carries a class and is left untouched.
    /// </summary>
    public static bool IsUnclassified(string? ifcClassName)
    {
        // Null, empty or all-whitespace class names are treated as placeholders, so such elements
        // still fall through to tag matching.
        if (string.IsNullOrWhiteSpace(ifcClassName))
            return true;

        // Surrounding whitespace is ignored, and the comparison is case-insensitive, so " IfcProxy
        // " still counts as unclassified.
        var trimmed = ifcClassName.Trim();
        return trimmed.Equals("IFCBUILDINGELEMENTPROXY", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("IFCPROXY", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The opening class a tagged element of an unclassified class means, or null for anything
    /// else.
    /// </summary>
    public static string? ClassFor(string? ifcClassName, string? tag)
        => IsUnclassified(ifcClassName) ? KindNamedBy(tag) : null;

    /// <summary>
    /// The opening a tag names: <c>IFCDOOR</c> for a door word, <c>IFCWINDOW</c> for a window word.
    /// The tag is split into words at non-letters and at camel-case boundaries. A tag naming both,
    /// neither, or holding an excluded word yields null.
    /// </summary>
    public static string? KindNamedBy(string? tag)
    {
        // Without a tag there are no words to read, so no opening class can be recovered.
        if (string.IsNullOrWhiteSpace(tag))
            return null;

        // Composing to form C makes a decomposed "tür" or "fenêtre" match the precomposed entries,
        // since every lookup below is ordinal.
        tag = tag.Normalize(System.Text.NormalizationForm.FormC);
        bool door = false, window = false, excluded = false;
        int start = -1;
        // The loop runs one step past the end so a letter run that reaches the end of the tag is
        // still classified when i equals the length.
        for (int i = 0; i <= tag.Length; i++)
        {
            if (i < tag.Length && char.IsLetter(tag[i]))
            {
                if (start < 0)
                    start = i;
                else if (StartsNewWord(tag, i))
                {
                    // A camel-case boundary closes the current word at i and opens the next one at
                    // the same letter, so "DoorHandle" yields "Door" and "Handle", and the
                    // excluded word rejects the tag.
                    Classify(tag.Substring(start, i - start), ref door, ref window, ref excluded);
                    start = i;
                }
            }
            else if (start >= 0)
            {
                // Any non-letter ends a word, so digits, spaces, underscores and punctuation all
                // act as separators, and runs of them produce no empty tokens.
                Classify(tag.Substring(start, i - start), ref door, ref window, ref excluded);
                start = -1;
            }
        }

        // A tag that names both a door and a window is as undecided as one naming neither, so
        // "door == window" rejects both cases, and any excluded word overrides either.
        if (excluded || door == window)
            return null;
        return door ? DoorIfcClass : WindowIfcClass;
    }

    /// <summary>An uppercase letter opens a new word of a compound when it follows a lowercase
    /// letter, or when it ends an acronym run and a lowercase letter follows it.</summary>
    private static bool StartsNewWord(string text, int i)
    {
        if (!char.IsUpper(text[i]))
            return false;
        // Index i - 1 always exists here, because StartsNewWord is called only after a word has
        // already started before i.
        if (char.IsLower(text[i - 1]))
            return true;
        // Covers an acronym run ending in a new word: in "PVCDoor" the "D" follows "C" and
        // precedes "o", so the tag splits into "PVC" and "Door".
        return char.IsUpper(text[i - 1]) && i + 1 < text.Length && char.IsLower(text[i + 1]);
    }

    private static void Classify(string rawToken, ref bool door, ref bool window, ref bool excluded)
    {
        // Tokens are lowered invariantly before lookup, so every entry in the word sets must be
        // stored in lowercase to be matched.
        string token = rawToken.ToLowerInvariant();
        // Unlike the whole-token exclusions, the CJK exclusions match anywhere inside the token,
        // because those scripts write compounds without breaks.
        if (ExclusionWords.Contains(token) || ContainsAny(token, CjkExclusionWords))
            excluded = true;
        if (DoorWords.Contains(token))
            door = true;
        if (WindowWords.Contains(token))
            window = true;
        // CJK compounds carry no word breaks: only a compound that ends in an opening word
        // names the opening.
        if (EndsWithAny(token, CjkDoorWords) || EndsWithAny(token, CjkWindowWords))
        {
            // The "|=" keeps flags already set by earlier tokens; a single token can set a flag
            // but never clear it.
            door |= ContainsAny(token, CjkDoorWords);
            window |= ContainsAny(token, CjkWindowWords);
        }
    }

    private static bool EndsWithAny(string token, string[] words)
    {
        for (int i = 0; i < words.Length; i++)
        {
            if (token.EndsWith(words[i], StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static bool ContainsAny(string token, string[] words)
    {
        for (int i = 0; i < words.Length; i++)
        {
            if (token.Contains(words[i], StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private const string DoorIfcClass = "IFCDOOR";
    private const string WindowIfcClass = "IFCWINDOW";

    private static readonly HashSet<string> DoorWords = new(StringComparer.Ordinal)
    {
        // English, German, French, Italian, Spanish, Portuguese
        "door", "doors",
        "tür", "türen", "tuer", "tueren",
        "porte", "portes", "porta", "portas", "puerta", "puertas",
        // Polish
        "drzwi",
        // Russian
        "дверь", "двери",
        // Korean
        "문", "도어"
    };

    private static readonly HashSet<string> WindowWords = new(StringComparer.Ordinal)
    {
        // English
        "window", "windows",
        "glaz",
        "fenster",
        "fenêtre", "fenêtres", "fenetre", "fenetres",
        "finestra", "finestre", "ventana", "ventanas", "janela", "janelas",
        // Polish and Russian
        "okno", "okna", "окно", "окна",
        // Korean
        "창문", "창", "윈도우"
    };

    // Tokens that disqualify a tag outright: they name furniture, hardware, coverings or parts
    // of an opening rather than the opening itself. Matches are whole tokens; plurals get their
    // own entry.
    private static readonly HashSet<string> ExclusionWords = new(StringComparer.Ordinal)
    {
        // English
        "cabinet", "cabinets", "closet", "closets", "cupboard", "cupboards",
        "wardrobe", "wardrobes", "furniture", "hardware", "handle", "handles",
        "hinge", "hinges", "knob", "knobs", "lock", "locks",
        "blind", "blinds", "shade", "shades", "curtain", "curtains", "treatment", "treatments",
        "sill", "sills", "trim", "trims", "frame", "frames", "mullion", "mullions", "fram",
        "cwmg", "iden",

        // German
        "schrank", "schränke", "schraenke",
        "griff", "griffe",
        "scharnier", "scharniere",
        "schloss", "schlösser", "schloesser",
        "beschlag", "beschläge", "beschlaege",
        "rahmen",
        "zarge", "zargen",
        "möbel", "moebel",
        "vorhang", "vorhänge", "vorhaenge",
        "gardine", "gardinen",
        "jalousie", "jalousien",
        "rollladen",
        "sprosse", "sprossen",

        // French
        "placard", "placards", "armoire", "armoires",
        "poignée", "poignées", "poignee", "poignees",
        "charnière", "charnières", "charniere", "charnieres",
        "serrure", "serrures", "quincaillerie",
        "cadre", "cadres", "huisserie", "huisseries",
        "meuble", "meubles", "mobilier",
        "rideau", "rideaux", "volet", "volets",
        "appui", "appuis", "chambranle", "chambranles", "meneau", "meneaux",

        // Spanish / Italian
        "armario", "armarios",
        "manija", "manijas", "tirador", "tiradores", "pomo", "pomos",
        "bisagra", "bisagras", "cerradura", "cerraduras", "herraje", "herrajes",
        "marco", "marcos", "mueble", "muebles",
        "cortina", "cortinas", "persiana", "persianas",
        "alféizar", "alfeizar",
        "moldura", "molduras",
        "parteluz",
        "armadio", "armadi",
        "maniglia", "maniglie", "cerniera", "cerniere", "serratura", "serrature", "ferramenta",
        "telaio", "telai", "mobile", "mobili",
        "tenda", "tende", "persiane", "tapparella", "tapparelle",
        "davanzale", "davanzali", "coprifilo", "coprifili", "montante", "montanti",

        // Portuguese
        "armário", "armários",
        "maçaneta", "maçanetas", "macaneta", "macanetas",
        "puxador", "puxadores",
        "dobradiça", "dobradiças", "dobradica", "dobradicas",
        "fechadura", "fechaduras", "ferragem", "ferragens",
        "batente", "batentes", "móvel", "móveis", "movel", "moveis",
        "peitoril", "peitoris", "guarnição", "guarnições", "guarnicao", "guarnicoes",
        "alizar", "alizares",

        // Polish
        "szafa", "szafy", "szafka", "szafki",
        "klamka", "klamki", "uchwyt", "uchwyty",
        "zawias", "zawiasy", "zamek", "zamki", "okucie", "okucia",
        "rama", "ramy", "ościeżnica", "ościeżnice", "oscieznica", "oscieznice",
        "mebel", "meble",
        "zasłona", "zasłony", "zaslona", "zaslony",
        "roleta", "rolety", "żaluzja", "żaluzje", "zaluzja", "zaluzje",
        "parapet", "parapety", "listwa", "listwy", "słupek", "slupek",

        // Russian
        "шкаф", "шкафы", "ручка", "ручки", "петля", "петли", "замок", "замки", "фурнитура",
        "рама", "рамы", "коробка", "мебель",
        "штора", "шторы", "жалюзи", "занавеска", "занавески",
        "подоконник", "наличник", "наличники",
        "импост",

        // Korean
        "손잡이", "경첩", "자물쇠", "프레임", "창틀", "문틀", "가구", "캐비닛", "수납장",
        "커튼", "블라인드", "창대"
    };

    // Chinese and Japanese opening words, simplified and traditional forms.
    private static readonly string[] CjkDoorWords = ["ドア", "扉", "门", "門"];
    /// <summary>
    /// "窗" alone already matches any token ending in "窗户" or "窗戶" by containment, so the longer
    /// forms change the result only through the ends-with test.
    /// </summary>
    private static readonly string[] CjkWindowWords = ["窓", "ウィンドウ", "ウインドウ", "窗", "窗户", "窗戶"];

    // Chinese and Japanese words that disqualify a compound wherever they occur in it: furniture,
    // hardware, frames, coverings, and common words that merely contain an opening character.
    private static readonly string[] CjkExclusionWords = ["柜", "櫃", "橱", "櫥", "把手", "拉手", "合页", "合頁", "铰链", "鉸鏈", "锁", "鎖", "五金", "框", "帘", "簾", "百叶", "百葉", "家具", "部门", "部門", "专门", "專門", "入门", "入門", "热门", "熱門", "窍门", "竅門", "冷门", "冷門", "衙门", "衙門", "同窓", "棚", "収納", "取っ手", "取手", "蝶番", "錠", "金物", "枠", "カーテン", "ブラインド", "額縁"];
}
