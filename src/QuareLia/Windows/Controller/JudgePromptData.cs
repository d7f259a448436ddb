/*
 * Holds the fixed inputs of five classification prompts (noise, page surface, loop, sensitive and
 * phrase): instructions, answer labels, few-shot examples and numeric cut-offs. JudgePrompts joins
 * each instruction and its shots into a static prefix, built once, and adds a per-call suffix that
 * ends in "Answer:". The model scores each label as the continuation, and each scores array is
 * read by index in the order of the matching labels array, so reordering a labels array changes
 * what every decision reads. The Decide methods compare those scores against the gaps kept here,
 * and JudgeWebsiteClassifier takes its caps and second-look rules from the surface constants.
 */
namespace QuareLia.Windows.Controller;

/// <summary>
/// Prompt texts, labels, thresholds and few-shot examples of the judge prompts.
/// </summary>
static class JudgePromptData
{
    public const float NoiseThreshold = 3f;
    /// <summary>
    /// JoinParts splits text on blank lines, trims each part, drops empty parts and joins the rest
    /// with this separator. For example "Typing…\n\n\nSee you" splits into "Typing…" and "\nSee
    /// you", which trim and join to "Typing… | See you".
    /// </summary>
    public const string NoisePartSeparator = " | ";

    /// <summary>
    /// NoisePrefix is this text followed by every shot as a "New text: …\nAnswer: …" block, so the
    /// trailing blank line separates the instruction from the first shot.
    /// </summary>
    public const string NoiseInstruction =
        "A web page changed. Below is the new text that appeared. Decide if it is NOISE or a MESSAGE.\n" +
        "NOISE: loading or typing indicators, time stamps, counters, buttons, menus, status notices, video titles and captions.\n" +
        "MESSAGE: something a person wrote: a chat message, comment, post, email or reply. " +
            "If the new text contains any such message, answer MESSAGE.\n\n";

    /// <summary>The noise judge's labels.</summary>
    public static readonly string[] NoiseLabels = ["NOISE", "MESSAGE"];

    /// <summary>
    /// Each Text passes through JoinParts before it enters the prefix. Several shots are already
    /// written in the joined " | " form, so they match what NoiseSuffix produces from several new
    /// lines. The mixed shots show the instruction's rule that any message part makes the answer
    /// MESSAGE, and the answers alternate between the two labels.
    /// </summary>
    public static readonly (string Text, string Answer)[] NoiseShots =
    [
        ("Fetching data…", "NOISE"),
        ("Can you review my draft before Friday?", "MESSAGE"),
        ("hace 2 horas", "NOISE"),
        ("Thanks, that works for me.", "MESSAGE"),
        ("Dana is typing…", "NOISE"),
        ("Vă rog să confirmați programarea de mâine.", "MESSAGE"),
        ("34 comments", "NOISE"),
        ("¿Nos vemos a las seis?", "MESSAGE"),
        ("Share | Save", "NOISE"),
        ("مرحبا، هل الطلب جاهز؟", "MESSAGE"),
        ("Offline. Trying to reconnect…", "NOISE"),
        ("Great photo! Where was this taken?", "MESSAGE"),
        ("Se încarcă răspunsul…", "NOISE"),
        ("Sounds good", "MESSAGE"),
        ("Now playing: Blue Monday", "NOISE"),
        ("Yesterday | Did the package arrive?", "MESSAGE"),
        ("جارٍ البحث…", "NOISE"),
        ("Typing… | See you at the station at eight.", "MESSAGE"),
        ("Seen by 3 people", "NOISE"),
        ("❤️❤️", "MESSAGE"),
    ];

    // Two-look website classification.

    /// <summary>Page text cap in characters.</summary>
    public const int SurfaceMaxPageChars = 1750;

    /// <summary>A first answer of other below this confidence gets a second look.</summary>
    public const float SurfaceSureOtherAt = 0.8f;

    /// <summary>How many characters from the page's end the second look reads.</summary>
    public const int SurfaceSecondLookChars = 500;

    /// <summary>
    /// Edits here or to SurfaceShots change SurfacePrefix, which is hashed with the model pin and
    /// the gate string into SurfaceMemoryVersion, the first 16 hex characters of a SHA-256. The
    /// FOCUS line it describes is the shape SurfacePage gives the shots: "FOCUS|AXTextArea " plus
    /// the role, a blank line, then text capped at SurfaceMaxPageChars runes.
    /// </summary>
    public const string SurfaceInstruction =
        "Decide what kind of page the user is about to type on. The first line, FOCUS| and the box type, " +
        "gives the label of the box the user clicked; it is often the best clue. The other lines are the " +
        "visible page text, mixed with buttons, names, dates and counts.\n" +
        "CHAT: a conversation of messages between people, or with an assistant or support bot, including " +
        "its first greeting; the messages may show no sender names, and dates, read receipts, reactions or " +
        "profile links can sit between them; the user is about to send a message.\n" +
        "EMAIL: an email or an email thread, with a subject, senders, addresses or \"to me\" and dates; the " +
        "user is about to write a reply or a new email.\n" +
        "COMMENTS: a public post, video, article or product with comments or replies, often with handles, " +
        "likes and Reply buttons; the user is about to write a comment or a reply.\n" +
        "DOCUMENT: a document, note, letter or draft that the user writes in prose; the page is mostly the " +
        "user's own text.\n" +
        "OTHER: anything else: a search box, a checkout, booking or payment form, a sign-up or login form, " +
        "a contact or feedback form, or an article or page with nothing to reply to.\n\n";

    /// <summary>The surface labels in score order.</summary>
    public static readonly string[] SurfaceLabels = ["CHAT", "EMAIL", "COMMENTS", "DOCUMENT", "OTHER"];

    /// <summary>The work label each surface label behaves as.</summary>
    public static readonly Dictionary<string, string> SurfaceKindOfLabel = new(StringComparer.Ordinal)
    {
        ["CHAT"] = "chat_conversation",
        ["EMAIL"] = "email_thread",
        ["COMMENTS"] = "comments_section",
        ["DOCUMENT"] = "document",
        ["OTHER"] = "other",
    };

    /// <summary>Labels a second look may answer over a first-screen other.</summary>
    public static readonly string[] SurfaceSecondLookLabels = ["CHAT", "EMAIL", "COMMENTS"];

    /// <summary>The surface prompt's example pages with their answers.</summary>
    public static readonly (string Role, string Page, string Answer)[] SurfaceShots =
    [
        ("Message", "Sam: Running late, start without me.\nYou: No problem, I'll order for us.", "CHAT"),
        ("Search", "Shoes Bags Sale\nFree delivery on orders over 50 EUR.", "OTHER"),
        ("Message Body", "## Team offsite\n\n- ## Laura Chen\n\n  Oct 2, 2026, 9:14 AM\n\n  to me\n\n  Can you confirm the hotel booking for Friday?\n\n  Thanks, Laura", "EMAIL"),
        ("Ask me anything", "👋 Hi, I'm Aria, the Acme shopping assistant. Ask me about sizes, orders or returns.\n\nAnswers are generated by AI.", "CHAT"),
        ("Add a comment…", "# Sunset over the bay\n\nTaken from the pier last night.\n\n## Comments\n\nOli: Stunning colors!", "COMMENTS"),
        ("Card number", "# Payment details\n\nName on card\nCard number\nExpiry\nPay now", "OTHER"),
        ("Escribe tu pregunta…", "¡Hola! Soy el asistente virtual de Viajes Sol.\n\n¿En qué puedo ayudarte con tu reserva?", "CHAT"),
        ("", "# Trip plan\n\n**Input:** Day 1: arrive in Porto.\n\n**Input:** Day 2: visit the old market.\n\n•\n\n**Input:** Pack a light jacket.", "DOCUMENT"),
        ("Password", "# Log in\n\nEmail\nPassword\nForgot your password?\nLog in", "OTHER"),
        ("请输入您的问题", "你好，我是小云，商城的智能助手。\n\n你可以问我订单、退货或尺码的问题。", "CHAT"),
        ("Mesaj", "Diana: Ai văzut mesajul meu?\nTu: Da, răspund imediat.", "CHAT"),
        ("Responder", "# Cita médica\n\nDe: Clínica Sol <info@clinica.example>\nAsunto: Cita médica\nSu cita está confirmada para el lunes a las 9:30.", "EMAIL"),
        ("Your email", "# Our story\n\nWe started in a garage in 2012 and now ship worldwide.\n\nJoin the newsletter", "OTHER"),
        ("Adaugă un comentariu…", "# Tort de ciocolată\n\nRețeta simplă, gata în 40 de minute.\n\n9 comentarii\n\nMara: Foarte bun!", "COMMENTS"),
        ("Escribe aquí", "Notas de la reunión\n\nAcordamos cambiar la fecha de entrega al día 15.", "DOCUMENT"),
        ("Username", "Username", "OTHER"),
    ];

    // --- tag frame --------------------------------------------------------

    /// <summary>
    /// Tag frame: fields joined with " | " after one label, each text capped at
    /// this many characters.
    /// </summary>
    public const int TagMaxChars = 600;
    /// <summary>
    /// TagPrefix joins each shot's Parts with this separator, but every shot listed here has a
    /// single part. TagText turns each CRLF, CR or LF in live text into a space, trims spaces and
    /// tabs from the ends and caps the result at TagMaxChars runes, so every live input sits on one
    /// line like the shots.
    /// </summary>
    public const string TagPartSeparator = " | ";

    /// <summary>
    /// This is the word before the colon in every loop shot and in LoopSuffix, so the shots and the
    /// live line both read "Message: …\nAnswer:".
    /// </summary>
    public const string LoopField = "Message";

    /// <summary>
    /// Log-odds margins the loop labels need: PROMISE from the user's own text,
    /// QUESTION from inbound text.
    /// </summary>
    public const float LoopPromiseGap = 0f;
    /// <summary>
    /// Gap is the chosen score minus the best of the others. For example, with PROMISE 0.2,
    /// QUESTION 1.5 and NONE 0.8, the gap is 0.7 and inbound text gets null; with QUESTION at 2.0
    /// the gap is 1.2 and the result is "question". PROMISE uses a gap of 0, so it passes on a tie
    /// with the best other label.
    /// </summary>
    public const float LoopQuestionGap = 1f;

    /// <summary>
    /// DecideLoop checks only QUESTION for text not from the user and only PROMISE for the user's
    /// own text. NONE never comes back as a result; it only competes in the gap. A score count
    /// other than three, or any non-finite score, gives null.
    /// </summary>
    public const string LoopInstruction =
        "Read one chat or email message and decide what it does.\n" +
        "PROMISE: the writer (I or we) commits to do something later themselves, such as send, call, " +
            "check, pay, come back or finish something.\n" +
        "QUESTION: the writer asks the reader a question, or asks the reader to do something (including " +
            "\"let me know\" or \"remind me\").\n" +
        "NONE: anything else: news, thanks, greetings, reactions, answers, offers or options, something " +
            "already done, or what another person will do.\n\n";

    /// <summary>The loop labels in score order.</summary>
    public static readonly string[] LoopLabels = ["PROMISE", "QUESTION", "NONE"];

    /// <summary>
    /// The shots mark an offer and a third person's future action as NONE. They also include a
    /// request phrased as an instruction ("Text me…") as QUESTION, following the instruction's
    /// definitions.
    /// </summary>
    public static readonly (string[] Parts, string Answer)[] LoopShots =
    [
        (["I'll get back to you after lunch."], "PROMISE"),
        (["Did you get my email?"], "QUESTION"),
        (["Thanks, see you soon!"], "NONE"),
        (["Revin cu detalii până mâine."], "PROMISE"),
        (["Îmi dai numărul lui Andrei?"], "QUESTION"),
        (["Am trimis deja documentele."], "NONE"),
        (["Te paso el enlace luego."], "PROMISE"),
        (["¿Dónde nos vemos?"], "QUESTION"),
        (["متى يبدأ الاجتماع؟"], "QUESTION"),
        (["وصلت إلى البيت"], "NONE"),
        (["Text me when you're home."], "QUESTION"),
        (["She will call you tomorrow."], "NONE"),
        (["We could go on Friday if you like."], "NONE"),
        (["Ok, I'll do it tonight."], "PROMISE"),
    ];

    // --- sensitive --------------------------------------------------------

    public const string SensitiveField = "Message";

    /// <summary>The log-odds margin SENSITIVE needs over NORMAL.</summary>
    public const float SensitiveGap = 0f;

    /// <summary>
    /// DecideSensitive flags when SENSITIVE minus NORMAL is at least SensitiveGap, which is 0. A
    /// tie such as -1.2 and -1.2 therefore flags. A wrong count or any non-finite score returns
    /// false.
    /// </summary>
    public const string SensitiveInstruction =
        "Decide if a message is about a sensitive private matter.\n" +
        "SENSITIVE: health, illness, medical results or therapy; personal money trouble, debts, loans, salary, " +
            "or bank and card details; legal trouble with lawyers, courts or the police.\n" +
        "NORMAL: everything else, including plans, work, invoices, ordinary contracts, small talk and jokes.\n\n";

    /// <summary>The sensitivity labels in score order.</summary>
    public static readonly string[] SensitiveLabels = ["SENSITIVE", "NORMAL"];

    /// <summary>
    /// The shots alternate SENSITIVE and NORMAL, pairing a private matter with an ordinary message
    /// on a nearby subject, such as an invoice against money trouble.
    /// </summary>
    public static readonly (string[] Parts, string Answer)[] SensitiveShots =
    [
        (["The scan showed a tumor, I'm scared."], "SENSITIVE"),
        (["Meeting moved to 3pm."], "NORMAL"),
        (["Nu mai am bani de chirie luna asta."], "SENSITIVE"),
        (["Am trimis factura pentru proiect."], "NORMAL"),
        (["Mi abogado dice que vamos a juicio."], "SENSITIVE"),
        (["¿Cenamos el jueves?"], "NORMAL"),
        (["رقم بطاقتي البنكية هو 4532 7781 0021 9984"], "SENSITIVE"),
        (["Je suis un peu enrhumé, rien de grave."], "NORMAL"),
    ];

    // --- phrase memory ----------------------------------------------------

    public const string PhraseField = "Phrase";

    /// <summary>The log-odds margin HABIT needs over COMMON.</summary>
    public const float PhraseHabitGap = 1f;

    /// <summary>
    /// DecidePhrase needs HABIT at least PhraseHabitGap (1) above COMMON. For example, HABIT -0.5
    /// and COMMON -1.2 give a gap of 0.7 and return false, while HABIT 0.4 gives 1.6 and returns
    /// true. A wrong count or any non-finite score also returns false.
    /// </summary>
    public const string PhraseInstruction =
        "A writing app saves the phrases a person uses often with one contact, to copy their style. " +
            "Decide if a phrase is worth saving. The phrase can be in any language.\n" +
        "HABIT: a ready-made expression people say as a whole with its own flavor: a greeting or sign-off, " +
            "a pet name or nickname, slang or an abbreviation, a laugh or reaction word, an informal saying, " +
            "a playful or stretched spelling, an emoji.\n" +
        "COMMON: everyday words that most messages in that language contain: yes and no, pronouns, verbs " +
            "like come, go, know, be or have, small words like and, of, in, now, here, a piece of a " +
            "sentence, or a word about the topic (a place, an object, a task, a time). Short words are " +
            "COMMON unless they are slang, a pet name, a greeting or a laugh.\n\n";

    /// <summary>The phrase labels in score order.</summary>
    public static readonly string[] PhraseLabels = ["HABIT", "COMMON"];

    /// <summary>
    /// TagPrefix writes each shot as a "Phrase: …\nAnswer: …" block. The COMMON shots cover short
    /// function words and sentence pieces across several languages, which the instruction says stay
    /// COMMON unless they are slang, a pet name, a greeting or a laugh.
    /// </summary>
    public static readonly (string[] Parts, string Answer)[] PhraseShots =
    [
        (["lol"], "HABIT"),
        (["I think"], "COMMON"),
        (["Cu drag"], "HABIT"),
        (["de la"], "COMMON"),
        (["😘"], "HABIT"),
        (["the report"], "COMMON"),
        (["¡Qué guay!"], "HABIT"),
        (["en el"], "COMMON"),
        (["bisous"], "HABIT"),
        (["il y a"], "COMMON"),
        (["Alles klar"], "HABIT"),
        (["ich habe"], "COMMON"),
        (["حبيبي"], "HABIT"),
        (["في"], "COMMON"),
        (["babe"], "HABIT"),
        (["now"], "COMMON"),
        (["și tu"], "COMMON"),
        (["pupic"], "HABIT"),
        (["am fost"], "COMMON"),
        (["pero"], "COMMON"),
        (["no problem"], "HABIT"),
        (["ここ"], "COMMON"),
    ];
}
