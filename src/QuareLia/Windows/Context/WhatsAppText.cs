/*
 * Turns a pasted WhatsApp chat export into a header line followed by one sender/message line per
 * message, and can later mark which of those lines a reply preview quotes. FormatContext calls
 * ParseText, which walks the lines, drops banners and quoted-reply blocks, and gathers lines until
 * one has a comma field that reads as a clock; each group then goes to BuildTextMessage.
 * BuildTextMessage splits a group on commas into prefix, body and metadata, drops deleted-message
 * notices, and has IdentifySender resolve the sender from the localized label and pattern tables,
 * falling back to "[USER]". LiftReplyTarget works only on FormatContext's output and appends a
 * REPLY_TARGET line. The helpers at the end recognize clocks, date fragments and partial
 * timestamps by Unicode category, not by fixed locale formats.
 */
using System.Globalization;
using System.Text;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

// Reformats a WhatsApp chat-export text into the dense, less ambiguous context format the
// completion model reads better.
// Text exports look like:
//   <contact> sent a photo, Yesterday at 18.53.
//   Not long to go, Yesterday at 18.57.
// We re-emit as:
//   SENDER|MESSAGE
//   [USER]|Already sent
//   <contact>|Not long to go
static class WhatsAppText
{
    /// <summary>
    /// One parsed message. Sender is either the literal "[USER]" or a name taken from the bubble's
    /// prefix or metadata. Content is the body text, or a media word in brackets.
    /// </summary>
    internal sealed record ParsedMessage(string Sender, string Content);

    /// <summary>
    /// First line of every formatted context. FormatContext writes it, and LiftReplyTarget treats
    /// it, followed by a line feed, as the mark of formatted input.
    /// </summary>
    private const string Header = "SENDER|MESSAGE";

    // Words WhatsApp uses to stand in for a media attachment, across locales.
    private static readonly string[] MediaTypeWords =
    [
        "Photo", "Foto", "Fotografia", "Fotografija", "Fotografie", "Fotka", "Fotoğraf",
        "Fénykép", "Zdjęcie", "Bilde", "Kuva", "Nuotrauka", "Poză", "Φωτογραφία",
        "Фото", "Снимка", "صورة", "फ़ोटो", "तस्वीर", "รูปภาพ", "Ảnh", "Hình ảnh",
        "תמונה", "照片", "写真", "사진",
        "Video", "Vídeo", "Vidéo", "Videó", "Videoclip", "Videozapis", "Videoposnetek",
        "Wideo", "Vaizdo įrašas", "Βίντεο", "Видео", "Відео", "فيديو", "वीडियो",
        "วิดีโอ", "וידאו", "סרטון", "视频", "動画", "동영상",
        "Audio", "Áudio", "Àudio", "Audiozapis", "Ääni", "Ljud", "Lyd", "Ses", "Zvuk", "Zvok",
        "Heli", "Hang", "Garso įrašas", "Ήχος", "Аудио", "Аудіо", "صوت", "ऑडियो", "เสียง",
        "Âm thanh", "אודיו", "音频", "音声", "오디오", "음성",
        "Document", "Documento", "Dokument", "Dokumentum", "Dokumentti", "Dokuments",
        "Dokumentas", "Doküman", "Belge", "Asiakirja", "Έγγραφο", "Документ", "مستند",
        "وثيقة", "दस्तावेज़", "เอกสาร", "Tài liệu", "מסמך", "文档", "書類", "ドキュメント", "문서",
        "Sticker", "Pegatina", "Autocollant", "Aufkleber", "Figurinha", "Adesivo", "Naklejka",
        "Naljepnica", "Nálepka", "Nalepka", "Samolepka", "Klistermärke", "Klistremerke",
        "Klistermærke", "Tarra", "Çıkartma", "Matrica", "Autocolant", "Kleebis", "Uzlīme",
        "Lipdukas", "Αυτοκόλλητο", "Стикер", "Стікер", "Наліпка", "ملصق", "स्टिकर", "สติกเกอร์",
        "Nhãn dán", "מדבקה", "贴纸", "スタンプ", "ステッカー", "스티커",
        "GIF",
        "Contact card", "Contact", "Contacto", "Contato", "Contatto", "Contacte", "Kontakt",
        "Kontakts", "Kontaktas", "Kişi", "Yhteystieto", "Névjegy", "Επαφή", "Контакт",
        "جهة اتصال", "संपर्क", "รายชื่อติดต่อ", "Danh bạ", "Liên hệ", "איש קשר", "联系人",
        "連絡先", "연락처",
        "Location", "Ubicación", "Ubicació", "Localização", "Localisation", "Position",
        "Posizione", "Standort", "Locatie", "Lokalizacja", "Lokacija", "Locație", "Poloha",
        "Sijainti", "Plats", "Placering", "Posisjon", "Asukoht", "Vietovė", "Τοποθεσία",
        "Местоположение", "Місцезнаходження", "موقع", "स्थान", "ตำแหน่ง", "Vị trí", "מיקום",
        "位置", "位置情報", "위치",
    ];

    // "Your message" and "Your document" labels in WhatsApp's export locales; a bubble
    // led by one of them was written by the user.
    private static readonly string[] UserLabels =
    [
        "A sua mensagem", "Az üzeneted", "Deine Nachricht", "Din melding", "Dine beskeder",
        "Ditt meddelande", "Do theachtaireacht", "El teu missatge", "Il tuo messaggio",
        "Je bericht", "Mesajul tău", "Mesajınız", "Mesej anda", "Mi Mensaje", "Pesan Anda",
        "Sua mensagem", "Tin nhắn của bạn", "Twoja wiadomość", "Vaša poruka", "Vaša správa",
        "Vaše zpráva", "Viestisi", "Votre message", "Your message", "Το μήνυμά σας",
        "Ваше повідомлення", "Ваше сообщение", "ההודעה שלך", "آپ کا میسج", "رسالتك",
        "پيام شما", "आपका मैसेज", "तुमचा मेसेज", "আপনার মেসেজ", "તમારો મેસેજ",
        "ข้อความของคุณ", "あなたのメッセージ", "你嘅訊息", "你的消息", "你的訊息", "내 메시지",
        "A sua mensagem",
        "Dein Dokument", "Dina dokument", "Dit dokument", "Ditt dokument", "Do cháipéis",
        "Documento", "Documentul tău", "Dokumen Anda", "Dokumen anda", "Dokumenttisi",
        "El teu document", "Il tuo documento", "Je document", "Senin belgen", "Seu documento",
        "Te dokumentumod", "Tu documento", "Twój dokument", "Tài liệu của bạn", "Vaš dokument",
        "Votre document", "Váš dokument", "Your document", "Τα έγγραφά σας", "Ваш документ",
        "המסמך שלך", "آپ کا دستاویز", "سند شما", "مُستنَدك", "आपका डॉक्यूमेंट",
        "डॉक्युमेंट्स", "আপনার ডকুমেন্ট", "તમારું ડોક્યુમેન્ટ", "เอกสารของฉัน",
        "あなたのドキュメント", "你嘅文件", "你的文件", "你的文档", "내 문서",
    ];

    /// <summary>
    /// Localized "Delivered" status words. They are read only through TrailingStatusLabels, where
    /// they are stripped from the end of a name or a metadata run.
    /// </summary>
    private static readonly string[] DeliveryLabels =
    [
        "Afgeleverd", "Consegnato", "Delivered", "Disampaikan", "Distribué", "Doručeno",
        "Doručené", "Dostarczona", "Entregado", "Entregue", "Isporučeno", "Kézbesítve",
        "Levererat", "Leveret", "Levert", "Livrat", "Lliurat", "Seachadta", "Tersampaikan",
        "Teslim edildi", "Toimitettu", "Zugestellt", "Đã gửi", "Παραδόθηκε", "Доставлено",
        "נמסרה", "تم التسليم", "رسانده\u200Cشده", "ڈیلیور شدہ", "डिलिव्हर केला", "पहुँच गया",
        "ডেলিভার করা হয়েছে", "પહોંચાડ્યો", "ส่งถึงแล้ว", "已送达", "已送達", "送信完了", "送達咗", "전송됨",
    ];

    /// <summary>
    /// Localized "Edited" markers. They are combined with the delivery words into
    /// TrailingStatusLabels.
    /// </summary>
    private static readonly string[] EditedLabels =
    [
        "Edited", "تم التعديل", "Editat", "Upraveno", "Redigeret", "Bearbeitet", "Τροποποιήθηκε",
        "Editado", "Muokattu", "Modifié", "נערכה", "एडिट किया गया", "Uređeno", "Szerkesztett",
        "Diedit", "Modificato", "編集済み", "편집됨", "Endret", "Bewerkt", "Edytowano", "Editada",
        "Изменено", "Upravená", "Redigerat", "แก้ไขแล้ว", "Düzenlendi", "Відредаговано",
        "Đã chỉnh sửa", "已编辑", "已編輯",
    ];

    // Status cells a bubble's metadata can echo after the sender's name.
    private static readonly string[] TrailingStatusLabels = [.. DeliveryLabels, .. EditedLabels];

    /// <summary>
    /// Localized "Received from &lt;name&gt;" shapes, held as the text before and after the name.
    /// MatchesLocale treats an empty side as unconstrained, so most entries are prefixes, some are
    /// suffixes and two need both. The first entry that fits wins.
    /// </summary>
    private static readonly (string Before, string After)[] ReceivedFromPatterns =
    [
        ("Recebida na conversa com ", ""), ("Vastaanotettu henkilöltä ", ""),
        ("Prijatá od používateľa ", ""), ("Отримано від контакта ", ""),
        ("Přijato od uživatele ", ""), ("Получено от контакта ", ""), ("Diterima daripada ", ""),
        ("Diterima dari ", ""), ("Empfangen von ", ""), ("Mottagen från ", ""),
        ("Ontvangen van ", ""), ("Received from ", ""), ("Modtaget fra ", ""),
        ("Otrzymano od ", ""), ("Primit de la ", ""), ("Primljeno od ", ""), ("Mottatt fra ", ""),
        ("Recebida de ", ""), ("Recibido de ", ""), ("Ricevuto da ", ""), ("Λήφθηκε από ", ""),
        ("Envoyé par ", ""), ("Đã nhận từ ", ""), ("دریافتی از ", ""), ("Faighte ó ", ""),
        ("ได้รับจาก ", ""), ("Rebut de ", ""), ("واردة من ", ""), ("Feladó: ", ""), ("התקבלה מ", ""),
        ("來自", ""), ("从", "收到"), ("自", "接收"), ("", " -এর থেকে পেয়েছেন"), ("", "님께 받았습니다"),
        ("", " से प्राप्\u200Dत"), ("", " પાસેથી મેળવ્યું"), ("", " کی جانب سے موصول ہوا"),
        ("", " adlı kişiden alındı"), ("", " कडून प्राप्त झाले"), ("", "から受信"),
    ];

    /// <summary>
    /// Returns the model-ready context for a raw export. Example: the group "Message from Ana, Not
    /// long to go, Tue 18:57, Delivered" parses to sender Ana and content "Not long to go". It
    /// comes out as the header followed by the line ContextGrammar.Line builds from those two
    /// values.
    /// </summary>
    internal static string FormatContext(string raw)
    {
        // Input that already opens with the header and a line feed is returned as is, so
        // formatting twice changes nothing. This literal has to match Header for that test to
        // hold.
        if (raw.HasPrefix("SENDER|MESSAGE\n"))
        {
            return raw;
        }

        // When no message can be built, the raw text comes back unchanged. It then lacks the
        // header, which makes LiftReplyTarget leave it alone.
        var messages = ParseText(raw);
        if (messages.Count is 0)
        {
            return raw;
        }

        var lines = new List<string> { Header };
        foreach (var m in messages)
        {
            // Multi-line content is flattened onto one line.
            var flat = string.Join(" ",
                m.Content.ComponentsSeparatedByNewlines().Select(l => l.TrimmingWhitespaces()))
                .CollapsingSpaceRuns();
            // ContextGrammar.Line shapes each output line from the sender and the flattened text.
            // Messages keep the order of the export.
            lines.Add(ContextGrammar.Line(m.Sender, flat));
        }

        // Lines are joined with single line feeds and no trailing one. LiftReplyTarget splits on
        // the same character and skips index 0 as the header.
        return string.Join("\n", lines);
    }

    // Group member lists; these are not messages.
    private static readonly string[] MembersLabels =
    [
        "Members:", "الأعضاء:", "Membres:", "Členové:\u00A0", "Medlemmer:", "Mitglieder:",
        "Μέλη:", "Miembros:", "Jäsenet:", "Membres\u00A0:", "חברים:", "मेंबर्स:", "Članovi:",
        "Tagok:", "Anggota:", "Membri:", "メンバー:", "멤버:", "Leden:", "Członkowie:", "Membros:",
        "Участники:", "Členovia:", "Medlemmar:", "สมาชิก:", "Üyeler:", "Учасники:", "Thành viên:",
        "成员：",
    ];

    // WhatsApp's reply-quote envelope, "Replying to" in the chat's language.
    private static readonly string[] ReplyingToLabels =
    [
        "Replying to", "Respondiendo a", "En réponse à", "Antwort an", "Respondendo a",
        "In risposta a", "Antwoord aan", "В ответ", "الرد على", "जवाब दे रहे हैं", "Yanıtlanıyor",
        "Odpowiedź do", "Svarar", "Svarer", "Vastataan", "Απάντηση σε", "Odpověď na",
        "Se răspunde la", "Válasz erre", "У відповідь", "กำลังตอบกลับ", "Đang trả lời", "Membalas",
        "בתגובה ל", "Отговор на", "Odgovor na", "Responent a", "Odpoveď na", "Vastus",
        "Atbilde uz", "Atsakoma į", "正在回复", "返信先", "답장 대상",
    ];

    private static readonly string[] QuotedMessageLabels =
    [
        "Quoted message", "الرسالة المقتبسة التي تجيب عليها", "Missatge citat", "Citovaná zpráva",
        "Citeret besked", "Zitierte Nachricht", "Απόσπασμα μηνύματος", "Mensaje citado",
        "Lainattu viesti", "Message cité", "הודעה מצוטטת", "कोट किया हुआ मैसेज", "Citirana poruka",
        "Idézett üzenet", "Pesan yang dikutip", "Messaggio citato", "引用されたメッセージ",
        "인용한 메시지", "Sitert melding", "Geciteerd bericht", "Wiadomość cytowana",
        "Mensagem citada", "Mesaj citat", "Процитированное сообщение", "Citovaná správa",
        "Citerat meddelande", "ข้อความที่ยกมา", "Alıntılanmış mesaj", "Цитоване повідомлення",
        "Tin nhắn được trích dẫn", "引用消息",
    ];

    // "Sent to <name>" metadata marks a message the user sent.
    private static readonly (string Before, string After)[] SentToPatterns =
    [
        ("Lähetetty yritykselle ", ""), ("Odoslaná do skupiny ", ""), ("Отправлено контакту ", ""),
        ("Надіслано контакту ", ""), ("Poslano poduzeću ", ""), ("Dihantar kepada ", ""),
        ("Odesláno firmě ", ""), ("Verzonden naar ", ""), ("تم الإرسال إلى ", ""),
        ("S'ha enviat a ", ""), ("Trimisă către ", ""), ("Enviado para ", ""),
        ("Seolta chuig ", ""), ("Skickat till ", ""), ("Στάλθηκε σε: ", ""), ("ارسال\u200Cشده به ", ""),
        ("Gesendet an ", ""), ("Ide küldve: ", ""), ("Dikirim ke ", ""), ("Wysłano do ", ""),
        ("Đã gửi tới ", ""), ("Enviada a ", ""), ("Enviado a ", ""), ("Inviato a ", ""),
        ("Sendt til ", ""), ("Envoyé à ", ""), ("ส่งไปยัง ", " แล้ว"), ("Sent to ", ""),
        ("נשלח אל ", ""), ("已傳送給", ""), ("已傳送至", ""), ("已汇款给", ""),
        ("", " को भेजा गया"), ("", " işletmesine gönderildi"), ("", "-কে পাঠানো হয়েছে"),
        ("", "に支払い済み"), ("", " کو بھیجی گئی"), ("", "ને મોકલ્યું"), ("", " यांना पाठवले"),
        ("", "에 보냈습니다"),
    ];

    private static readonly (string Before, string After)[] MessageFromPatterns =
    [
        ("Správa od používateľa ", ""), ("Zpráva od uživatele ", ""), ("Viesti henkilöltä ", ""),
        ("Teachtaireacht ó ", ""), ("Повідомлення від ", ""), ("Meddelande från ", ""),
        ("Mesej daripada ", ""), ("Nachricht von ", ""), ("Message from ", ""),
        ("Messaggio da ", ""), ("Wiadomość od ", ""), ("Üzenet tőle: ", ""),
        ("Сообщение от ", ""), ("Bericht van ", ""), ("Melding fra ", ""), ("Mensagem de ", ""),
        ("Mesaj de la ", ""), ("Missatge de ", ""), ("Tin nhắn từ ", ""), ("Besked fra ", ""),
        ("Mensaje de ", ""), ("Message de ", ""), ("Pesan dari ", ""), ("Μήνυμα από ", ""),
        ("ข้อความจาก ", ""), ("Poruka od ", ""), ("הודעה מאת ", ""), ("رسالة من ", ""),
        ("پیام از ", ""), ("來自", "嘅訊息"), ("", " का मैसेज"), ("", "님의 메시지"),
        ("", " کی طرف سے میسج"), ("", "નો મેસેજ"), ("", " এর মেসেজ"), ("", "からのメッセージ"),
        ("", " यांचा मेसेज"), ("", " kişisinden mesaj"), ("", "发来的消息"), ("", "傳來訊息"),
    ];

    /// <summary>
    /// Groups the export's lines into messages. Each line joins a pending group, and the group is
    /// built as soon as a line has a timestamp in a comma field after its first. Whatever is still
    /// pending at the end is built too, without a timestamp, which is where BuildTextMessage trims
    /// a partial clock.
    /// </summary>
    internal static IReadOnlyList<ParsedMessage> ParseText(string raw)
    {
        var messages = new List<ParsedMessage>();
        var pending = new List<string>();
        // Set once a quoted-message label is seen. The quoted bubble's lines are then skipped
        // until a line that looks like the start of a real message.
        var inQuotedMessage = false;

        foreach (var rawLine in raw.ComponentsSeparatedByNewlines())
        {
            // Blank lines are ignored entirely, so they never split or join groups.
            var line = rawLine.TrimmingWhitespacesAndNewlines();
            if (line.Length is 0)
            {
                continue;
            }

            // Member lists, "Replying to" lines, quoted-message labels and the two banner texts
            // are dropped here. Only the quoted-message label also turns on skipping of the lines
            // after it.
            if (IsGroupNoise(line))
            {
                if (QuotedMessageLabels.Any(label => line.HasPrefix(label)))
                {
                    inQuotedMessage = true;
                }
                continue;
            }

            if (inQuotedMessage)
            {
                // The first line that passes IsLikelyMessageStart ends the skip and is then
                // processed like any other line.
                if (!IsLikelyMessageStart(line))
                {
                    continue;
                }
                inQuotedMessage = false;
            }

            pending.Add(line);

            // A comma-bearing line starts a fresh group unless an earlier pending line with a
            // comma is led by something other than a "Label:" word.
            if (line.ContainsCharacters(",") && pending.Count > 1)
            {
                // Example: with pending "Hello there", the line "Message from Ana, Hi, 18:57"
                // restarts the group and "Hello there" is lost. With pending "Message from Ana,
                // first part" and then "second, part, 18:57", the group is kept whole, because the
                // earlier line has a comma and its first word "Message" has no colon. The joined
                // group yields the body "first part second, part".
                if (pending.Take(pending.Count - 1).All(previous => !previous.ContainsCharacters(",")
                    || (Words(previous).FirstOrDefault() is { } previousPrefix && previousPrefix.HasSuffix(":"))))
                {
                    pending = [line];
                }
            }

            // A group is built on the line that holds its clock, so a multi-line body has to come
            // before that line. Pending is cleared whether or not a message resulted, so a group
            // that cannot be parsed is dropped.
            if (LineHasTimestampField(line))
            {
                if (BuildTextMessage(string.Join("\n", pending)) is { } text)
                {
                    messages.Add(text);
                }

                pending = [];
            }
        }

        // A trailing group with no clock line is still tried.
        if (pending.Count > 0)
        {
            if (BuildTextMessage(string.Join("\n", pending)) is { } text)
            {
                messages.Add(text);
            }
        }

        return messages;
    }

    // Appends a REPLY_TARGET line naming the context message whose opening words
    // appear in the reply preview.
    internal static string? LiftReplyTarget(string context, string? replyPreviewText)
    {
        // Only FormatContext output is searched. Anything else, including raw text that
        // FormatContext gave back unchanged, is returned untouched.
        if (!context.HasPrefix(Header + "\n"))
        {
            return context;
        }

        // The reply preview, flattened and whitespace-compacted the same way the
        // context's body lines are in FormatContext.
        var normalizedReply = string.Join(" ", replyPreviewText!.ComponentsSeparatedByNewlines()
            .Select(l => l.TrimmingWhitespaces()).Where(l => l.Length > 0));

        // Too short a preview identifies nothing.
        if (SwiftText.Count(normalizedReply) < 12)
        {
            return context;
        }

        // Lines are split on line feeds only, matching FormatContext's join, and index 0, the
        // header, is skipped. The earliest line whose opening occurs in the preview wins. Its
        // whole message text is appended, not the preview.
        var byteLines = SwiftText.ComponentsSeparatedByLineFeed(context!);
        for (var i = 1; i < byteLines.Length; i++)
        {
            var body = MessageText(byteLines[i]);
            // The probe is the first 16 units of the message text, trimmed. If fewer than 12
            // remain, the line is too short to tell apart and is skipped. Example: the body "See
            // you at the station tonight" gives the probe "See you at the s".
            var head = body.Prefix(16).TrimmingWhitespaces();

            if (SwiftText.Count(head) < 12)
            {
                continue;
            }

            // The preview has to contain the whole probe, so it must include at least the
            // message's first 16 units; case is ignored.
            if (normalizedReply.LocalizedCaseInsensitiveContains(head))
            {
                return context + "\nREPLY_TARGET|" + body;
            }
        }

        return context;
    }

    // The message part of a "SENDER|MESSAGE" line.
    static string MessageText(string line)
    {
        // Splits at the first pipe only, so a pipe inside the message text stays in the result. A
        // line with no pipe is returned whole and untrimmed.
        var pipe = line.IndexOfCharacter('|');
        return pipe is >= 0 ? line.Substring(pipe + 1).TrimmingWhitespaces() : line;
    }

    // Builds one message from a group of lines: the first comma field is the prefix, the
    // fields up to the timestamp are the body, the timestamp and after are metadata.
    private static ParsedMessage? BuildTextMessage(string text)
    {
        // The group's lines are trimmed and joined with spaces, so a break inside a field becomes
        // a space and fields are cut only at commas.
        var normalized = string.Join(" ", text.ComponentsSeparatedByNewlines().Select(l => l.TrimmingWhitespaces()));
        var values = SwiftText.Split(normalized, ',').Select(f => f.TrimmingWhitespaces()).ToArray();

        // A group with no comma has no body field and yields nothing.
        if (values.Length < 2)
        {
            return null;
        }

        // The timestamp field is the LAST one carrying a clock.
        var timestampAt = -1;
        // The scan stops at index 1, so the prefix field is never taken as the timestamp. When
        // several fields hold clocks the last one wins, and a clock inside the message text stays
        // in the body.
        for (var i = values.Length - 1; i >= 1; i--)
        {
            if (FieldIsTimestamp(values[i]))
            {
                timestampAt = i;
                break;
            }
        }

        var prefix = values[0];
        // Without a timestamp, the body runs to the last field.
        var messageEnd = timestampAt > 0 ? timestampAt : values.Length;

        // Date fragments just before the timestamp belong to the header, not the message body.
        while (timestampAt > 0 && messageEnd > 2 && FieldIsDateFragment(values[messageEnd - 1]))
        {
            // The messageEnd > 2 test keeps at least one body field. Example: in "Message from
            // Ana, Hi, Mar5, 18:57" the timestamp is at index 3. "Mar5" is a date fragment, so
            // messageEnd drops from 3 to 2 and the body is just "Hi".
            messageEnd--;
        }

        // Body fields are rejoined with ", ", which restores the commas the message text itself
        // contained.
        var body = string.Join(", ", values[1..messageEnd]);

        // Without a full timestamp field, a trailing comma-separated partial clock is cut off.
        if (timestampAt < 0)
        {
            // Example: a final group "Message from Ana, See you, 18:4" has no full clock, since
            // minutes need two digits. PartialTimestampStart finds the comma before "18:4", and
            // the body becomes "See you".
            var partialTimestampStart = PartialTimestampStart(body);
            if (partialTimestampStart != null)
            {
                body = body.Substring(0, partialTimestampStart.Value);
            }
        }

        // Metadata is every field from the timestamp on, minus fields that are themselves
        // timestamps. Date fragments removed by the loop above land in neither body nor metadata.
        var metadata = timestampAt > 0 ? values[timestampAt..].Where(f => !FieldIsTimestamp(f)).ToArray()
            : [];

        // The sender is resolved before the deletion check, but a deletion notice still returns
        // nothing.
        var sender = IdentifySender(prefix, metadata);
        var content = body.TrimmingWhitespacesAndNewlines();

        if (IsDeletedMessage(content))
        {
            return null;
        }

        if (content.Length == 0)
        {
            // An empty body counts only for media. A prefix that starts with a media word becomes
            // the content in brackets, so "Photo, 18:57" gives "[Photo]". Any other empty message
            // is dropped.
            return IsMedia(prefix) ? new ParsedMessage(sender, $"[{prefix}]") : null;
        }

        return new ParsedMessage(sender, content);
    }

    // Localized "message deleted" system labels.
    private static readonly string[] DeletedMessageLabels =
    [
        "لقد حذَفت هذه الرسالة.", "Has suprimit aquest missatge.", "Tuto zprávu jste smazal/a.",
        "Du har slettet denne besked.", "Du hast diese Nachricht gelöscht.", "Διαγράψατε το μήνυμα.",
        "You deleted this message.", "Eliminaste este mensaje.", "Poistit tämän viestin.",
        "Vous avez supprimé ce message.", "מחקת את ההודעה הזו.", "आपने यह मैसेज डिलीट किया.",
        "Izbrisali ste ovu poruku.", "Törölted ezt az üzenetet.", "Anda menghapus pesan ini.",
        "Hai eliminato questo messaggio.", "このメッセージを削除しました。", "이 메시지를 삭제했습니다.",
        "Je hebt dit bericht verwijderd.", "Usunąłeś(-ęłaś) tę wiadomość.", "Mensagem apagada",
        "Eliminou esta mensagem.", "Ai șters acest mesaj.", "Вы удалили данное сообщение.",
        "Túto správu ste odstránili.", "Du raderade det här meddelandet.", "คุณได้ลบข้อความนี้",
        "Bu mesajı sildiniz.", "Ви видалили це повідомлення.", "Bạn đã xoá tin nhắn này.",
        "你已刪除此訊息。", "你已删除这条消息。",
        "لقد حذفت هذه الرسالة.", "Tuto zprávu jste odstranil/a.", "Διαγράψατε αυτό το μήνυμα.",
        "מחקת את ההודעה.", "Usunąłeś(-aś) tę wiadomość.", "Вы удалили это сообщение.",
        "Du har tagit bort meddelandet.", "Bạn đã xóa tin nhắn này.",
        "تم حذف هذه الرسالة.", "Aquest missatge s'ha suprimit.", "Zpráva byla smazána.",
        "Denne besked er blevet slettet.", "Diese Nachricht wurde gelöscht.", "Αυτό το μήνυμα διαγράφηκε.",
        "This message was deleted.", "Se eliminó este mensaje.", "Tämä viesti poistettiin.",
        "Ce message a été supprimé.", "ההודעה הזו נמחקה.", "यह मैसेज डिलीट कर दिया गया है.",
        "Ova je poruka izbrisana.", "Ez az üzenet törlésre került.", "Pesan ini dihapus.",
        "Questo messaggio è stato eliminato.", "このメッセージは削除されました。", "이 메시지는 삭제되었습니다.",
        "Dit bericht is verwijderd.", "Ta wiadomość została usunięta.", "Esta mensagem foi eliminada.",
        "Acest mesaj a fost șters.", "Данное сообщение удалено.", "Táto správa bola odstránená.",
        "Det här meddelandet raderades.", "ข้อความนี้ได้ถูกลบ", "Bu mesaj silindi.",
        "Це повідомлення було видалено.", "Tin nhắn này đã bị xóa.", "此訊息已刪除。", "这条消息已被删除。",
        "لقد حذفت هذه الرسالة بصفتك مشرفًا", "Has suprimit aquest missatge com a administrador",
        "Tuto zprávu jste odstranil/a jako správce.", "Du har slettet denne besked som administrator",
        "Du hast diese Nachricht als Admin gelöscht.", "Διαγράψατε το μήνυμα ως διαχειριστής",
        "You deleted this message as admin", "Eliminaste este mensaje como admin.",
        "Poistit tämän viestin ylläpitäjänä", "Vous avez supprimé ce message en tant qu’admin",
        "מחקת את ההודעה הזו כמנהל/ת", "आपने एडमिन के तौर पर यह मैसेज डिलीट किया है",
        "Izbrisali ste ovu poruku kao administrator", "Törölted ezt az üzenetet adminként",
        "Anda menghapus pesan ini sebagai admin", "Hai eliminato questo messaggio come amministratore.",
        "管理者としてこのメッセージを削除しました", "관리자로서 이 메시지를 삭제했습니다",
        "Je hebt dit bericht als beheerder verwijderd", "Usunąłeś(-ęłaś) tę wiadomość jako administrator",
        "Mensagem apagada por um admin (você)", "Eliminou esta mensagem enquanto administrador/a",
        "Ai șters acest mesaj, ca admin", "Вы как админ удалили данное сообщение",
        "Túto správu ste odstránili ako správca.",
        "Du raderade det här meddelandet i egenskap av administratör", "คุณได้ลบข้อความนี้ในฐานะผู้ดูแล",
        "Yönetici olarak bu mesajı sildiniz", "Ви видалили це повідомлення від імені адміністратора",
        "Bạn đã xóa tin nhắn này trong vai trò quản trị viên", "你已使用管理員身分刪除此訊息",
        "你以管理员的身份删除了这条消息", "你已以管理員身分刪除此訊息",
        "حذف أحد المشرفين هذه الرسالة.", "Aquest missatge l'ha suprimit un administrador.",
        "Zprávu smazal jeden ze správců skupiny.", "Denne besked er blevet slettet af en administrator.",
        "Diese Nachricht wurde von einem*einer Admin gelöscht.", "Αυτό το μήνυμα διαγράφηκε από έναν διαχειριστή.",
        "This message was deleted by an admin.", "Un admin. eliminó este mensaje.",
        "Ylläpitäjä poisti tämän viestin.", "Ce message a été supprimé par un ou une admin.",
        "ההודעה נמחקה על ידי מנהל/ת.", "यह मैसेज किसी एडमिन ने डिलीट कर दिया है.",
        "Ovu je poruku izbrisao administrator.", "Ezt az üzenetet az egyik admin eltávolította.",
        "Pesan ini dihapus oleh admin.", "Questo messaggio è stato eliminato da un amministratore.",
        "このメッセージは管理者により削除されました。", "이 메시지는 관리자에 의해 삭제되었습니다.",
        "Dit bericht is verwijderd door een beheerder.", "Tę wiadomość usunął administrator.",
        "Mensagem apagada por um admin", "Esta mensagem foi eliminada por um/a administrador/a.",
        "Acest mesaj a fost șters de un admin.", "Данное сообщение удалено админом.",
        "Túto správu odstránil správca.", "Det här meddelandet togs bort av en administratör.",
        "ข้อความนี้ถูกลบโดยผู้ดูแล", "Bu mesaj bir yönetici tarafından silindi.",
        "Адміністратор видалив це повідомлення.", "Quản trị viên đã xóa tin nhắn này.",
        "管理員已刪除此訊息。", "管理员已删除这条消息。",
    ];

    // Removals by a named admin, as text before and after the admin's name.
    private static readonly (string Before, string After)[] DeletedByAdminPatterns =
    [
        ("حذف المشرف ", " هذه الرسالة."), ("Aquest missatge l'ha suprimit un administrador: ", "."),
        ("Zprávu smazal/a ", " (správce)."), ("Denne besked er blevet slettet af administratoren ", "."),
        ("Diese Nachricht wurde von Admin ", " gelöscht."),
        ("Αυτό το μήνυμα διαγράφηκε από τον διαχειριστή ", "."),
        ("This message was deleted by admin ", "."),
        ("Un admin., ", ", eliminó este mensaje."), ("Ylläpitäjä, ", ", poisti tämän viestin."),
        ("Ce message a été supprimé par l’admin ", ""), ("ההודעה נמחקה על ידי ", ", מנהל/ת הקבוצה."),
        ("यह मैसेज एडमिन ", " ने डिलीट कर दिया है."), ("Ovu je poruku izbrisao administrator ", "."),
        ("Ezt az üzenetet az egyik admin (", ") eltávolította."),
        ("Pesan ini dihapus oleh admin ", "."), ("Questo messaggio è stato eliminato dall'amministratore ", "."),
        ("このメッセージは管理者(", ")により削除されました。"),
        ("이 메시지는 관리자 ", "에 의해 삭제되었습니다."), ("Dit bericht is verwijderd door beheerder ", "."),
        ("Tę wiadomość usunął administrator ", "."),
        ("Mensagem apagada por um admin (", ")"),
        ("Esta mensagem foi eliminada por um/a administrador/a, ", "."),
        ("Acest mesaj a fost șters de admin, ", "."), ("Данное сообщение удалено админом (", ")."),
        ("Túto správu odstránil správca (", ")."),
        ("Det här meddelandet togs bort av administratör ", "."),
        ("ข้อความนี้ถูกลบโดยผู้ดูแล ", ""), ("Bu mesaj ", " adlı yönetici tarafından silindi."),
        ("Це повідомлення видалив адміністратор (", ")."), ("Quản trị viên ", " đã xóa tin nhắn này."),
        ("管理員", "已刪除此訊息。"), ("管理员", "已删除这条消息。"),
    ];

    // Directional marks stripped from the line before comparing against the label list.
    static readonly char[] BidiMarks =
    [
        '\u200E', '\u200F', '\u061C', '\u000E', '\u2066', '\u2067', '\u2068', '\u2069',
    ];

    /// <summary>
    /// Direction marks are removed and the result trimmed before comparing. A notice matches when
    /// it equals a label as CanonicallyEqual compares, or when any admin-removal pattern fits, even
    /// one whose name part comes out empty, since only null counts as no match.
    /// </summary>
    static bool IsDeletedMessage(string content)
    {
        var text = new string(content.Where(unit => !BidiMarks.Contains(unit)).ToArray()).TrimmingWhitespacesAndNewlines();
        return DeletedMessageLabels.Any(label => label.CanonicallyEqual(text)) ||
            MatchesLocale(text, DeletedByAdminPatterns) is not null;
    }

    /// <summary>
    /// Rules are tried in a fixed order and the first one that applies wins. The order is: a user
    /// label leading the prefix, then a "Message from" name in the prefix, then any "Sent to"
    /// metadata field. Next come a "Received from" name, joined with the phone fragments after it,
    /// any single field's received name, and the Sent-to test on the joined metadata. Word-count
    /// guesses come last, and anything left unresolved is "[USER]".
    /// </summary>
    static string IdentifySender(string prefix, IReadOnlyList<string> metadata)
    {
        if (UserLabels.Any(label => prefix.HasPrefix(label)))
        {
            return "[USER]";
        }

        // Requires a non-empty name; an empty match falls through to the later rules.
        if (MatchesLocale(prefix, MessageFromPatterns) is { Length: > 0 } from)
        {
            return from.TrimmingWhitespaces();
        }

        // Any single metadata field shaped as "Sent to <name>" marks the user's own message,
        // whoever is named.
        if (metadata.Any(segment => MatchesLocale(segment, SentToPatterns) is not null))
        {
            return "[USER]";
        }

        // A "Received from <Name>" field continues across following fields that hold phone
        // number fragments.
        var receivedFrom = -1;
        // Only the first "Received from" field is used; the loop stops as soon as receivedFrom is
        // set.
        for (var i = 0; i < metadata.Count && receivedFrom < 0; i++)
        {
            if (MatchesLocale(metadata[i], ReceivedFromPatterns) is not null)
            {
                receivedFrom = i;
            }
        }

        if (receivedFrom >= 0)
        {
            var segments = new List<string> { metadata[receivedFrom] };
            // BuildTextMessage split on commas, so a number written with commas arrives as several
            // fields, and these are rejoined with ", ". Example: the fields "Received from +1 23"
            // and "45 67" become "Received from +1 23, 45 67", which gives the name "+1 23, 45
            // 67". A field containing letters ends the run.
            for (var i = receivedFrom + 1; i < metadata.Count && IsPhoneFragment(metadata[i]); i++)
            {
                segments.Add(metadata[i]);
            }

            if (MatchReceivedName(string.Join(", ", segments)) is { } fromName)
            {
                return fromName;
            }
        }

        // If the joined text gave no name, each field is tried on its own, in order.
        foreach (var segment in metadata)
        {
            if (MatchReceivedName(segment) is { } receivedName)
            {
                return receivedName;
            }
        }

        var combinedMetadata = string.Join(", ", metadata);
        // The same Sent-to test, this time on all metadata rejoined with ", " and with any
        // trailing delivery or edited cells removed.
        if (MatchesLocale(StrippingTrailingStatusLabels(combinedMetadata), SentToPatterns) is not null)
        {
            return "[USER]";
        }

        // Otherwise take the name from the last metadata field that yields one.
        var values = Words(prefix);
        string? nameSource = null;
        var nameSourceAt = -1;
        for (var i = metadata.Count - 1; i >= 0; i--)
        {
            if (ExtractNameFromField(metadata[i]) is { } extracted)
            {
                nameSource = extracted;
                nameSourceAt = i;
                break;
            }
        }

        // A name field that is not the last metadata field means no sender was found.
        if (nameSourceAt >= 0 && nameSourceAt < metadata.Count - 1)
        {
            // Example: metadata "Seen by Ana Lima" then "Delivered" takes "Ana Lima" from index 0.
            // That is not the last index, 1, so the result is "[USER]".
            return "[USER]";
        }

        if (nameSource is { Length: > 0 } instead)
        {
            // A metadata name that the prefix itself contains is accepted; the test ignores case.
            if (prefix.LocalizedCaseInsensitiveContains(instead))
            {
                return instead;
            }

            // Otherwise a prefix of three or more words supplies the name from its third word on,
            // in preference to the metadata name.
            if (values.Length >= 3 && string.Join(" ", values.Skip(2)) is { Length: > 0 } possibleName)
            {
                return possibleName;
            }

            // A one-word prefix trusts the metadata name; a prefix of two words, or of none, gives
            // "[USER]".
            return values.Length is 1 ? instead : "[USER]";
        }

        // With no metadata name, a prefix of three or more words still names the sender. For
        // example, a four-word prefix yields its last two words joined by a space.
        if (values.Length >= 3 && string.Join(" ", values.Skip(2)) is { Length: > 0 } name)
        {
            return name;
        }

        return "[USER]";
    }

    // Phone numbers use dense fragment fields; spelled-out prose stays outside the
    // field. Digits and phone punctuation only, one decimal digit or more.
    private static bool IsPhoneFragment(string text)
    {
        // Accepts only decimal digits and the listed phone punctuation, and needs at least one
        // digit. Example: "(12) 34-56" is a fragment, "12 apples" is not, and "()" is not because
        // it has no digit. Digits are tested by Unicode category, so non-ASCII digits count.
        var trimmed = text.TrimmingWhitespaces();
        var hasDigit = false;
        foreach (var rune in trimmed.EnumerateRunes())
        {
            if (Rune.GetUnicodeCategory(rune) is UnicodeCategory.DecimalDigitNumber)
            {
                hasDigit = true;
                continue;
            }

            var phonePunctuation = rune.Value is ' ' or '(' or ')' or '+' or '-' or '.' or '\u00A0' or '\u202F' ? true : false;
            if (!phonePunctuation)
            {
                return false;
            }
        }

        return trimmed.Length > 0 && hasDigit;
    }

    // The name inside a "Received from" field, without trailing status labels or a final period.
    static string? MatchReceivedName(string text)
    {
        // Returns null unless a ReceivedFrom pattern fits. Status cells are stripped before a
        // single final period, so "Received from Ana." gives "Ana", and a name that ends up empty
        // gives null.
        var matched = MatchesLocale(text, ReceivedFromPatterns);
        if (matched is null)
        {
            return null;
        }

        var name = StrippingTrailingStatusLabels(matched).TrimmingWhitespacesAndNewlines();
        if (name.HasSuffix("."))
        {
            name = name.DroppingLast(1);
        }

        return name.Length != 0 ? name : null;
    }

    // Strips appended ", <status>" segments, preserving commas inside the name.
    static string StrippingTrailingStatusLabels(string name)
    {
        var output = name;
        var changed = true;

        // Repeats until no label is removed, so stacked cells all go: "Ana, Delivered, Edited"
        // becomes "Ana, Delivered" and then "Ana". Only ", " followed by a whole label is removed,
        // so in "Lima, Ana" the comma part stays.
        while (changed)
        {
            changed = false;
            foreach (var label in TrailingStatusLabels)
            {
                if (output.HasSuffix(", " + label))
                {
                    // Count(label) + 2 removes the label along with the comma and space in front
                    // of it.
                    output = output.DroppingLast(SwiftText.Count(label) + 2);
                    changed = true;
                    break;
                }
            }
        }

        return output;
    }

    /// <summary>
    /// A line that starts with any member-list, reply or quoted-message label, or with one of two
    /// fixed English banner texts, is noise and never part of a message.
    /// </summary>
    static bool IsGroupNoise(string line) =>
        MembersLabels.Any(label => line.HasPrefix(label)) ||
        ReplyingToLabels.Any(label => line.HasPrefix(label)) ||
        QuotedMessageLabels.Any(label => line.HasPrefix(label)) ||
        line.HasPrefix("Messages in chat with") ||
        line.HasPrefix("Use WhatsApp on your phone");

    /// <summary>
    /// Ends a quoted-message skip. It accepts a line with a timestamp field, a user label, the
    /// literal "message," opening, a Message-from shape as MatchesLocale finds it, or a leading
    /// media word.
    /// </summary>
    static bool IsLikelyMessageStart(string line) =>
        LineHasTimestampField(line) ||
        UserLabels.Any(label => line.HasPrefix(label)) ||
        line.HasPrefix("message,") ||
        MatchesLocale(line, MessageFromPatterns) is not null ||
        IsMedia(line);

    /// <summary>
    /// Tries each (Before, After) pair in order and returns the trimmed text between them for the
    /// first pair that fits. Null means no pair fits, while an empty string means a fit with
    /// nothing between. Callers treat these differently: IdentifySender needs a non-empty name, and
    /// IsDeletedMessage accepts an empty one. Pairs with both sides empty are skipped.
    /// </summary>
    static string? MatchesLocale(string text, IReadOnlyList<(string Before, string After)> patterns)
    {
        foreach (var (before, after) in patterns)
        {
            if (before.Length is 0 && after.Length is 0)
            {
                continue;
            }

            if (before.Length > 0 && after.Length > 0)
            {
                if (!text.HasPrefix(before) || !text.HasSuffix(after))
                {
                    continue;
                }

                // With both sides set, the middle is cut at the element positions given by
                // CharacterStarts, using the SwiftText.Count of each affix. Overlapping affixes,
                // where beforeCount > middleEnd, are rejected. Example: "从Ana收到" against ("从",
                // "收到") gives beforeCount 1, middleEnd 6 - 2 = 4, and the middle "Ana".
                var starts = text.CharacterStarts();
                var beforeCount = SwiftText.Count(before);
                var middleEnd = starts.Count - SwiftText.Count(after);
                if (beforeCount > middleEnd)
                {
                    continue;
                }

                // An index equal to starts.Count stands for the end of the text.
                var first = beforeCount < starts.Count ? starts[beforeCount] : text.Length;
                var second = middleEnd < starts.Count ? starts[middleEnd] : text.Length;
                return text[first..second].TrimmingWhitespaces();
            }

            if (before.Length > 0)
            {
                if (!text.HasPrefix(before))
                {
                    continue;
                }

                // A prefix-only or suffix-only pair drops the counted length of its affix and
                // trims what is left.
                return text.DroppingFirst(SwiftText.Count(before)).TrimmingWhitespaces();
            }

            if (text.HasSuffix(after))
            {
                return text.DroppingLast(SwiftText.Count(after)).TrimmingWhitespaces();
            }
        }

        return null;
    }

    // A field of three or more words names its sender after the first two.
    static string? ExtractNameFromField(string field)
    {
        // Example: "Seen by Ana Lima." loses its period and gives "Ana Lima"; a field with fewer
        // than three words gives null.
        var trimmed = field.TrimmingWhitespaces();
        if (trimmed.HasSuffix("."))
        {
            trimmed = trimmed.DroppingLast(1).TrimmingWhitespaces();
        }

        var values = Words(trimmed);
        return values.Length >= 3 ? string.Join(" ", values.Skip(2)) : null;
    }

    /// <summary>
    /// Splits on plain spaces only and drops empty pieces, so a run of spaces counts once; other
    /// whitespace stays inside words.
    /// </summary>
    static string[] Words(string value) => SwiftText.Split(value, ' ').Where(word => word.Length > 0)
        .ToArray();

    /// <summary>
    /// The first comma field is skipped, so a line that merely starts with a clock does not close a
    /// group. "Message from Ana, Hi, 18:57" qualifies; "18:57 meeting, tomorrow" does not.
    /// </summary>
    static bool LineHasTimestampField(string line) =>
        SwiftText.Split(line, ',').Skip(1).Any(FieldIsTimestamp);

    /// <summary>
    /// This is an ordinal prefix test, so "Photos" and "Photo 2" also count as media.
    /// </summary>
    static bool IsMedia(string text) =>
        MediaTypeWords.Any(word => text.StartsWith(word, StringComparison.Ordinal));

    // A timestamp field carries a clock and little else.
    static bool FieldIsTimestamp(string field)
    {
        // A field qualifies only if it contains a clock. Then a bare clock always passes, a field
        // of 25 or more elements never does, and a field starting with a digit passes if it has a
        // letter. Otherwise the leftover, with clocks, digits, spaces, commas, periods and colons
        // removed, must be 1 to 6 units and include a letter. Examples: "11:56", "14 Mar 18:57"
        // and "Tue 18:57" pass, while "Yesterday at 18.57" leaves "Yesterdayat", 11 units, and
        // fails.
        var trimmed = field.TrimmingWhitespaces();
        var characters = trimmed.Characters();

        if (!ContainsClock(characters))
        {
            return false;
        }

        if (IsBareClock(characters))
        {
            return true;
        }

        if (characters.Length >= 25)
        {
            return false;
        }

        if (characters.Length > 0 && characters[0].IsNumber() && HasLetter(trimmed))
        {
            return true;
        }

        var rest = WithoutIcuSeparatorsAndDigits(WithoutIcuClocks(trimmed));
        return rest.Length > 0 && SwiftText.Count(rest) <= 6 && HasLetter(rest);
    }

    // A short date fragment: letters then digits, or digits then letters, without spaces or ":".
    static bool FieldIsDateFragment(string field)
    {
        // Passing examples: "Mar5", "5Mar" and "05.Mar.". "5 Mar" fails on the space and "18:57"
        // on the colon.
        var trimmed = field.TrimmingWhitespaces();
        var characters = trimmed.Characters();
        return characters.Length <= 15 && trimmed.ContainsCharacters(" ") is false && trimmed.ContainsCharacters(":") is false &&
            (LettersThenDigits(characters) || DigitsThenLetters(characters));
    }

    /// <summary>
    /// True if a clock shape begins at any element.
    /// </summary>
    static bool ContainsClock(string[] characters)
    {
        for (var i = 0; i < characters.Length; i++)
        {
            if (ClockEnd(characters, i) is not null)
            {
                return true;
            }
        }

        return false;
    }

    // A field that is only a clock: 11:56, 9.05.
    static bool IsBareClock(string[] characters)
    {
        // Only lengths 4 and 5 qualify: one or two hour digits, ":" or ".", then exactly two
        // minute digits, as in "9.05" and "11:56".
        for (var hours = 2; hours >= 1; hours--)
        {
            if (hours + 3 == characters.Length && AllNumbers(characters, 0, hours) && characters[hours] is ":" or "." && AllNumbers(characters, hours + 1, 2))
            {
                return true;
            }
        }

        return false;
    }

    static int? ClockEnd(string[] characters, int start)
    {
        // Two-digit hours are tried first, and the result is the index just past the minutes.
        // Minutes must be two digits, so "9:5" is no clock. In "123:45" a clock is found starting
        // at index 1.
        for (var hours = 2; hours >= 1; hours--)
        {
            var separator = start + hours;
            if (separator + 3 <= characters.Length && AllNumbers(characters, start, hours) &&
                characters[separator] is ":" or "." && AllNumbers(characters, separator + 1, 2))
            {
                return separator + 3;
            }
        }

        return null;
    }

    static bool LettersThenDigits(string[] characters)
    {
        // Tries the longest letter run first, from 12 elements down to 2, then two or one digits.
        // The run must end at the end of the field or before one final period, so "Mar5" passes
        // with three letters and one digit.
        for (var letters = Math.Min(12, characters.Length); letters >= 2; letters--)
        {
            if (AllLetters(characters, 0, letters))
            {
                for (var digits = 2; digits >= 1; digits--)
                {
                    if (AllNumbers(characters, letters, digits) && EndsAfterOptionalDot(characters, letters + digits))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    static bool DigitsThenLetters(string[] characters)
    {
        // One or two leading digits come first. Then, trying with a period before the letters and
        // then without, a run of 2 to 12 letters must end the field or be followed by one final
        // period.
        for (var digits = 2; digits >= 1; digits--)
        {
            if (AllNumbers(characters, 0, digits))
            {
                foreach (var periodFirst in new[] { true, false })
                {
                    var start = digits;
                    if (periodFirst)
                    {
                        if (start >= characters.Length || characters[start] is not ".")
                        {
                            continue;
                        }
                        start++;
                    }

                    for (var letters = Math.Min(12, characters.Length - start); letters >= 2; letters--)
                    {
                        if (AllLetters(characters, start, letters) && EndsAfterOptionalDot(characters, start + letters))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True at the end of the elements, or one element before it when that last element is a
    /// period.
    /// </summary>
    static bool EndsAfterOptionalDot(string[] characters, int at) =>
        at == characters.Length || (at == characters.Length - 1 && characters[at] is ".");

    static bool AllNumbers(string[] characters, int start, int count)
    {
        // Spans that run past the end return false instead of failing, so callers may probe beyond
        // the last element.
        if (start + count > characters.Length)
        {
            return false;
        }
        for (var i = start; i < start + count; i++)
        {
            if (!characters[i].IsNumber())
            {
                return false;
            }
        }
        return true;
    }

    static bool AllLetters(string[] characters, int start, int count)
    {
        if (start + count > characters.Length)
        {
            return false;
        }
        for (var i = start; i < start + count; i++)
        {
            // Month names and suffixes are runs of letters; the test is the letter categories.
            var category = CharUnicodeInfo.GetUnicodeCategory(IcuRegexSemantics.CodePointAt(characters[i], 0).Item1);
            // Only the first code point of each element is classified.
            if (category is not (UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or
                UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter))
            {
                return false;
            }
        }
        return true;
    }

    // Letters and combining marks count.
    static bool HasLetter(string text)
    {
        // Walks code point by code point using the widths CodePointAt reports. Combining marks
        // count as letters here, unlike in AllLetters.
        var at = 0;
        while (at < text.Length)
        {
            var (code, width) = IcuRegexSemantics.CodePointAt(text, at);
            var category = CharUnicodeInfo.GetUnicodeCategory(code);
            if (category is (UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or
                UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or
                UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark))
            {
                return true;
            }

            at += width;
        }

        return false;
    }

    // The text with every clock (digits, ":" or ".", two digits) removed.
    static string WithoutIcuClocks(string text)
    {
        // Works on code points: each clock IcuClockEnd finds is skipped whole, and every other
        // code point is copied from its UTF-16 span. Example: "Tue 18:57" becomes "Tue ".
        var points = CodePoints(text);
        var output = new StringBuilder(text.Length);
        var at = 0;
        while (at < points.Count)
        {
            if (IcuClockEnd(points, at) is { } end)
            {
                at = end;
            }
            else
            {
                output.Append(text, points[at].Start, points[at].Length);
                at++;
            }
        }

        return output.ToString();
    }

    static int? IcuClockEnd(IReadOnlyList<(int CodePoint, int Start, int Length)> points, int start)
    {
        // Same shape as ClockEnd, but over code points and Unicode decimal digits: one or two hour
        // digits tried longest first, "." or ":", then two minute digits. It returns the index
        // past the minutes.
        for (var hours = 2; hours >= 1; hours--)
        {
            var separator = start + hours;
            if (separator + 3 <= points.Count && AllIcuDigits(points, start, hours) &&
                points[separator].CodePoint is '.' or ':' && AllIcuDigits(points, separator + 1, 2))
            {
                return separator + 3;
            }
        }

        return null;
    }

    // The text without digits, spaces, commas, periods and colons.
    static string WithoutIcuSeparatorsAndDigits(string text)
    {
        // Example: "Tue " becomes "Tue". In FieldIsTimestamp this leftover must be 1 to 6 units
        // and contain a letter.
        var output = new StringBuilder(text.Length);
        foreach (var (codePoint, start, length) in CodePoints(text))
        {
            var keep = !IsIcuDigit(codePoint) && !IsIcuSpace(codePoint) && codePoint is not (',' or '.' or ':');
            if (keep)
            {
                output.Append(text, start, length);
            }
        }

        return output.ToString();
    }

    // Where a trailing ", <clock>" run starts in content that lacks a full timestamp field.
    static int? PartialTimestampStart(string content)
    {
        // Scans commas from the left and returns the UTF-16 index of the first one whose remainder
        // is a partial clock running to the end, or null when there is none.
        var points = CodePoints(content);
        for (var i = 0; i < points.Count; i++)
        {
            if (points[i].CodePoint == ',' && PartialTimestampFrom(points, i + 1))
            {
                return points[i].Start;
            }
        }

        return null;
    }

    static bool PartialTimestampFrom(IReadOnlyList<(int CodePoint, int Start, int Length)> points, int at)
    {
        // Spaces after the comma are skipped. Then come one or two digits, two tried first, and up
        // to ten word characters. The tail is tried at every cut point from the longest word run
        // down to none, so the position right after the digits is always tested.
        while (at < points.Count && IsIcuSpace(points[at].CodePoint))
        {
            at++;
        }

        for (var digits = 2; digits >= 1; digits--)
        {
            if (AllIcuDigits(points, at, digits))
            {
                var afterDigits = at + digits;
                var word = 0;
                while (word < 10 && afterDigits + word < points.Count &&
                    IcuRegexSemantics.IsWordCharacter(points[afterDigits + word].CodePoint))
                {
                    word++;
                }

                for (; word >= 0; word--)
                {
                    if (PartialTimestampTail(points, afterDigits + word))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    static bool PartialTimestampTail(IReadOnlyList<(int CodePoint, int Start, int Length)> points, int at)
    {
        var starts = new List<int>();
        // Accepted tail shapes are: nothing but spaces; ":" with up to two digits and then spaces;
        // or "at" followed directly by up to two digits and then either of those. starts lists
        // each position after "at" and its digits, then the tail position itself.
        if (at + 1 < points.Count && points[at].CodePoint == 'a' && points[at + 1].CodePoint == 't')
        {
            for (var digits = LeadingIcuDigits(points, at + 2, 2); digits >= 0; digits--)
            {
                starts.Add(at + 2 + digits);
            }
        }

        starts.Add(at);

        foreach (var start in starts)
        {
            // Example: in ", 18:4" the tail begins at ":", one digit follows, and then the text
            // ends, so it matches.
            if (start < points.Count && points[start].CodePoint == ':')
            {
                for (var digits = LeadingIcuDigits(points, start + 1, 2); digits >= 0; digits--)
                {
                    if (OnlySpacesFrom(points, start + 1 + digits))
                    {
                        return true;
                    }
                }
            }

            if (OnlySpacesFrom(points, start))
            {
                return true;
            }
        }

        return false;
    }

    static bool OnlySpacesFrom(IReadOnlyList<(int CodePoint, int Start, int Length)> points, int at)
    {
        // Also true when at is already at the end.
        while (at < points.Count && IsIcuSpace(points[at].CodePoint))
        {
            at++;
        }

        return at == points.Count;
    }

    static int LeadingIcuDigits(IReadOnlyList<(int CodePoint, int Start, int Length)> points, int at, int most)
    {
        // Counts consecutive decimal digits from at, stopping at most.
        var count = 0;
        while (count < most && at + count < points.Count && IsIcuDigit(points[at + count].CodePoint))
        {
            count++;
        }

        return count;
    }

    static bool AllIcuDigits(IReadOnlyList<(int CodePoint, int Start, int Length)> points, int start, int count)
    {
        // Spans that run past the end return false.
        if (start + count > points.Count)
        {
            return false;
        }
        for (var i = start; i < start + count; i++)
        {
            if (!IsIcuDigit(points[i].CodePoint))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Any Unicode decimal digit counts, not only ASCII 0 to 9.
    /// </summary>
    static bool IsIcuDigit(int codePoint) =>
        CharUnicodeInfo.GetUnicodeCategory(codePoint) == UnicodeCategory.DecimalDigitNumber;

    /// <summary>
    /// Tab, line feed, form feed, carriage return and the three Unicode separator categories count
    /// as space.
    /// </summary>
    static bool IsIcuSpace(int codePoint) =>
        codePoint is '\t' or '\n' or '\f' or '\r' ||
        CharUnicodeInfo.GetUnicodeCategory(codePoint) is UnicodeCategory.SpaceSeparator or
            UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator;

    static List<(int CodePoint, int Start, int Length)> CodePoints(string text)
    {
        // Each entry holds a code point with its UTF-16 start and length, stepping by the width
        // CodePointAt reports. That keeps Append and index arithmetic on the original string
        // aligned.
        var points = new List<(int CodePoint, int Start, int Length)>(text.Length);
        var at = 0;
        while (at < text.Length)
        {
            var (code, width) = IcuRegexSemantics.CodePointAt(text, at);
            points.Add((code, at, width));
            at += width;
        }

        return points;
    }
}
