/*
 * Hands German wording to a caller-supplied callback, one English–German pair per call, with no
 * lookup, storage or return value of its own. Fill covers menu text, chat lines, pop-ups, help
 * lines and some setting labels. Settings covers setting keys and option values, most written as
 * joined identifiers. Both methods run synchronously and invoke the callback in source order, so
 * the callback sees later pairs only after earlier ones. They share no state and need no
 * particular call order, and a null callback throws a NullReferenceException on the very first
 * pair.
 */
using System;

namespace TogetherPlus
{
    /// <summary>
    /// Static and without fields, so nothing is kept between calls. Calling Fill or Settings twice
    /// replays exactly the same pairs to the callback, and any deduplication or overwriting is up
    /// to the callback.
    /// </summary>
    internal static class LangDe
    {
        /// <summary>
        /// Calls a once per pair, English first and German second, with no branching, so every pair
        /// reaches the callback on every call. Both strings are passed verbatim, including leading
        /// and trailing spaces, quotes and rich-text tags. Some English keys occur more than once
        /// (Join, Reset, Messages, Auto, Search, Group, Today), mostly with the same German. Note
        /// occurs twice with different German, Notiz first and Zusatzzeile later. The callback
        /// receives every occurrence in order, so which German text a key ends up with depends on
        /// how it treats repeats.
        /// </summary>
        public static void Fill(Action<string, string> a)
        {
            // The first two keys are whole paragraphs, so a single changed character in the
            // English text used elsewhere, even a comma, gives a different string that no longer
            // equals this key. The 48 colours, the Shift key and the white-chalk fallback are
            // repeated in the German, so edits to those facts have to be made on both sides.
            a("Palette with 48 extra colours and drawing tools for the boards. Players with the mod see the exact colour, players without it white chalk. Hold Shift while drawing for a straight line. Drag the small tab above a panel to move it.", "Palette mit 48 Extrafarben und Zeichenwerkzeuge für die Tafeln. Spieler mit Mod sehen die genaue Farbe, Spieler ohne Mod weiße Kreide. Shift beim Zeichnen gedrückt halten für eine gerade Linie. Den kleinen Reiter über einem Panel ziehen, um es zu verschieben.");
            a("In-game friends: requests and friend codes, which lobby they are in, join / invite, messages and group chats across lobbies (also offline), favourites, nicknames, status, blocking.", "Freunde im Spiel: Anfragen und Freundescodes, in welcher Lobby sie sind, beitreten / einladen, Nachrichten und Gruppenchats über Lobbys hinweg (auch offline), Favoriten, Spitznamen, Status, Blockieren.");
            // Do not disturb (DND)
            a("Do not disturb", "Nicht stören");
            // The escaped quotes around DND are kept in the German, and the abbreviation itself is
            // left untranslated, matching the later /dnd messages that also keep the English
            // command word.
            a("All mod sounds muted (ambience, campfire, alerts) and no pop-ups for a while, \"DND\" is shown as your status.", "Alle Mod-Sounds stumm (Umgebung, Lagerfeuer, Hinweise) und eine Weile keine Pop-ups, \"DND\" wird als dein Status gezeigt.");
            a("Messages", "Nachrichten");
            // The /msg command stays as typed in the German, because it is a command name and not
            // prose. Only the description around it is translated.
            a("Private messages (/msg) and the host's lobby announcement.", "Private Nachrichten (/msg) und die Lobby-Ankündigung des Hosts.");
            a("General", "Allgemein");
            a("Outfit code", "Outfit-Code");
            // Toasts has no close German word, so the broader Benachrichtigungen is used. The same
            // German word also appears for notifications in the Sizes texts further down.
            a("Toasts", "Benachrichtigungen");
            a("Ambience sounds", "Umgebungsgeräusche");
            a("Chat timestamp", "Chat-Zeitstempel");
            a("Show time", "Uhrzeit zeigen");
            a("Format", "Format");
            a("Brackets", "Klammern");
            a("none", "keine");
            // The abbreviation sec becomes Sek. with a period, the usual German short form, and
            // 24h is left as is since it reads the same in both languages.
            a("24h + sec", "24h + Sek.");
            a("Same as clock", "Wie die Uhr");
            a("Grey (default)", "Grau (Standard)");
            a("Colour", "Farbe");
            // Several hints share the pattern Turn "X" on in the Features tab first. Each German
            // version names the feature by its German label (Chat here, later Erfolge, Lernzeit,
            // Nicht stören, Geplante Sessions, Nachrichten, Freunde), so it matches the translated
            // Features names given elsewhere in this table.
            a("Turn \"Chat\" on in the Features tab first.", "Schalte zuerst \"Chat\" im Reiter Funktionen ein.");
            a("Join / leave lines", "Beitritts- / Verlassen-Zeilen");
            // The {name}, {count} and {time} placeholders are copied into the German unchanged,
            // with only the explanations translated. The braces and the English names must stay
            // exactly as they are for any text substitution to find them. For example, "{name}
            // kommt" with name X and count 5 reads "X kommt".
            a("Placeholders: {name} = player, {count} = players in the lobby, {time} = time. Empty friend text = normal text.", "Platzhalter: {name} = Spieler, {count} = Spieler in der Lobby, {time} = Uhrzeit. Leerer Freundestext = normaler Text.");
            a("Join text", "Beitrittstext");
            a("Leave text", "Verlassen-Text");
            // Friend joins and Friend leaves become short verb phrases (Freund kommt, Freund
            // geht), in parallel with Player joins and Player leaves below, which use Spieler
            // instead of Freund.
            a("Friend joins", "Freund kommt");
            a("Friend leaves", "Freund geht");
            // Arrow and star gets the same German as the Symbols key in Settings, so both names
            // for this option read Pfeil und Stern.
            a("Arrow and star", "Pfeil und Stern");
            // Join appears here and again further down, both times as Beitreten. Join with a
            // trailing space is a separate key.
            a("Join", "Beitreten");
            a("Leave", "Verlassen");
            a("Player joins", "Spieler kommt");
            a("Player leaves", "Spieler geht");
            a("Friend", "Freund");
            // Reset is passed again later in Fill with the same German, so either occurrence gives
            // Zurücksetzen.
            a("Reset", "Zurücksetzen");
            // The colour tag and <b> tag are copied unchanged and only the visible greeting is
            // translated. The plain greeting without tags follows as its own key, so the tagged
            // and untagged forms are independent pairs.
            a("<color=#e8731c><b>Happy Halloween!</b></color>", "<color=#e8731c><b>Fröhliches Halloween!</b></color>");
            a("Tip: the Commands tab lists all chat commands.", "Tipp: Der Reiter Befehle listet alle Chat-Befehle.");
            // The leading space is part of the key and is kept in the German. Joined after a key
            // name such as F10, the result reads "F10 oder Esc schließt". Without the space the
            // two would run together.
            a(" or Esc closes", " oder Esc schließt");
            a("Accept", "Annehmen");
            a("Accept friend", "Freund annehmen");
            a("Add friend", "Freund hinzufügen");
            a("Request sent", "Anfrage gesendet");
            a("Back", "Zurück");
            a("Cancel", "Abbrechen");
            a("Close", "Schließen");
            a("Decline", "Ablehnen");
            a("Done", "Erledigt");
            a("Hide", "Ausblenden");
            a("Show", "Anzeigen");
            a("Open", "Öffnen");
            a("Send", "Senden");
            a("Search", "Suchen");
            a("Info", "Info");
            a("Invite", "Einladen");
            // Join followed by a space is a different string from Join, and its German keeps the
            // trailing space, so whatever is appended after it stays separated. For example, Join
            // plus a name X gives "Beitreten X".
            a("Join ", "Beitreten ");
            a("Block", "Blockieren");
            // Unblock becomes Freigeben (release) rather than a literal negation of Blockieren.
            a("Unblock", "Freigeben");
            a("Ignore", "Ignorieren");
            a("Restore", "Wiederherstellen");
            // Halloween keeps its English name in German, while the other seasonal greetings below
            // use the usual German wording for each season.
            a("Happy Halloween!", "Fröhliches Halloween!");
            a("Merry Christmas!", "Frohe Weihnachten!");
            a("Happy New Year!", "Frohes neues Jahr!");
            a("Cozy winter!", "Gemütlichen Winter!");
            a("Happy spring!", "Schönen Frühling!");
            a("Hello summer!", "Hallo Sommer!");
            a("Cozy autumn!", "Gemütlichen Herbst!");
            // The German repeats the same month ranges as the English, with Halloween taking
            // October between the two autumn months (September and November). Auto and Classic
            // become Auto and Klassisch, matching their own pairs further down.
            a("Look of the menus. Auto = follows the season: Winter (Dec - Feb), Spring (Mar - May), Summer (Jun - Aug), Autumn (Sep, Nov), Halloween (Oct 1 - Nov 2). Classic = always the normal look.", "Aussehen der Menüs. Auto = folgt der Jahreszeit: Winter (Dez - Feb), Frühling (Mär - Mai), Sommer (Jun - Aug), Herbst (Sep, Nov), Halloween (1. Okt - 2. Nov). Klassisch = immer das normale Aussehen.");
            a("Custom stickers", "Eigene Sticker");
            a("Your own pictures as stickers in the chat - from a folder on your PC; players with the mod see them.", "Deine eigenen Bilder als Sticker im Chat - aus einem Ordner auf deinem PC; Spieler mit Mod sehen sie.");
            // ShowOthers and OnlyFriends are identifiers, labelled here in the sticker context.
            // Settings passes ShowOthers again with the shorter Andere zeigen, so the two methods
            // give different German for the same key.
            a("ShowOthers", "Sticker anderer zeigen");
            a("OnlyFriends", "Nur von Freunden");
            a("Size", "Größe");
            // The placeholder shown in quotes keeps its brackets and colon. Only name changes, to
            // the capitalised German noun Name.
            a("Show the stickers other players send (off: you see \"[Sticker: name]\").", "Sticker anderer Spieler zeigen (aus: du siehst \"[Sticker: Name]\").");
            a("Only show stickers from your TogetherPlus friends.", "Nur Sticker von deinen TogetherPlus-Freunden zeigen.");
            // The size is a percentage of the chat text size. For example, 100 gives stickers as
            // tall as a line of text.
            a("Size of stickers in the chat (percent of the text size).", "Größe der Sticker im Chat (Prozent der Schriftgröße).");
            a("Stickers", "Sticker");
            a("Folder", "Ordner");
            a("Reload", "Neu laden");
            // The button names quoted inside the sentence appear in their German form (Ordner, Neu
            // laden), matching the pairs for Folder and Reload just above. The file types PNG and
            // JPG stay as they are.
            a("Put PNG or JPG pictures into the sticker folder (button \"Folder\"), then click \"Reload\".", "Leg PNG- oder JPG-Bilder in den Sticker-Ordner (Knopf \"Ordner\") und klick dann auf \"Neu laden\".");
            a("Host statistics", "Host-Statistik");
            // Counts duration, most players at once and visitors. The same three measures come
            // back as the labels Hours hosted, Most at once and Visitors further down, and the
            // German keeps those terms consistent.
            a("Counts duration, most players at once and visitors of the lobbies you host, with a short summary at the end.", "Zählt Dauer, meiste Spieler gleichzeitig und Besucher deiner gehosteten Lobbys, mit kurzer Zusammenfassung am Ende.");
            a("Achievements", "Erfolge");
            a("Achievements for study time, streaks, hosting and friends - show one as a badge next to your name.", "Erfolge für Lernzeit, Serien, Hosten und Freunde - zeig einen als Abzeichen neben deinem Namen.");
            a("Planned sessions", "Geplante Sessions");
            a("Sessions", "Sessions");
            // The service name Discord stays untranslated here and in every later Discord text,
            // while the verb announce becomes ankündigen, matching the Announce pair.
            a("Plan a lobby for later: your friends get it with a reminder, and it can be announced in Discord.", "Plane eine Lobby für später: Deine Freunde bekommen sie mit Erinnerung, und sie kann in Discord angekündigt werden.");
            // From here a run of joined identifiers such as ShowSummary and InDiscordPost get
            // German labels. Because they are passed exactly as the identifier reads, a renamed
            // setting needs its key renamed here too.
            a("ShowSummary", "Zusammenfassung zeigen");
            a("InDiscordPost", "Im Discord-Post");
            a("Badge", "Abzeichen");
            a("ShowBadge", "Abzeichen zeigen");
            a("Announce", "Ankündigen");
            // RemindMinutes gets the unit in parentheses (Erinnerung (Minuten vorher)), so the
            // German label says the value is counted in minutes before the start.
            a("RemindMinutes", "Erinnerung (Minuten vorher)");
            a("ShareWithFriends", "Mit Freunden teilen");
            a("PostToDiscord", "In Discord ankündigen");
            // FriendReminders and the later Reminders for friends' sessions have the same German,
            // Erinnerungen für Freunde-Sessions, so the identifier label and the menu text read
            // alike.
            a("FriendReminders", "Erinnerungen für Freunde-Sessions");
            // HudScale is labelled by what it sizes (Größe von Hinweisen), matching the longer
            // description below that lists notes, cards and lists.
            a("HudScale", "Größe von Hinweisen");
            a("ChatTextScale", "Chat-Schriftgröße");
            // ChatResize is the option for the drag grip, so its German names the grip
            // (Chatfenster-Griff) rather than resizing as an action.
            a("ChatResize", "Chatfenster-Griff");
            a("ChatWindowScale", "Chatfenster-Größe");
            a("Grip at the chat", "Griff am Chat");
            a("Size of the chat window (also set by dragging the grip at its corner).", "Größe des Chatfensters (auch durch Ziehen am Griff an der Ecke).");
            a("A short summary when a lobby you hosted ends.", "Eine kurze Zusammenfassung, wenn eine von dir gehostete Lobby endet.");
            a("Most players at once and visitors in the \"closed\" Discord lobby post.", "Meiste Spieler gleichzeitig und Besucher im \"geschlossen\"-Discord-Post.");
            // The typed values id and auto are explained in parentheses. auto stays lowercase in
            // German as a literal value, while id becomes ID.
            a("Which achievement is your badge (id, or auto = the best one).", "Welcher Erfolg dein Abzeichen ist (ID, oder auto = der beste).");
            a("Other players with the mod see your badge next to your name.", "Andere Spieler mit Mod sehen dein Abzeichen neben deinem Namen.");
            a("A short note when you unlock an achievement.", "Ein kurzer Hinweis, wenn du einen Erfolg freischaltest.");
            // The German reorders the sentence ("So viele Minuten vor dem Start kommt die
            // Erinnerung") but keeps the meaning that the value is a count of minutes before the
            // start.
            a("Minutes before a session starts that the reminder comes.", "So viele Minuten vor dem Start kommt die Erinnerung.");
            a("Your friends with the mod see your planned sessions and get a reminder.", "Deine Freunde mit Mod sehen deine geplanten Sessions und bekommen eine Erinnerung.");
            a("Announce planned sessions in your Discord channel (needs the lobby post webhook).", "Geplante Sessions in deinem Discord-Kanal ankündigen (braucht den Webhook des Lobbyposts).");
            a("Reminders for sessions your friends planned.", "Erinnerungen für Sessions, die deine Freunde geplant haben.");
            // The trailing ellipsis after voice list is kept, because the list of screen elements
            // is open-ended in both languages.
            a("Size of notes, cards and lists on the screen (notifications, friend requests, voice list ...).", "Größe von Hinweisen, Karten und Listen auf dem Bildschirm (Benachrichtigungen, Freundschaftsanfragen, Sprachliste ...).");
            a("Size of the text in the game chat.", "Größe der Schrift im Spiel-Chat.");
            a("A grip at the top-right corner of the chat window: drag it to make the chat bigger or smaller.", "Ein Griff oben rechts am Chatfenster: Zieh daran, um den Chat größer oder kleiner zu machen.");
            // Width and height use 0 to mean the game's own size. The German keeps the digit 0, so
            // the explanation still matches the number a user types.
            a("Width of the chat window (0 = the game's size). Set by dragging the grip.", "Breite des Chatfensters (0 = Größe des Spiels). Wird durch Ziehen am Griff gesetzt.");
            a("Height of the chat window (0 = the game's size). Set by dragging the grip.", "Höhe des Chatfensters (0 = Größe des Spiels). Wird durch Ziehen am Griff gesetzt.");
            a("Your lobby ended", "Deine Lobby ist beendet");
            // These labels end with a colon and a space that are kept in the German. For example,
            // a count of 7 placed after it reads "meiste gleichzeitig: 7".
            a("most players at once: ", "meiste gleichzeitig: ");
            a("visitors: ", "Besucher: ");
            // Ends in a colon and space like the labels above, so the value put after it stays
            // separated in both languages.
            a("Hosting right now: ", "Gerade am Hosten: ");
            a("Lobbies hosted", "Gehostete Lobbys");
            a("Hours hosted", "Stunden gehostet");
            a("Most at once", "Meiste gleichzeitig");
            a("Visitors", "Besucher");
            a("Last lobbies", "Letzte Lobbys");
            // Notes that the numbers are counted while hosting. The German says the same in active
            // form (Gezählt wird, während du hostest).
            a("No hosted lobbies yet. The numbers are counted while you host.", "Noch keine gehosteten Lobbys. Gezählt wird, während du hostest.");
            a("Summary when a lobby ends", "Zusammenfassung, wenn eine Lobby endet");
            a("Numbers in the closed Discord post", "Zahlen im geschlossenen Discord-Post");
            a("Achievement unlocked", "Erfolg freigeschaltet");
            a("Nice!", "Super!");
            a("Your badge", "Dein Abzeichen");
            // none yet becomes noch keins, the neuter form that fits the German word for badge
            // (Abzeichen). It is a separate key from the plain none above.
            a("none yet", "noch keins");
            a("Others see it", "Andere sehen es");
            a("Hide list", "Liste ausblenden");
            a("Show all", "Alle zeigen");
            a("Auto", "Auto");
            a("No badge", "Kein Abzeichen");
            a("As badge", "Als Abzeichen");
            // The check mark after Badge is kept in the German, so the key and its translation
            // both end with the same symbol.
            a("Badge ✓", "Abzeichen ✓");
            // The German turns Click into a general choose (Wähle) and keeps "Auto" in quotes,
            // matching the Auto pair.
            a("Click an unlocked achievement to show it as your badge. \"Auto\" shows your best one.", "Wähle einen freigeschalteten Erfolg als Abzeichen. \"Auto\" zeigt deinen besten.");
            a("Turn \"Achievements\" on in the Features tab first.", "Schalte zuerst \"Erfolge\" im Reiter Funktionen ein.");
            a("No planned sessions.", "Keine geplanten Sessions.");
            a("Plan a session", "Session planen");
            a("Title", "Titel");
            a("Day", "Tag");
            a("Time", "Uhrzeit");
            a("Length", "Dauer");
            a("Note", "Notiz");
            // Today and Tomorrow are capitalised and the lowercase today and tomorrow follow as
            // separate keys. Case is part of the string, so both forms need their own pair.
            a("Today", "Heute");
            a("Tomorrow", "Morgen");
            a("today", "heute");
            a("tomorrow", "morgen");
            // running becomes läuft, the lowercase verb form. This fits a status word shown next
            // to a session time.
            a("running", "läuft");
            a("Plan session", "Session planen");
            a("Your friends with the mod see it and get a reminder; with the Discord lobby post webhook it is announced in your channel too.", "Deine Freunde mit Mod sehen sie und bekommen eine Erinnerung; mit dem Webhook des Discord-Lobbyposts wird sie auch in deinem Kanal angekündigt.");
            a("Share with friends", "Mit Freunden teilen");
            a("Announce in Discord", "In Discord ankündigen");
            a("Reminders for friends' sessions", "Erinnerungen für Freunde-Sessions");
            // Session planned and Session cancelled end in a colon and space, so a title placed
            // after them stays separated. The German keeps Session as a loan word instead of
            // Sitzung.
            a("Session planned: ", "Session geplant: ");
            a("Session cancelled: ", "Session abgesagt: ");
            a("Pick a time in the future.", "Wähle eine Uhrzeit in der Zukunft.");
            // The limit of 10 is written into both strings as plain text with no placeholder, so a
            // different limit needs new wording on both sides.
            a("You can plan up to 10 sessions.", "Du kannst bis zu 10 Sessions planen.");
            a("Planned session", "Geplante Session");
            a("Your session starts soon", "Deine Session beginnt bald");
            a("Create your lobby so your friends can join.", "Erstelle deine Lobby, damit deine Freunde beitreten können.");
            a("Session starts soon", "Session beginnt bald");
            a("Session started", "Session hat begonnen");
            // Join is passed again with the same German as its first occurrence, so the repeat
            // does not change the result for this key.
            a("Join", "Beitreten");
            a("Later", "Später");
            a("Turn \"Planned sessions\" on in the Features tab first.", "Schalte zuerst \"Geplante Sessions\" im Reiter Funktionen ein.");
            a("No planned sessions - plan one in the menu (Social tab).", "Keine geplanten Sessions - plane eine im Menü (Reiter Sozial).");
            a("Sizes", "Größen");
            a("Notes and cards", "Hinweise und Karten");
            a("Chat text", "Chat-Schrift");
            a("Chat window", "Chatfenster");
            a("game size", "Spielgröße");
            // Reset appears a second time with the same German as its first occurrence.
            a("Reset", "Zurücksetzen");
            a("Drag the small grip at the top-right corner of the chat window to make it bigger or smaller.", "Zieh am kleinen Griff oben rechts am Chatfenster, um es größer oder kleiner zu machen.");
            a("Export / import settings", "Einstellungen exportieren / importieren");
            // Webhook links and the mailbox are named as left out of the export in both languages.
            // The German keeps the loan words Setup and Webhook.
            a("All TogetherPlus settings as one code or file - to share your setup or take it to another PC. Webhook links and the mailbox are left out.", "Alle TogetherPlus-Einstellungen als ein Code oder eine Datei - um dein Setup zu teilen oder auf einen anderen PC mitzunehmen. Webhook-Links und das Postfach werden ausgelassen.");
            a("Copy settings code", "Einstellungscode kopieren");
            a("Import from clipboard", "Aus Zwischenablage importieren");
            a("Save as file", "Als Datei speichern");
            a("Load file", "Datei laden");
            a("Open folder", "Ordner öffnen");
            // The quoted button name inside the sentence is given in German as it reads on the
            // button itself, Aus Zwischenablage importieren, from the pair just above.
            a("Settings code copied - paste it on the other PC with \"Import from clipboard\".", "Einstellungscode kopiert - füge ihn auf dem anderen PC mit \"Aus Zwischenablage importieren\" ein.");
            // Ends with a space, so a path placed after it reads "Einstellungen gespeichert unter
            // X".
            a("Settings saved to ", "Einstellungen gespeichert unter ");
            a("No file found: ", "Keine Datei gefunden: ");
            // Starts with a space, so it follows a number. For example, 42 plus this key reads "42
            // Einstellungen importiert."
            a(" settings imported.", " Einstellungen importiert.");
            // Starts with a space and ends with a closing parenthesis that closes a bracket opened
            // by other text, so the German keeps the parenthesis at the end. For example, 3 plus
            // this reads "3 unbekannte ausgelassen)".
            a(" unknown left out)", " unbekannte ausgelassen)");
            a("That is no TogetherPlus settings code.", "Das ist kein TogetherPlus-Einstellungscode.");
            a("Enable Friends Mailbox?", "Postfach für Freunde aktivieren?");
            a("Enable", "Aktivieren");
            a("Disable", "Deaktivieren");
            a("Privacy policy", "Datenschutz");
            // A long consent text whose German mirrors the English clause by clause. It is
            // followed by three list items for the kinds of data, which keep the same order as the
            // English.
            a("To deliver messages, friend requests and invites to friends who are offline and to back up your friend list, TogetherPlus can securely send the following information to our server (mailbox.example) and store it there for a short time:", "Damit Nachrichten, Freundschaftsanfragen und Einladungen auch Freunde erreichen, die gerade offline sind, und deine Freundesliste gesichert werden kann, kann TogetherPlus folgende Daten sicher an unseren Server (mailbox.example) senden und dort vorübergehend speichern:");
            a("Your Steam ID and username.", "Deine Steam-ID und deinen Benutzernamen.");
            a("Your friends' Steam IDs.", "Die Steam-IDs deiner Freunde.");
            a("Nicknames, birthdays, groups and blocked players (backup of your friend list).", "Spitznamen, Geburtstage, Gruppen und blockierte Spieler (Sicherung deiner Freundesliste).");
            a("Messages, friend requests and invites for friends who are offline.", "Nachrichten, Freundschaftsanfragen und Einladungen für Freunde, die offline sind.");
            // The 30-day period and the menu path Friends window → Settings keep the arrow, with
            // the path given as the German window names (Freunde-Fenster → Einstellungen).
            a("Data is stored for a maximum of 30 days after your last use and can be deleted earlier. You can disable this feature at any time (Friends window → Settings).", "Die Daten werden höchstens 30 Tage nach deiner letzten Nutzung gespeichert und können früher gelöscht werden. Du kannst die Funktion jederzeit deaktivieren (Freunde-Fenster → Einstellungen).");
            a("Without it, friends still work while you are both online - messages then wait on your PC.", "Ohne Postfach funktionieren Freunde weiter, solange ihr beide online seid - Nachrichten warten dann auf deinem PC.");
            a("waiting for your answer", "wartet auf deine Antwort");
            a("Turn the mailbox on…", "Postfach einschalten…");
            a("Delete my data on the server", "Meine Daten auf dem Server löschen");
            // Repeats the 30 days and the list of stored data in short form. The German keeps the
            // server name unchanged and "nur mit deinem Ja" for the yes given at the consent
            // question.
            a("Stored on mailbox.example: your Steam ID and name, your friends' Steam IDs, the backup and waiting messages - only with your yes, deleted 30 days after your last use.", "Gespeichert auf mailbox.example: deine Steam-ID und dein Name, die Steam-IDs deiner Freunde, die Sicherung und wartende Nachrichten - nur mit deinem Ja, gelöscht 30 Tage nach deiner letzten Nutzung.");
            a("Your data on the TogetherPlus server was deleted. The mailbox is off now.", "Deine Daten auf dem TogetherPlus-Server wurden gelöscht. Das Postfach ist jetzt aus.");
            a("The server could not be reached - nothing was deleted. Please try again later.", "Der Server war nicht erreichbar - es wurde nichts gelöscht. Bitte versuch es später noch einmal.");
            a("Steam is not ready yet - try again in a moment.", "Steam ist noch nicht bereit - versuch es gleich noch einmal.");
            a("The restore needs the mailbox - please answer the question first.", "Die Wiederherstellung braucht das Postfach - bitte beantworte zuerst die Frage.");
            // Ends in a colon and space, and the embedded \n line break is kept in the German. A
            // second, otherwise identical key follows that ends with an opening <b> tag, so the
            // two are separate pairs.
            a("The changelog of this version could not be loaded.\nYou find every change on the website: ", "Das Changelog dieser Version konnte nicht geladen werden.\nAlle Änderungen findest du auf der Website: ");
            a("Support TogetherPlus on Ko-fi", "TogetherPlus auf Ko-fi unterstützen");
            a("Donate", "Spenden");
            // The quoted question is given in its German wording (Postfach für Freunde
            // aktivieren?), matching the Enable Friends Mailbox? pair above.
            a("Only after you said yes to \"Enable Friends Mailbox?\". Messages, requests and answers for friends who are offline are kept in the TogetherPlus mailbox (mailbox.example) until they come online. Also needed for friend codes. Off: messages wait on your PC instead.", "Erst nach deinem Ja zu \"Postfach für Freunde aktivieren?\". Nachrichten, Anfragen und Antworten für Freunde, die offline sind, bleiben im TogetherPlus-Postfach (mailbox.example), bis sie online kommen. Auch für Freundescodes nötig. Aus: Nachrichten warten stattdessen auf deinem PC.");
            a("Got it", "Verstanden");
            a("Key", "Taste");
            a("Keys", "Tasten");
            a("Menu", "Menü");
            a("Player", "Spieler");
            a("You", "Du");
            a("Someone", "Jemand");
            a("Profile", "Profil");
            a("Status", "Status");
            a("Volume", "Lautstärke");
            a("Website", "Website");
            a("Changelog", "Changelog");
            a("Full changelog", "Komplettes Changelog");
            a("What's new", "Neuigkeiten");
            // Ends with a space, so a version string placed after it stays separated ("Neu in
            // TogetherPlus " followed by the version).
            a("What's new in TogetherPlus ", "Neu in TogetherPlus ");
            // Same text as the earlier changelog message, but it ends by opening a <b> tag. The
            // German keeps that tag at the very end, so whatever follows is bold until a matching
            // </b> closes it.
            a("The changelog of this version could not be loaded.\nYou find every change on the website: <b>", "Das Changelog dieser Version konnte nicht geladen werden.\nAlle Änderungen findest du auf der Website: <b>");
            a("TogetherPlus keys", "TogetherPlus-Tasten");
            a("Shortcuts", "Tastenkürzel");
            a("No keys set.", "Keine Tasten belegt.");
            // Starts with a space so it can follow a key name. For example, F1 plus this reads "F1
            // blendet diese Liste wieder aus."
            a(" hides this list again. Change keys in the menu: Settings.", " blendet diese Liste wieder aus. Tasten änderst du im Menü: Einstellungen.");
            a("Open the menu", "Menü öffnen");
            a("Open the in-game menu.", "Das Menü im Spiel öffnen.");
            a("Opens the TogetherPlus website.", "Öffnet die TogetherPlus-Website.");
            a("Opens the support Discord.", "Öffnet den Support-Discord.");
            a("Website: ", "Website: ");
            a("Support Discord: ", "Support-Discord: ");
            a("Opening link in your browser.", "Link wird im Browser geöffnet.");
            a("Link copied.", "Link kopiert.");
            a("Esc closes", "Esc schließt");
            a("Esc: back to normal", "Esc: zurück zu normal");
            a(" or Esc: back to normal", " oder Esc: zurück zu normal");
            a(" or Esc exits.", " oder Esc beendet.");
            // Tab is the key name and is not translated.
            a("Chat commands (Tab completes them while you type)", "Chat-Befehle (Tab vervollständigt sie beim Tippen)");
            a("With TogetherPlus", "Mit TogetherPlus");
            a("Chat without the mod", "Chat ohne Mod");
            a("Name tag (everybody)", "Namensschild (alle)");
            a("Off", "Aus");
            // Auto appears a second time with the same German Auto.
            a("Auto", "Auto");
            a("Classic", "Klassisch");
            a("Halloween", "Halloween");
            a("Spring", "Frühling");
            a("Summer", "Sommer");
            a("Autumn", "Herbst");
            a("Winter", "Winter");
            // Morning becomes Morgen, the same word as the capitalised Tomorrow's German Morgen
            // above. The English keys differ, so they stay separate pairs.
            a("Morning", "Morgen");
            a("Evening", "Abend");
            a("Night", "Nacht");
            a("Middle", "Mitte");
            a("Top", "Oben");
            a("Left", "Links");
            // Key names use German keyboard labels (Strg for Ctrl, Bild auf and Bild ab for Page
            // Up and Page Down), with the side word placed after the key as German keyboards label
            // it.
            a("Left Ctrl", "Strg links");
            a("Left Shift", "Shift links");
            a("Page Up", "Bild auf");
            a("Page Down", "Bild ab");
            a("Profiles: ", "Profile: ");
            // Opening-quote fragments like this one are completed by closing fragments such as the
            // saved, loaded and deleted keys below. Joined around a profile name X, they read
            // Profil "X" gespeichert.
            a("Profile \"", "Profil \"");
            a("No profile called \"", "Kein Profil namens \"");
            a("Give the profile a name.", "Gib dem Profil einen Namen.");
            // The command /profile save is left in English because it must be typed as is. Only
            // the argument hint becomes <Name>.
            a("No profiles yet. /profile save <name>", "Noch keine Profile. /profile save <Name>");
            a("Could not save the profile: ", "Profil konnte nicht gespeichert werden: ");
            a("Save and switch between sets of settings (e.g. host mode / relaxed).", "Einstellungs-Sets speichern und wechseln (z. B. Host-Modus / entspannt).");
            a("\" saved.", "\" gespeichert.");
            // Ends with an opening parenthesis that is closed by a count and the settings fragment
            // that follows. For example, Profil "X" geladen (12 Einstellungen).
            a("\" loaded (", "\" geladen (");
            a("\" deleted.", "\" gelöscht.");
            a("\" not found.", "\" nicht gefunden.");
            a(" settings", " Einstellungen");
            // Opens a colour tag that this string does not close, so the closing tag comes from
            // whatever is appended. The hex colour is copied unchanged.
            a("<color=#f28b82>Invalid value for ", "<color=#f28b82>Ungültiger Wert für ");
            a("<color=#f28b82>Invalid value:</color> ", "<color=#f28b82>Ungültiger Wert:</color> ");
            a("Could not create the report: ", "Bericht konnte nicht erstellt werden: ");
            a("Report saved: ", "Bericht gespeichert: ");
            // The folder name BepInEx is kept, and the note that no secrets are included is
            // repeated in the German.
            a("Writes a bug report file (settings + log, no secrets) into the BepInEx folder.", "Schreibt eine Fehlerbericht-Datei (Einstellungen + Log, keine Geheimnisse) in den BepInEx-Ordner.");
            a(" - send me this file.", " - schick mir diese Datei.");
            a("A new TogetherPlus version is available: ", "Eine neue TogetherPlus-Version ist verfügbar: ");
            a("A newer BepInExPack is available: ", "Ein neueres BepInExPack ist verfügbar: ");
            // Starts with a closing parenthesis that ends a version bracket opened by the text
            // before it. The name r2modman is kept as is.
            a("). Update it in r2modman.", "). Aktualisiere es in r2modman.");
            // Starts with a period that ends the sentence before it, and the German keeps that
            // period at the front.
            a(". (Optional - only update if your mods work with it.)", ". (Optional - nur aktualisieren, wenn deine Mods damit laufen.)");
            a("Overlays", "Overlays");
            a("Notices", "Hinweise");
            a("Notes and pop-ups", "Hinweise und Pop-ups");
            a("Updates", "Updates");
            a("Core", "Kern");
            a("Logs", "Protokolle");
            a("Welcome back.", "Willkommen zurück.");
            a("Back online.", "Wieder online.");
            a("Players (", "Spieler (");
            a("Player not found.", "Spieler nicht gefunden.");
            // The colon-and-space variant is a separate key from the one that ends with a period,
            // so a name can follow it.
            a("Player not found: ", "Spieler nicht gefunden: ");
            a("Player \"", "Spieler \"");
            a("Player is not loaded.", "Spieler ist nicht geladen.");
            a("That player is not in the lobby any more.", "Dieser Spieler ist nicht mehr in der Lobby.");
            a("That player is too far away / not loaded yet.", "Dieser Spieler ist zu weit weg / noch nicht geladen.");
            // These suffixes start with two spaces, kept in the German so they stay indented after
            // a player name. Rich-text colours are copied unchanged.
            a("  (unknown)", "  (unbekannt)");
            a("  <color=#c9bfae>(you)</color>", "  <color=#c9bfae>(du)</color>");
            // muted becomes gemutet, a German form of the English verb that is used in all the
            // mute messages below.
            a("  <color=#e08a7a>(muted)</color>", "  <color=#e08a7a>(gemutet)</color>");
            a("   <color=#e08a7a>History: ", "   <color=#e08a7a>Verlauf: ");
            // clean becomes sauber, the German counterpart for an empty history.
            a("   History: clean", "   Verlauf: sauber");
            a("Host", "Host");
            a("Helper", "Helfer");
            a("Mod", "Mod");
            // Regular becomes Normal, the German label for a player without a role.
            a("Regular", "Normal");
            a("Roles", "Rollen");
            a("No roles.", "Keine Rollen.");
            a("role removed", "Rolle entfernt");
            a("Moderation is off.", "Moderation ist aus.");
            a("Mute request sent to the host.", "Mute-Anfrage an den Host gesendet.");
            a("Unmute request sent to the host.", "Entmute-Anfrage an den Host gesendet.");
            // The German starts with a hyphen instead of a space, so the preceding word forms a
            // compound. For example, Kick followed by this reads "Kick-Anfrage an den Host
            // gesendet."
            a(" request sent to the host.", "-Anfrage an den Host gesendet.");
            a("Nobody is muted.", "Niemand ist gemutet.");
            a(" (permanent)", " (dauerhaft)");
            // Surrounding spaces are kept. Joined between two names A and B it reads "A wurde
            // gemutet von B".
            a(" was muted by ", " wurde gemutet von ");
            a(" was unmuted by ", " wurde entmutet von ");
            // Starts with a space and ends the sentence, so it follows text that ends in a verb or
            // name.
            a(" by the host.", " vom Host.");
            a("You are muted - your messages are not delivered.", "Du bist gemutet - deine Nachrichten werden nicht zugestellt.");
            a("You were muted", "Du wurdest gemutet");
            a("You were muted.", "Du wurdest gemutet.");
            // German puts the verb at the end, so whatever is appended after "Du darfst nicht "
            // has to supply it. For example, "Du darfst nicht kicken".
            a("You are not allowed to ", "Du darfst nicht ");
            // The German moves the object behind a colon ("Du darfst nicht muten: "), so an
            // appended name X reads "Du darfst nicht muten: X" instead of taking the object
            // position.
            a("You are not allowed to mute ", "Du darfst nicht muten: ");
            a("You are not allowed to unmute.", "Du darfst nicht entmuten.");
            a("Only the host can change the rules.", "Nur der Host kann die Regeln ändern.");
            a("Only the host can give roles.", "Nur der Host kann Rollen vergeben.");
            a("Only the host can lock the global chat.", "Nur der Host kann den globalen Chat sperren.");
            a("Only the host can see the ban list.", "Nur der Host kann die Bannliste sehen.");
            a("Only the host can set the lobby announcement.", "Nur der Host kann die Lobby-Ankündigung setzen.");
            a("Only the host can set the lobby info.", "Nur der Host kann die Lobby-Info setzen.");
            a("Only the host can unban.", "Nur der Host kann entbannen.");
            a("The ban list is empty.", "Die Bannliste ist leer.");
            a(" was removed from the ban list.", " wurde von der Bannliste entfernt.");
            a("Nobody with that name or ID is on the ban list.", "Niemand mit diesem Namen oder dieser ID steht auf der Bannliste.");
            a("Global chat is locked - use the local chat.", "Der globale Chat ist gesperrt - nutze den lokalen Chat.");
            a("Global chat is locked by the host - use the local chat.", "Der globale Chat ist vom Host gesperrt - nutze den lokalen Chat.");
            a("Global chat is open again.", "Der globale Chat ist wieder offen.");
            // Ends with a space, and the following key that starts with locked supplies the rest.
            // Joined, they read "Globaler Chat gesperrt - alle (mit Mod) müssen den lokalen Chat
            // nutzen."
            a("Global chat ", "Globaler Chat ");
            a("The host locked the global chat. Everybody has to use the local chat.", "Der Host hat den globalen Chat gesperrt. Alle müssen den lokalen Chat nutzen.");
            a("locked - everybody (with the mod) has to use the local chat.", "gesperrt - alle (mit Mod) müssen den lokalen Chat nutzen.");
            // The colour tag stays as in the English. The German reorders the words so that
            // GESPERRT, still in capitals, comes last.
            a("<color=#e08a7a>LOCKED by the host</color>", "<color=#e08a7a>vom Host GESPERRT</color>");
            // The [Host] prefix is kept untranslated at the start of these announcements, since
            // Host is the same word in German.
            a("[Host] The global chat is locked. Please use the local chat.", "[Host] Der globale Chat ist gesperrt. Bitte nutze den lokalen Chat.");
            a("[Host] The global chat is now locked. Please use the local chat.", "[Host] Der globale Chat ist jetzt gesperrt. Bitte nutze den lokalen Chat.");
            a("[Host] The global chat is now unlocked. You can use the global chat again.", "[Host] Der globale Chat ist jetzt entsperrt. Du kannst ihn wieder nutzen.");
            a("The host changed the rules.", "Der Host hat die Regeln geändert.");
            a("Rules saved", "Regeln gespeichert");
            a("There are no rules set", "Es sind keine Regeln festgelegt");
            a("<color=#f6c177>Lobby rules</color>", "<color=#f6c177>Lobby-Regeln</color>");
            a("[Rules]", "[Regeln]");
            a(" (menu, tab Rules).", " (Menü, Reiter Regeln).");
            // The [TP] prefix and colour tags are copied unchanged, and only the message text is
            // translated. The second line adds "nur für dich" for the only-for-you note.
            a("<color=#ff3b3b>[TP] This message was deleted</color>", "<color=#ff3b3b>[TP] Diese Nachricht wurde gelöscht</color>");
            a("<color=#9a8a80>[TP] Message hidden (only for you)</color>", "<color=#9a8a80>[TP] Nachricht ausgeblendet (nur für dich)</color>");
            a("this is your own line", "das ist deine eigene Zeile");
            a("ask the host", "frag den Host");
            a("do it myself", "selbst machen");
            // A sample history line with fixed counts and a fixed timestamp. The German keeps
            // every number and the timestamp as they are, but moves each count in front of its
            // verb ("1x gekickt").
            a("kicked 1x, banned 1x, muted 3x (last 2026-10-12 16:30)", "1x gekickt, 1x gebannt, 3x gemutet (zuletzt 2026-10-12 16:30)");
            // The argument 'ban' stays in English inside quotes because it is typed as a command
            // argument. The German explains it as adding the player to the game's ban list.
            a("Kick a player from the lobby (host, or Mod role through the host). 'ban' also adds them to the game's ban list (host, or roles with the ban permission).", "Einen Spieler aus der Lobby kicken (Host oder Mod-Rolle über den Host). 'ban' setzt ihn zusätzlich auf die Bannliste des Spiels (Host oder Rollen mit Bann-Recht).");
            a("Ban a player (host, or a role with the ban permission) and remember the reason.", "Einen Spieler bannen (Host oder Rolle mit Bann-Recht) und den Grund merken.");
            a("Mute a player's chat for everybody who runs the mod (host, Helper and Mod roles).", "Den Chat eines Spielers für alle mit Mod stummschalten (Host, Helfer und Mod).");
            a("Remove a mute.", "Ein Mute aufheben.");
            a("List muted players.", "Gemutete Spieler auflisten.");
            a("List players in this lobby.", "Spieler dieser Lobby auflisten.");
            a("Host: list the banned players with the reason.", "Host: gebannte Spieler mit Grund auflisten.");
            a("Host: remove a player from the ban list.", "Host: einen Spieler von der Bannliste nehmen.");
            // The role names Helper and Mod become Helfer and Mod, matching the pairs for Helper
            // and Mod above.
            a("Host only: give players a role that may mute (Helper) or mute + kick (Mod).", "Nur Host: Spielern eine Rolle geben, die muten (Helfer) oder muten + kicken (Mod) darf.");
            a("Host only: only the host may write in the global chat, everybody else must use the local chat.", "Nur Host: nur der Host darf im globalen Chat schreiben, alle anderen müssen den lokalen Chat nutzen.");
            a("Show the lobby rules the host has set.", "Die Lobby-Regeln des Hosts anzeigen.");
            a("Status cleared.", "Status gelöscht.");
            a("Status: ", "Status: ");
            a("Your status:", "Dein Status:");
            a("Name reset.", "Name zurückgesetzt.");
            a("Name tag: ", "Namensschild: ");
            a("Name gradient: ", "Namensverlauf: ");
            a("Away", "Abwesend");
            a("Busy", "Beschäftigt");
            a(" (do not disturb)", " (nicht stören)");
            a("AFK timer: ", "AFK-Timer: ");
            a("BRB timer: ", "BRB-Timer: ");
            a("Auto AFK after ", "Auto-AFK nach ");
            a("Auto BRB after ", "Auto-BRB nach ");
            a("Minutes of inactivity before AFK (0 = off).", "Minuten Inaktivität bis AFK (0 = aus).");
            a("Minutes of inactivity before BRB (0 = off).", "Minuten Inaktivität bis BRB (0 = aus).");
            // The quoted status 'Away' is given as 'Abwesend' and 'Busy' as 'Beschäftigt' below,
            // matching the Away and Busy pairs.
            a("Toggle AFK (shows 'Away' to everyone).", "AFK umschalten (zeigt allen 'Abwesend').");
            a("Toggle BRB (shows 'Busy' to everyone).", "BRB umschalten (zeigt allen 'Beschäftigt').");
            // The bracketed rule (empty clears) and (empty resets) tell how an empty value is
            // treated. The German keeps each as its own clause in parentheses.
            a("Set a custom status text next to your name (empty clears).", "Eigenen Statustext neben deinem Namen setzen (leer löscht ihn).");
            a("Change the name shown on your name tag (empty resets).", "Den Namen auf deinem Namensschild ändern (leer setzt zurück).");
            a("Rainbow-style colour gradient on your name tag.", "Regenbogen-Farbverlauf auf deinem Namensschild.");
            a("Show my own name tag above my head (only on my screen)", "Mein eigenes Namensschild über meinem Kopf zeigen (nur auf meinem Bildschirm)");
            a("Start colour", "Startfarbe");
            a("End colour", "Endfarbe");
            a("Name colour", "Namensfarbe");
            a("Name colour  ✓", "Namensfarbe  ✓");
            // The example hex values are typed input, so they stay identical in both strings. Only
            // e.g. becomes z. B.
            a("Hex, e.g. 8FD3FF", "Hex, z. B. 8FD3FF");
            a("Hex, e.g. FF8FB1", "Hex, z. B. FF8FB1");
            // The bracketed words are translated (Uhrzeit, Status) while the pipe separator
            // between them is kept.
            a("[time] | [status]", "[Uhrzeit] | [Status]");
            a("Do not disturb: ", "Nicht stören: ");
            a("Do not disturb  ·  ", "Nicht stören  ·  ");
            a("Do not disturb: no sounds and no pop-ups, \"DND\" as status.", "Nicht stören: keine Sounds und keine Pop-ups, \"DND\" als Status.");
            // Opens with the [TP] tag and ends with a space before a number of minutes, which the
            // next key completes. For example, 30 plus " Min. /dnd off beendet es." gives a full
            // sentence, with the command left in English.
            a("<color=#c58af9>[TP]</color> Do not disturb is on for ", "<color=#c58af9>[TP]</color> Nicht stören ist an für ");
            a(" min. /dnd off ends it.", " Min. /dnd off beendet es.");
            a("<color=#c58af9>[TP]</color> Do not disturb is off.", "<color=#c58af9>[TP]</color> Nicht stören ist aus.");
            a("<color=#c58af9>[TP]</color> Do not disturb has ended.", "<color=#c58af9>[TP]</color> Nicht stören ist beendet.");
            a("Turn \"Do not disturb\" on in the Features tab first.", "Schalte zuerst \"Nicht stören\" im Reiter Funktionen ein.");
            // These time suffixes start with a space and follow a number. min becomes Min., and
            // for example 5 plus " Min. her" reads "5 Min. her".
            a(" min (end)", " Min. (beenden)");
            a(" min left)", " Min. übrig)");
            a(" min ago", " Min. her");
            a(" h ago", " Std. her");
            // The plural days is given in the dative, so 3 plus this reads "3 Tagen her". The
            // plain day and days keys further down use Tag and Tage instead.
            a(" days ago", " Tagen her");
            a("just now", "gerade eben");
            a("Mentions", "Erwähnungen");
            a("Mention alerts: ", "Erwähnungs-Hinweise: ");
            a("Alert when someone writes your name.", "Hinweis, wenn jemand deinen Namen schreibt.");
            a("Hidden words", "Versteckte Wörter");
            a("Hide chat messages that contain a word.", "Chatnachrichten mit einem bestimmten Wort ausblenden.");
            // Both separators, a new line or a comma, are named in the German too, so the
            // description matches either way of entering words.
            a("One word per line (or separated by commas). Chat messages containing one of them are not shown to you.", "Ein Wort pro Zeile (oder mit Kommas getrennt). Chatnachrichten mit einem davon werden dir nicht angezeigt.");
            a("Filter cleared.", "Filter geleert.");
            a("Filter: \"", "Filter: \"");
            a("Filtered: ", "Gefiltert: ");
            // The command /filter add stays in English and only the argument hint becomes <Wort>.
            a("No filtered words. /filter add <word>", "Keine gefilterten Wörter. /filter add <Wort>");
            // The :emoji: code syntax is kept with its colons, because codes are typed exactly as
            // written.
            a("Lists the :emoji: codes you can type in chat.", "Listet die :emoji:-Codes, die du im Chat tippen kannst.");
            // Three typing forms for one person, several named people and a count. For example, 4
            // plus " Leute schreiben" reads "4 Leute schreiben". Each keeps its leading space.
            a(" is typing", " schreibt");
            a(" are typing", " schreiben");
            a(" people are typing", " Leute schreiben");
            a("Private message to one player (both need TogetherPlus).", "Private Nachricht an einen Spieler (beide brauchen TogetherPlus).");
            a("Answer the last private message.", "Auf die letzte private Nachricht antworten.");
            a("Nobody has sent you a private message yet.", "Dir hat noch niemand eine private Nachricht geschickt.");
            // The commands /msg and /r stay in English, and only the argument hints <Spieler> and
            // <Text> are translated.
            a("Private messages: /msg <player> <text>, answer with /r <text>.", "Private Nachrichten: /msg <Spieler> <Text>, antworten mit /r <Text>.");
            a("  <color=#9aa0a6>(/r to answer)</color>", "  <color=#9aa0a6>(/r zum Antworten)</color>");
            a("Announcement", "Ankündigung");
            a("Announcement removed.", "Ankündigung entfernt.");
            a("Announcement set.", "Ankündigung gesetzt.");
            a("Announcement: ", "Ankündigung: ");
            a("No announcement. /announce <text>", "Keine Ankündigung. /announce <Text>");
            a("The host has not set an announcement.", "Der Host hat keine Ankündigung gesetzt.");
            a("Lobby announcement", "Lobby-Ankündigung");
            a("Host: announcement banner at the top for everybody (chat line for players without the mod).", "Host: Ankündigungsbanner oben für alle (Chatzeile für Spieler ohne Mod).");
            // The example emoji code :fire: is kept unchanged in the German, since it is typed
            // literally.
            a("A banner at the top of the screen for everybody with the mod (emoji as pictures); players without the mod get it as a chat line, emoji as codes like :fire:.", "Ein Banner oben am Bildschirm für alle mit Mod (Emoji als Bilder); Spieler ohne Mod bekommen es als Chatzeile, Emoji als Codes wie :fire:.");
            a("Turn \"Messages\" on in the Features tab first.", "Schalte zuerst \"Nachrichten\" im Reiter Funktionen ein.");
            a("Messages", "Nachrichten");
            a("Friends: ", "Freunde: ");
            a("Friends  ·  ", "Freunde  ·  ");
            a("Friend added: ", "Freund hinzugefügt: ");
            a("Friend removed: ", "Freund entfernt: ");
            a("Friend request", "Freundschaftsanfrage");
            a("Friend requests", "Freundschaftsanfragen");
            a("Friend request sent to ", "Freundschaftsanfrage gesendet an ");
            a("Friend request sent (", "Freundschaftsanfrage gesendet (");
            // The key name F10 is kept. The German tells the reader to answer in the friends
            // window (Freunde-Fenster) in the informal you form.
            a(" sent you a friend request. Answer in the friends window (F10).", " hat dir eine Freundschaftsanfrage geschickt. Antworte im Freunde-Fenster (F10).");
            a(" accepted your friend request.", " hat deine Freundschaftsanfrage angenommen.");
            a(" declined your friend request.", " hat deine Freundschaftsanfrage abgelehnt.");
            a(" wants to be your friend.", " möchte dein Freund sein.");
            // Starts with two spaces and a grey colour tag, copied unchanged so the status lines
            // up after a name.
            a("  <color=#9a8f90>wants to be your friend</color>", "  <color=#9a8f90>möchte dein Freund sein</color>");
            a("  <color=#9a8f90>request sent, waiting</color>", "  <color=#9a8f90>Anfrage gesendet, wartet</color>");
            a(" is already your friend.", " ist schon dein Freund.");
            a("This player is already your friend.", "Dieser Spieler ist schon dein Freund.");
            a(" does not take friend requests at the moment.", " nimmt gerade keine Freundschaftsanfragen an.");
            a(" are friends now.", " seid jetzt Freunde.");
            // You and is completed by a name and then the key just above. German needs the plural
            // verb seid for a subject that includes Du, so X here gives "Du und X seid jetzt
            // Freunde."
            a("You and ", "Du und ");
            a(" was removed from your friends.", " wurde aus deinen Freunden entfernt.");
            // Starts with a closing quote, so it follows an opening quote and a name written
            // before it.
            a("\" is not in your friend list.", "\" ist nicht in deiner Freundesliste.");
            // The German uses "dieser Person" so the sentence needs no gendered pronoun for the
            // blocked player.
            a(" is blocked: no requests, messages or invites from them any more.", " ist blockiert: keine Anfragen, Nachrichten oder Einladungen mehr von dieser Person.");
            a("Blocked players", "Blockierte Spieler");
            a("Favorites", "Favoriten");
            a("Favorite added: ", "Favorit hinzugefügt: ");
            a("Favorite removed: ", "Favorit entfernt: ");
            // The commands /fav add and /friend add stay in English, with the argument hints
            // translated.
            a("No favorites yet. /fav add <player>", "Noch keine Favoriten. /fav add <Spieler>");
            a("Teleport favorites.", "Zu Favoriten teleportieren.");
            a("No friends yet. /friend add <name>", "Noch keine Freunde. /friend add <Name>");
            a("No friends yet. Add them with \"Add friend\" in the Players tab or with a friend code.", "Noch keine Freunde. Füge sie mit \"Freund hinzufügen\" im Reiter Spieler oder per Freundescode hinzu.");
            a("Manage the friend list used for join/leave alerts.", "Die Freundesliste für Beitritts-/Verlassen-Hinweise verwalten.");
            a(" is online", " ist online");
            a(" is offline.", " ist offline.");
            a(" online", " online");
            a(" online</color>", " online</color>");
            a("online - in your lobby", "online - in deiner Lobby");
            a("online - main menu", "online - Hauptmenü");
            // Ends with a space and a lobby name follows. The German keeps "online - in " with the
            // same spacing.
            a("online - in ", "online - in ");
            a(" - last online ", " - zuletzt online ");
            a("not reachable", "nicht erreichbar");
            a("not friends", "keine Freunde");
            a("not met in a lobby yet", "noch nicht in einer Lobby getroffen");
            a("last met ", "zuletzt getroffen ");
            a("Friends since ", "Freunde seit ");
            a("that is you", "das bist du");
            // their lobby becomes ihre Lobby. German ihre fits both a plural and a feminine owner.
            a("their lobby", "ihre Lobby");
            a("a lobby", "eine Lobby");
            a("Nickname", "Spitzname");
            // The German changes the structure to " lädt ein: ", so text placed between two names
            // A and B reads "A lädt ein: B".
            a(" invites ", " lädt ein: ");
            a("Invitation sent to ", "Einladung gesendet an ");
            a("Invitation sent to the group \"", "Einladung gesendet an die Gruppe \"");
            a("Invite a friend to your lobby.", "Einen Freund in deine Lobby einladen.");
            a("Invite the group to my lobby", "Die Gruppe in meine Lobby einladen");
            a("Lobby invite", "Lobby-Einladung");
            a("Ask to join", "Beitritt anfragen");
            a("Joining is not possible right now.", "Beitreten ist gerade nicht möglich.");
            a("You are already in this lobby.", "Du bist schon in dieser Lobby.");
            a("You are not in a lobby.", "Du bist in keiner Lobby.");
            // Starts by closing a colour tag opened before the name. The German keeps the </color>
            // at the front.
            a("</color> is hosting a lobby - join via the Steam friends list.", "</color> hostet eine Lobby - tritt über die Steam-Freundesliste bei.");
            a("Pop-up for lobby invites", "Pop-up bei Lobby-Einladungen");
            a("Pop-up for requests", "Pop-up bei Anfragen");
            a("Accept friend requests", "Freundschaftsanfragen annehmen");
            a("Note when a friend comes online", "Hinweis, wenn ein Freund online kommt");
            a("... only for favourites", "... nur bei Favoriten");
            a("Read receipts", "Lesebestätigungen");
            // The double check mark and colour tag are kept. Only read becomes gelesen.
            a("  <color=#4f9a5b>✓✓ read</color>", "  <color=#4f9a5b>✓✓ gelesen</color>");
            a("  <color=#c58af9>(waiting)</color>", "  <color=#c58af9>(wartet)</color>");
            // Closes a parenthesis and a colour tag that were opened before it, so the German
            // keeps both at the end.
            a(" waiting)</color>", " wartend)</color>");
            a(" new</b></color>", " neu</b></color>");
            a("Message to a friend in another lobby (also when they are offline).", "Nachricht an einen Freund in einer anderen Lobby (auch wenn er offline ist).");
            a("  <color=#9aa0a6>(answer in the friends window - F10 - or /fmsg)</color>", "  <color=#9aa0a6>(antworte im Freunde-Fenster - F10 - oder mit /fmsg)</color>");
            a("  <color=#9aa0a6>(offline - delivered when you are both online)</color>", "  <color=#9aa0a6>(offline - wird zugestellt, wenn ihr beide online seid)</color>");
            // Opens a grey colour tag and a parenthesis that later fragments close. The German
            // keeps the comma and space at the end so the next part continues the sentence.
            a("  <color=#9aa0a6>(offline - in the mailbox, ", "  <color=#9aa0a6>(offline - im Postfach, ");
            a("  <color=#9aa0a6>(offline - ", "  <color=#9aa0a6>(offline - ");
            // The pronoun sie refers to the message (Nachricht, feminine). It is kept in both the
            // bracketed form and the full-sentence form below.
            a(" gets it on the next start)</color>", " bekommt sie beim nächsten Start)</color>");
            a(" gets it on the next start.", " bekommt sie beim nächsten Start.");
            // Starts with a space after a name and closes both the parenthesis and the colour tag
            // opened earlier. The German refers to the player as die Person to avoid a gendered
            // pronoun.
            a(" has not been seen with TogetherPlus yet - the message only arrives if they run the mod.)</color>", " wurde noch nicht mit TogetherPlus gesehen - die Nachricht kommt nur an, wenn die Person den Mod nutzt.)</color>");
            // The German moves the verb wartet into this fragment, so the next fragment's German
            // starts with "auf deinem PC". Joined after a name X they read "X hat das Postfach
            // noch nicht genutzt, daher wartet die Nachricht auf deinem PC, bis ihr beide online
            // seid)", which means the two fragments have to be edited together.
            a(" has not used the mailbox yet, so the message", " hat das Postfach noch nicht genutzt, daher wartet die Nachricht");
            a(" waits on your PC until you are both online)</color>", " auf deinem PC, bis ihr beide online seid)</color>");
            a("mailbox not reachable, the message", "Postfach nicht erreichbar, die Nachricht");
            a("Offline: the message goes to the mailbox, ", "Offline: die Nachricht geht ins Postfach, ");
            a("Offline: the message waits on your PC and is delivered as soon as you are both online.", "Offline: die Nachricht wartet auf deinem PC und wird zugestellt, sobald ihr beide online seid.");
            a("Members who are offline and not your friends do not get the message.", "Mitglieder, die offline und nicht deine Freunde sind, bekommen die Nachricht nicht.");
            // [From becomes [Von, and the colour tag is kept. The next key starts with > and
            // carries only the tail of an opening tag whose attributes come from text before it.
            a("<color=#7fc7a4>[From ", "<color=#7fc7a4>[Von ");
            a(">[From ", ">[Von ");
            a("Group", "Gruppe");
            a("Group chats", "Gruppenchats");
            a("Groups: ", "Gruppen: ");
            a("Create group", "Gruppe erstellen");
            a("New group", "Neue Gruppe");
            a("Pick at least one friend for the group.", "Wähle mindestens einen Freund für die Gruppe.");
            a(" left the group.", " hat die Gruppe verlassen.");
            a("the group \"", "die Gruppe \"");
            // German needs the verb before the group name, so the name follows a colon and an
            // opening quote. The matching closing quote comes from text appended after the name.
            a(" added you to the group \"", " hat dich zur Gruppe hinzugefügt: \"");
            a("<color=#7fc7a4>[Friends]</color> You were removed from the group \"", "<color=#7fc7a4>[Freunde]</color> Du wurdest aus der Gruppe entfernt: \"");
            a("Chat with several friends at once, also across lobbies.", "Mit mehreren Freunden gleichzeitig chatten, auch über Lobbys hinweg.");
            a("Birthday", "Geburtstag");
            a("Birthday notes", "Geburtstags-Hinweise");
            // The example date 24.12 is typed input with day first, so it is kept the same in both
            // languages.
            a("Enter the birthday like 24.12", "Geburtstag eingeben, z. B. 24.12");
            a("  <color=#e08a2e><b>Birthday today!</b></color>", "  <color=#e08a2e><b>Heute Geburtstag!</b></color>");
            // Opens a colour tag that is left open for a number of days and a closing part that
            // come after it.
            a("  <color=#c9a067>birthday in ", "  <color=#c9a067>Geburtstag in ");
            // English uses a possessive; German uses a verb phrase instead. A name X plus this
            // reads "X hat Geburtstag!"
            a("'s birthday!", " hat Geburtstag!");
            a("<color=#f6c177>[Friends]</color> Today is ", "<color=#f6c177>[Freunde]</color> Heute hat ");
            a(" is online - say happy birthday in the friends window (F10).", " ist online - gratuliere im Freunde-Fenster (F10).");
            // Singular and plural day suffixes with a leading space. For example, 1 plus " Tag"
            // and 5 plus " Tage".
            a(" day", " Tag");
            a(" days", " Tage");
            a("Add by code", "Per Code hinzufügen");
            // The example friend code is kept exactly as written, since it shows the format to
            // type.
            a("Enter a friend code like TP-7F3K2Q.", "Gib einen Freundescode wie TP-7F3K2Q ein.");
            a("Your friend code:", "Dein Freundescode:");
            // With the trailing space a code can follow. The key without a space, just above, is a
            // separate label.
            a("Your friend code: ", "Dein Freundescode: ");
            a("Friend code copied.", "Freundescode kopiert.");
            a("That is your own code.", "Das ist dein eigener Code.");
            a("Nobody has the code ", "Niemand hat den Code ");
            a("unknown code", "unbekannter Code");
            a("The code could not be read.", "Der Code konnte nicht gelesen werden.");
            a("New code", "Neuer Code");
            // The waiting time of one hour appears in both strings. The short form too many tries
            // that follows is a separate key.
            a("Too many tries, wait an hour.", "Zu viele Versuche, warte eine Stunde.");
            a("too many tries", "zu viele Versuche");
            // Ends with "it is " / "es ist ", so a mailbox state word placed after it finishes the
            // sentence.
            a("Friend codes need the mailbox (friends window: Mailbox), it is ", "Freundescodes brauchen das Postfach (Freunde-Fenster: Postfach), es ist ");
            // Opens a parenthesis after mailbox: that is closed by text appended later.
            a("Your friend code is not there yet (mailbox: ", "Dein Freundescode ist noch nicht da (Postfach: ");
            a("Shows your friend code, or sends a friend request to a code.", "Zeigt deinen Freundescode oder schickt eine Freundschaftsanfrage an einen Code.");
            a("Share your code so others can add you without meeting in a lobby. Your status is shown in your friends' lists.", "Teile deinen Code, damit andere dich hinzufügen können, ohne euch in einer Lobby zu treffen. Dein Status wird in den Listen deiner Freunde angezeigt.");
            a("Mailbox for offline messages", "Postfach für Offline-Nachrichten");
            a("Mailbox and backup", "Postfach und Sicherung");
            a("Turn the mailbox on first.", "Schalte zuerst das Postfach ein.");
            a("  <color=#9a8f90>(mailbox ", "  <color=#9a8f90>(Postfach ");
            a("The request could not be sent (", "Die Anfrage konnte nicht gesendet werden (");
            a("Back up my friend list", "Meine Freundesliste sichern");
            a("Back up now", "Jetzt sichern");
            a("last backup ", "letzte Sicherung ");
            a("no backup", "keine Sicherung");
            a("not backed up yet", "noch nicht gesichert");
            a("<color=#9a8f90>comes with the first backup</color>", "<color=#9a8f90>kommt mit der ersten Sicherung</color>");
            // The restore code goes between this key and the next. Joined, they read "...
            // Wiederherstellungscode: CODE - bewahre ihn auf, ...", with ihn referring to the code
            // (Code, masculine).
            a("<color=#7fc7a4>[Friends]</color> Your friend list is backed up. Restore code: ", "<color=#7fc7a4>[Freunde]</color> Deine Freundesliste ist gesichert. Wiederherstellungscode: ");
            a(" - keep it, it brings your friends back after a new install (friends window, F10).", " - bewahre ihn auf, er holt deine Freunde nach einer Neuinstallation zurück (Freunde-Fenster, F10).");
            a("Restore code:", "Wiederherstellungscode:");
            a("Restore code copied - keep it somewhere safe.", "Wiederherstellungscode kopiert - bewahre ihn sicher auf.");
            a("Keep the restore code: with it a new install gets your friends, nicknames, birthdays, groups and blocked players back.", "Bewahre den Wiederherstellungscode auf: Damit bekommt eine Neuinstallation deine Freunde, Spitznamen, Geburtstage, Gruppen und blockierten Spieler zurück.");
            a("Get your friends back", "Hol deine Freunde zurück");
            // The example code format is kept unchanged, so the German shows the same groups of
            // letters separated by hyphens.
            a("Enter your restore code (like ABCD-EFGH-JKLM-NPQR).", "Gib deinen Wiederherstellungscode ein (z. B. ABCD-EFGH-JKLM-NPQR).");
            a("That restore code is wrong.", "Dieser Wiederherstellungscode ist falsch.");
            a("wrong code", "falscher Code");
            a("Restore failed (", "Wiederherstellung fehlgeschlagen (");
            a("Friend list restored: ", "Freundesliste wiederhergestellt: ");
            a(" friends added.", " Freunde hinzugefügt.");
            a("There is no backup for your Steam account.", "Für deinen Steam-Account gibt es keine Sicherung.");
            a("The backup needs the mailbox (it is ", "Die Sicherung braucht das Postfach (es ist ");
            // The key file name stays unchanged in the German because it names a real file on
            // disk.
            a("This install is new for the mailbox (togetherplus-mailbox.key is missing). Enter your restore code to get your friend list back - then the mailbox works again.", "Diese Installation ist neu für das Postfach (togetherplus-mailbox.key fehlt). Gib deinen Wiederherstellungscode ein, um deine Freundesliste zurückzubekommen - dann funktioniert das Postfach wieder.");
            a("this install is new - restore with your restore code", "diese Installation ist neu - stelle mit deinem Wiederherstellungscode wieder her");
            a("no requests at the moment", "gerade keine Anfragen");
            a("Turn \"Friends\" on in the Features tab first.", "Schalte zuerst \"Freunde\" im Reiter Funktionen ein.");
            a("Turn \"Friends\" on in the Features tab.", "Schalte \"Freunde\" im Reiter Funktionen ein.");
            a("Search lobby by name", "Lobby nach Namen suchen");
            // German puts the name after the phrase, so an appended name X reads "Verbindung nicht
            // gefunden von X".
            a("Could not find the connection of ", "Verbindung nicht gefunden von ");
            a("Lobby", "Lobby");
            a("Lobby info: ", "Lobby-Info: ");
            // Keeps the two spaces and check mark between label and symbol.
            a("Lobby info  ✓", "Lobby-Info  ✓");
            a("Lobby info cleared.", "Lobby-Info gelöscht.");
            a("No lobby info set.", "Keine Lobby-Info gesetzt.");
            // Two lobby-info saved messages with different second sentences. They are separate
            // keys, so each needs its own pair.
            a("Lobby info saved - it is attached when you create the lobby.", "Lobby-Info gespeichert - sie wird beim Erstellen der Lobby angehängt.");
            a("Lobby info saved. New players will see it.", "Lobby-Info gespeichert. Neue Spieler sehen sie.");
            a("Lobby description: rules, how long it stays open ... Host sets it; new players see it in the chat.", "Lobby-Beschreibung: Regeln, wie lange sie offen ist ... Der Host setzt sie; neue Spieler sehen sie im Chat.");
            a("Players with TogetherPlus see this before they join your lobby. It is set when the lobby is created.", "Spieler mit TogetherPlus sehen das, bevor sie deiner Lobby beitreten. Es wird beim Erstellen der Lobby gesetzt.");
            a("Post the lobby info in the chat when someone joins", "Lobby-Info im Chat posten, wenn jemand beitritt");
            a("Before you join", "Bevor du beitrittst");
            a("Opening hours", "Öffnungszeiten");
            // Example texts for input fields. The German gives German examples with the same
            // structure, including "Englisch oder Deutsch" for the language example.
            a("e.g. be kind, no spam, English or German", "z. B. sei nett, kein Spam, Englisch oder Deutsch");
            a("e.g. cozy study lobby, voice chat optional", "z. B. gemütliche Lern-Lobby, Voice-Chat optional");
            // The example opening hours stay as 19:00 - 23:00 in 24-hour form.
            a("e.g. every evening 19:00 - 23:00", "z. B. jeden Abend 19:00 - 23:00");
            a("My cozy lobby", "Meine gemütliche Lobby");
            // session name becomes Sitzungsnamen here, while other session texts keep the loan
            // word Session.
            a("Colours the session name. Everybody sees it in the lobby list, also players without the mod.", "Färbt den Sitzungsnamen. Alle sehen ihn in der Lobbyliste, auch Spieler ohne Mod.");
            a("Shared with everyone in this lobby", "Mit allen in dieser Lobby geteilt");
            a("Shared to-do list for everyone with the mod.", "Gemeinsame To-Do-Liste für alle mit Mod.");
            a("Lobby To-Do", "Lobby-To-Do");
            // Keeps the two spaces and the down-arrow symbol after the label.
            a("Lobby To-Do  ▾", "Lobby-To-Do  ▾");
            a("Lobby To-Do List", "Lobby-To-Do-Liste");
            a("+ Add New Task", "+ Neue Aufgabe");
            a("New task", "Neue Aufgabe");
            a("Nothing to do yet.", "Noch nichts zu tun.");
            a("To-do list is empty. /todo add <text>", "Die To-Do-Liste ist leer. /todo add <Text>");
            // Ends with a space before the new maximum. For example, 16 appended reads "... geht
            // jetzt bis 16".
            a("The Players field in Create Game now goes up to ", "Das Spielerfeld unter Spiel erstellen geht jetzt bis ");
            a("Highest value of the Players field in the Create Game screen.", "Höchster Wert des Spielerfelds im Bildschirm Spiel erstellen.");
            a("player joined", "Spieler beigetreten");
            a("left the area", "hat den Bereich verlassen");
            a("Teleport: ", "Teleport: ");
            // Opens a <b> tag before the name, so the bold text ends only where a later </b>
            // closes it.
            a("Teleported to <b>", "Teleportiert zu <b>");
            a("Teleport next to a player.", "Neben einen Spieler teleportieren.");
            a("Back at your previous position.", "Zurück an deiner vorherigen Position.");
            a("Nothing to go back to.", "Es gibt keine Position zum Zurückgehen.");
            a("Go back to where you were before the last teleport.", "Dorthin zurück, wo du vor dem letzten Teleport warst.");
            a("Freecam", "Freecam");
            a("Toggle the free camera.", "Die freie Kamera umschalten.");
            a("Freecam: WASD move, Q / E down / up, Shift fast, right mouse look. ", "Freecam: WASD bewegen, Q / E runter / hoch, Shift schnell, rechte Maustaste umsehen. ");
            a("WASD move   Q / E down / up   Shift fast   hold right mouse: look   scroll: speed", "WASD bewegen   Q / E runter / hoch   Shift schnell   rechte Maus halten: umsehen   scrollen: Tempo");
            a("Spectating", "Zuschauen");
            // The German turns Spectating into "Du schaust zu: " and keeps the opening <b> for the
            // name. The next key starts with </b> and keeps the /cam me command in English.
            a("Spectating <b>", "Du schaust zu: <b>");
            a("</b>. /cam me to stop.", "</b>. /cam me beendet es.");
            // Starts by closing the bold name and opens a parenthesis that later text closes.
            // showing becomes zeigt.
            a("</b>   (showing: ", "</b>   (zeigt: ");
            a("Spectator camera ended.", "Zuschauerkamera beendet.");
            a("Spectated player left - camera back to normal.", "Beobachteter Spieler ist gegangen - Kamera wieder normal.");
            a("Spectator camera that follows a player. 'me' or 'off' stops it.", "Zuschauerkamera, die einem Spieler folgt. 'me' oder 'off' beendet sie.");
            a("Camera back to normal.", "Kamera wieder normal.");
            a("No main camera found.", "Keine Hauptkamera gefunden.");
            a("Look through your character's eyes (toggle).", "Durch die Augen deiner Figur schauen (umschalten).");
            a("First person is switched off.", "Ego-Ansicht ist ausgeschaltet.");
            // Starts with a colon and space so it follows a key name. For example, F5 plus this
            // reads "F5: zurück zur Third-Person-Ansicht".
            a(": back to third person", ": zurück zur Third-Person-Ansicht");
            a("Screenshot", "Screenshot");
            a("Screenshot mode is switched off.", "Der Screenshot-Modus ist ausgeschaltet.");
            a(": show the interface again", ": Oberfläche wieder zeigen");
            a("Hide / show the game UI and all mod overlays for clean screenshots.", "Spiel-UI und alle Mod-Overlays für saubere Screenshots aus- / einblenden.");
            a("Your character is not ready.", "Deine Figur ist noch nicht bereit.");
            a("Your character was not found.", "Deine Figur wurde nicht gefunden.");
            a("Not in a world right now.", "Gerade in keiner Welt.");
            a("AFK fishing", "AFK-Angeln");
            a(" AFK fishing stopped.", " AFK-Angeln gestoppt.");
            a("AFK fishing stopped.", "AFK-Angeln gestoppt.");
            // German puts the verb before the key name, so the English "when you press " becomes
            // "wenn du drückst: " and a key name X follows the colon.
            a("AFK fishing started. It stops when your bait is gone or when you press ", "AFK-Angeln gestartet. Es stoppt, wenn dein Köder weg ist oder wenn du drückst: ");
            a("AFK fishing: repeats your last cast and plays the mini game until your bait is used up.", "AFK-Angeln: wiederholt deinen letzten Wurf und spielt das Minispiel, bis dein Köder aufgebraucht ist.");
            a("Cast once by hand where you want to fish, then start AFK fishing. It repeats that cast.", "Wirf einmal per Hand dort aus, wo du angeln willst, dann starte AFK-Angeln. Es wiederholt diesen Wurf.");
            a("Take out your fishing rod first (your fishing key), cast once by hand, then start AFK fishing.", "Nimm zuerst deine Angel heraus (deine Angel-Taste), wirf einmal per Hand aus und starte dann AFK-Angeln.");
            a("Fishing rod put away, AFK fishing stopped.", "Angel weggelegt, AFK-Angeln gestoppt.");
            a("Nothing bit for a long time, AFK fishing stopped.", "Lange hat nichts angebissen, AFK-Angeln gestoppt.");
            a("The mini game got stuck, AFK fishing stopped.", "Das Minispiel hing fest, AFK-Angeln gestoppt.");
            a("You left the fishing spot, AFK fishing stopped.", "Du hast den Angelplatz verlassen, AFK-Angeln gestoppt.");
            a("Your bait is used up, AFK fishing finished.", "Dein Köder ist aufgebraucht, AFK-Angeln beendet.");
            a("You have no bait left. Buy bait first.", "Du hast keinen Köder mehr. Kauf zuerst Köder.");
            a("The cast did not start (is your mouse over a menu?).", "Der Wurf ist nicht gestartet (ist deine Maus über einem Menü?).");
            a("The cast spot is not water. Cast once by hand at the water.", "Der Wurfplatz ist kein Wasser. Wirf einmal per Hand ins Wasser.");
            a("The cast was interrupted.", "Der Wurf wurde unterbrochen.");
            a("The Fishing feature is switched off.", "Die Funktion Angeln ist ausgeschaltet.");
            // Becomes "Gefangen: ". The next key is the same word with a leading space, for use in
            // the middle of a line.
            a("Caught ", "Gefangen: ");
            a(" Caught: ", " Gefangen: ");
            // Keeps the spaces and bullet around Bait, so a count appended after "Köder " lines up
            // the same way.
            a("   •   Bait ", "   •   Köder ");
            a("The Camp feature is switched off.", "Die Funktion Camp ist ausgeschaltet.");
            a("Campfire lit.", "Lagerfeuer angezündet.");
            a("Your camp is gone.", "Dein Camp ist weg.");
            // Opens a parenthesis that the next two keys close after a count. items becomes Teile.
            a("Your camp was rebuilt (", "Dein Camp wurde wieder aufgebaut (");
            a(" items).", " Teile).");
            // The command /camp set stays in English and ends with a space, so an argument can be
            // appended.
            a(" items). Place it anywhere with /camp set ", " Teile). Stell es überall mit /camp set ");
            a("Build a camp: campfire, street lamps, tents, log seats or a whole set. ", "Baue ein Camp: Lagerfeuer, Straßenlaternen, Zelte, Baumstamm-Sitze oder ein ganzes Set. ");
            a("That camp item does not exist any more.", "Dieses Camp-Teil gibt es nicht mehr.");
            // The radii of 30 m, 6 m and 25 m are written into both strings as plain text, so
            // changing a distance needs new wording on both sides.
            a("None of yours within 30 m.", "Nichts von dir im Umkreis von 30 m.");
            a("Nothing of yours within 6 m.", "Nichts von dir im Umkreis von 6 m.");
            a("Nothing of yours within 25 m to save.", "Nichts von dir im Umkreis von 25 m zum Speichern.");
            a("Nothing within 6 m.", "Nichts im Umkreis von 6 m.");
            a("No flat ground there.", "Dort ist kein ebener Boden.");
            a("Too close to another one.", "Zu nah an einem anderen.");
            // Opens a parenthesis that the next key closes after a number. For example, 5 joined
            // reads "Limit erreicht (5). Nutze /camp remove."
            a("Limit reached (", "Limit erreicht (");
            a("). Use /camp remove.", "). Nutze /camp remove.");
            a("No custom set with that name.", "Kein eigenes Set mit diesem Namen.");
            a("No set called \"", "Kein Set namens \"");
            a("Set \"", "Set \"");
            a("Set deleted.", "Set gelöscht.");
            a("Sets: ", "Sets: ");
            // The last fragment in this group starts with a closing quote and keeps /camp sets in
            // English.
            a("That name belongs to a built-in set.", "Dieser Name gehört zu einem eingebauten Set.");
            a("\". /camp sets lists them.", "\". /camp sets listet sie.");
            a("Could not save sets: ", "Sets konnten nicht gespeichert werden: ");
            a("\" saved (", "\" gespeichert (");
            a("\" added.", "\" hinzugefügt.");
            a("\" removed.", "\" entfernt.");
            // Ends with a space, so an on or off word can follow.
            a("Fire music ", "Feuermusik ");
            a("log seat", "Baumstamm-Sitz");
            a("Removed (it stays gone).", "Entfernt (bleibt weg).");
            a("Removed pumpkins and snowmen are back.", "Entfernte Kürbisse und Schneemänner sind zurück.");
            a("Bring removed random ones back", "Entfernte zufällige zurückholen");
            // The 6 m radius here matches the radius in the nothing-within messages above.
            a("Remove nearest also works on the random ones (within 6 m); they stay gone.", "Nächstes entfernen klappt auch bei den zufälligen (im Umkreis von 6 m); sie bleiben weg.");
            a("No snowmen or pumpkins found in that ", "Keine Schneemänner oder Kürbisse gefunden in diesem ");
            // The export file name stays unchanged because it is the name of a real file.
            a(" items to TogetherPlus-decor-export.json (and copied).", " Teile in TogetherPlus-decor-export.json (und kopiert).");
            a(" items. They stay as your layout.", " Teile. Sie bleiben als dein Layout.");
            a("Imported ", "Importiert: ");
            a("Saved ", "Gespeichert: ");
            a("Import failed: ", "Import fehlgeschlagen: ");
            a("Export failed: ", "Export fehlgeschlagen: ");
            a(" skipped (limit, no ground or too close)", " übersprungen (Limit, kein Boden oder zu nah)");
            a(" placed.", " platziert.");
            // The 45° angle is kept in the German.
            a("Turn nearest 45°", "Nächstes 45° drehen");
            // The command /xmastree remove stays in English inside the parentheses.
            a("Christmas tree placed. It shows in winter. (/xmastree remove to delete it)", "Weihnachtsbaum platziert. Er erscheint im Winter. (/xmastree remove entfernt ihn)");
            a("Christmas tree removed.", "Weihnachtsbaum entfernt.");
            a("Winter: put the Christmas tree in front of you (host's spot is shared with everyone).", "Winter: den Weihnachtsbaum vor dich stellen (der Platz des Hosts wird mit allen geteilt).");
            a("Season: ", "Jahreszeit: ");
            a("Season set to ", "Jahreszeit gesetzt auf: ");
            a("The host set the season: ", "Der Host hat die Jahreszeit gesetzt: ");
            a("Seasonal look, only on your own screen.", "Jahreszeiten-Look, nur auf deinem Bildschirm.");
            // The accepted values off, auto, spring, summer, autumn and winter stay in English in
            // the German hint, because they are typed as command arguments.
            a("Unknown season. Use: off, auto, spring, summer, autumn, winter.", "Unbekannte Jahreszeit. Nutze: off, auto, spring, summer, autumn, winter.");
            a("Time of day: ", "Tageszeit: ");
            a("Time of day set to ", "Tageszeit gesetzt auf: ");
            a("The host set the time of day: ", "Der Host hat die Tageszeit gesetzt: ");
            a("Morning / evening / night look, only on your own screen.", "Morgen- / Abend- / Nacht-Look, nur auf deinem Bildschirm.");
            // The time-of-day values off, auto, morning, evening and night stay in English for the
            // same reason, typed arguments.
            a("Unknown. Use: off, auto, morning, evening, night.", "Unbekannt. Nutze: off, auto, morning, evening, night.");
            a("The host set the weather: ", "Der Host hat das Wetter gesetzt: ");
            a("Makes a snow angel on a meadow (winter).", "Macht einen Schneeengel auf einer Wiese (Winter).");
            a("Snow angels need the winter season.", "Schneeengel brauchen den Winter.");
            a("Snow angels only work on a meadow.", "Schneeengel gehen nur auf einer Wiese.");
            a("grass only", "nur Gras");
            // The quoted log text "Pumpkin surface" stays in English in the German, since it names
            // an entry to search for in the log.
            a("Pumpkins, flowers and snowmen are never placed on ground whose terrain layer / material name contains one of these words (comma separated). The names found are written to the BepInEx log (\"Pumpkin surface\").", "Kürbisse, Blumen und Schneemänner werden nie auf Boden gesetzt, dessen Terrain-Layer- / Materialname eines dieser Wörter enthält (mit Kommas getrennt). Gefundene Namen stehen im BepInEx-Log (\"Pumpkin surface\").");
            // From here to Beach, single nouns for decor parts and surfaces get German nouns. Sand
            // and Standard read the same in both languages.
            a("Pumpkin", "Kürbis");
            a("Snowman", "Schneemann");
            a("Tree", "Baum");
            a("Trunk", "Stamm");
            a("Branches", "Äste");
            a("Baubles", "Kugeln");
            a("Garland", "Girlande");
            a("Presents", "Geschenke");
            a("Star", "Stern");
            a("Candle", "Kerze");
            a("Fairy", "Lichterkette");
            a("Flame", "Flamme");
            a("Flames", "Flammen");
            a("Glow", "Leuchten");
            a("Smoke", "Rauch");
            a("Sparks", "Funken");
            a("Light", "Licht");
            a("Lights", "Lichter");
            a("Lamps", "Lampen");
            a("Glass", "Glas");
            a("Face", "Gesicht");
            a("Outer", "Außen");
            a("Solid", "Fest");
            a("Snow", "Schnee");
            a("Sand", "Sand");
            a("Beach", "Strand");
            a("Standard", "Standard");
            // Sensible becomes Sinnvoll, the German sense of reasonable rather than the false
            // friend sensibel.
            a("Sensible", "Sinnvoll");
            a("Drawing", "Zeichnen");
            a("Wiping the board...", "Tafel wird gewischt...");
            a("Step up to a board first.", "Geh zuerst an eine Tafel.");
            a("clear board", "Tafel leeren");
            // Opens a parenthesis that the next key closes after a number of characters. The
            // command /outfit paste is left in English.
            a("Outfit code copied to the clipboard (", "Outfit-Code in die Zwischenablage kopiert (");
            a(" characters). Others paste it with /outfit paste.", " Zeichen). Andere fügen ihn mit /outfit paste ein.");
            // The prefix TP1: is kept exactly, since it is the start of the code text itself.
            a("That is not an outfit code (it starts with TP1:).", "Das ist kein Outfit-Code (er beginnt mit TP1:).");
            a(" is worn again.", " wird wieder getragen.");
            // Keeps the red colour tag around the German Nicht übernommen. The list of items
            // follows after the colon.
            a("<color=#f28b82>Not applied</color> - not unlocked yet: ", "<color=#f28b82>Nicht übernommen</color> - noch nicht freigeschaltet: ");
            a(" could not be applied", " konnte nicht übernommen werden");
            // The count of 10 styles is written as plain text in both strings.
            a("Outfit code to copy/paste (only unlocked clothes are applied). The wardrobe has 10 styles.", "Outfit-Code zum Kopieren/Einfügen (nur freigeschaltete Kleidung wird übernommen). Die Garderobe hat 10 Styles.");
            a("Style ", "Style ");
            // The variant starting with "- " is a separate key from "Style ", and both keep the
            // loan word Style.
            a("- Style ", "- Style ");
            a("clipboard text.", "Text aus der Zwischenablage.");
            a(" (empty).", " (leer).");
            a(" (only on your screen).", " (nur auf deinem Bildschirm).");
            a(" and sent to everybody who runs the mod.", " und an alle mit Mod gesendet.");
            a("(hidden)", "(versteckt)");
            a("Show for everybody", "Für alle zeigen");
            a("Could not delete: ", "Löschen nicht möglich: ");
            a("<color=#7fc7a4>[Friends]</color> ", "<color=#7fc7a4>[Freunde]</color> ");
            a(" (now: ", " (jetzt: ");
            a("  (last: ", "  (zuletzt: ");
            a(" (you have ", " (du hast ");
            a("Search", "Suchen");
            a("Overview", "Übersicht");
            a("All settings", "Alle Einstellungen");
            a("Group", "Gruppe");
            a("Nothing found.", "Nichts gefunden.");
            a("Pick a group in the bar above or search for a setting - only that part is shown.", "Wähle oben in der Leiste eine Gruppe oder suche nach einer Einstellung - dann wird nur dieser Teil gezeigt.");
            a("Voice indicator", "Sprachchat-Anzeige");
            a("Shows who is talking in voice chat: a list at the top right and a sound bar above their heads.", "Zeigt, wer im Sprachchat redet: eine Liste oben rechts und ein Pegel über dem Kopf.");
            a("Study time", "Lernzeit");
            a("Counts the time you spend in focus mode: today, this week, streak and a ranking of the lobby (/study).", "Zählt deine Zeit im Fokus-Modus: heute, diese Woche, Serie und eine Rangliste der Lobby (/study).");
            a("Today", "Heute");
            a("This week", "Diese Woche");
            a("Streak", "Serie");
            a("Total", "Gesamt");
            a("Last 7 days", "Letzte 7 Tage");
            a("Today in this lobby (players with the mod)", "Heute in dieser Lobby (Spieler mit Mod)");
            a("Counts while you sit in focus mode (desk, bench ...). Also with /study.", "Zählt, während du im Fokus-Modus sitzt (Schreibtisch, Bank ...). Auch mit /study.");
            a("Your study time: today, this week, streak and the lobby ranking.", "Deine Lernzeit: heute, diese Woche, Serie und die Rangliste der Lobby.");
            a("Turn \"Study time\" on in the Features tab first.", "Schalte zuerst \"Lernzeit\" im Reiter Funktionen ein.");
            a("Save board", "Tafel speichern");
            // The arrow characters v and ^ after two spaces are kept, so the German labels show
            // the same arrows.
            a("Load board  v", "Tafel laden  v");
            a("Load board  ^", "Tafel laden  ^");
            // "click twice" is given as "zweimal klicken zum Laden". The follow-up key "Load?
            // Click again" becomes "Laden? Nochmal klicken".
            a("Saved boards (click twice to load)", "Gespeicherte Tafeln (zweimal klicken zum Laden)");
            a("Nothing saved yet.", "Noch nichts gespeichert.");
            a("Load? Click again", "Laden? Nochmal klicken");
            a("The board is empty, nothing to save.", "Die Tafel ist leer, nichts zu speichern.");
            a("Could not save the board: ", "Tafel konnte nicht gespeichert werden: ");
            a("Board saved: ", "Tafel gespeichert: ");
            a("No saved board called \"", "Keine gespeicherte Tafel namens \"");
            a("Could not load the board: ", "Tafel konnte nicht geladen werden: ");
            a("That file is not a saved board.", "Diese Datei ist keine gespeicherte Tafel.");
            a("Board loaded: ", "Tafel geladen: ");
            a("Board deleted: ", "Tafel gelöscht: ");
            a("Save the board you stand at, or paint a saved one back.", "Die Tafel, an der du stehst, speichern oder eine gespeicherte wieder aufmalen.");
            a("Usage: /board load <name>", "Verwendung: /board load <Name>");
            // The singular key includes the digit 1, while the plural key below has no number, so
            // a count is placed before the plural form.
            a("1 blocked player", "1 blockierter Spieler");
            a("blocked players", "blockierte Spieler");
            a("1 friend", "1 Freund");
            a("friends", "Freunde");
            a("Blocked by you: ", "Von dir blockiert: ");
            a("Your friends: ", "Deine Freunde: ");
            a("Who is here", "Wer ist hier");
            // Singular and plural keys both give Spieler, because the German noun is the same in
            // both numbers.
            a("player with TogetherPlus", "Spieler mit TogetherPlus");
            a("players with TogetherPlus", "Spieler mit TogetherPlus");
            a("without TogetherPlus", "ohne TogetherPlus");
            a("player in total", "Spieler insgesamt");
            a("players in total", "Spieler insgesamt");
            // Check stays as a loan word in Lobby-Check and in the lobby-check setting labels
            // below.
            a("Lobby check", "Lobby-Check");
            a("As host", "Als Host");
            a("For me", "Für mich");
            a("In the lobby list you see if someone from your block list or a friend is in a lobby - without joining. Only for lobbies whose host has TogetherPlus.", "In der Lobby-Liste siehst du, ob jemand von deiner Blockliste oder ein Freund in einer Lobby ist - ohne beizutreten. Nur bei Lobbys, deren Host TogetherPlus hat.");
            a("Share who is in my lobby (as private codes, no names)", "Teilen, wer in meiner Lobby ist (als private Codes, ohne Namen)");
            a("Also list names (only players who allow it)", "Auch Namen auflisten (nur von Spielern, die es erlauben)");
            a("Hosts may show my name in their lobby info", "Hosts dürfen meinen Namen in ihrer Lobby-Info zeigen");
            a("Leave me out of lobby checks completely", "Mich komplett aus Lobby-Checks herauslassen");
            a("Players without the mod are only counted, never named.", "Spieler ohne Mod werden nur gezählt, nie mit Namen gezeigt.");
            a("Teleport to", "Teleportieren zu");
            a("teleport", "teleportieren");
            a(" + scroll: next player", " + Mausrad: nächster Spieler");
            // Joined identifiers for the lobby-check options, labelled to match the longer option
            // texts just above.
            a("ShareLobbyCheck", "Lobby-Check teilen");
            a("ShowMemberNames", "Mitgliedernamen zeigen");
            a("ShowMyName", "Meinen Namen zeigen");
            a("HideFromLobbyChecks", "Aus Lobby-Checks heraushalten");
            a("Daily goal", "Tagesziel");
            a("no goal", "kein Ziel");
            a("Automatic answer", "Automatische Antwort");
            a("Automatic answer on", "Automatische Antwort an");
            a("While AFK / BRB", "Bei AFK / BRB");
            a("While do not disturb", "Bei Nicht stören");
            a("AFK / BRB text", "Text bei AFK / BRB");
            a("Do not disturb text", "Text bei Nicht stören");
            // The cap of one automatic answer per person every 10 minutes is written into both
            // strings.
            a("Answers private messages (/msg) and friend messages by itself while you are away. Every person gets it at most every 10 minutes.", "Beantwortet private Nachrichten (/msg) und Freundesnachrichten von selbst, während du weg bist. Jede Person bekommt sie höchstens alle 10 Minuten.");
            a("Right now you are here - nothing is sent.", "Gerade bist du da - es wird nichts gesendet.");
            // Ends with a space before a status word, and the next key starting with " - "
            // completes the sentence.
            a("Right now you are ", "Gerade bist du ");
            a(" - messages get the answer.", " - Nachrichten bekommen die Antwort.");
            a("AutoReply", "Automatische Antwort");
            a("AutoReplyWhenAfk", "Antwort bei AFK");
            a("AutoReplyWhenDnd", "Antwort bei Nicht stören");
            a("AutoReplyText", "Antworttext AFK");
            a("AutoReplyDndText", "Antworttext Nicht stören");
            // Ends with a space before a version. The next keys add " - du hast " and the closing
            // advice, so the version text sits between them.
            a("Someone in this lobby uses TogetherPlus ", "Jemand in dieser Lobby nutzt TogetherPlus ");
            a(" - you have ", " - du hast ");
            a(". Update in r2modman so every feature works with them.", ". Aktualisiere in r2modman, damit alle Funktionen zusammen klappen.");
            // The pieces around two version numbers, older and newest, are separate keys: " nutzt
            // ein älteres TogetherPlus (" then ", neueste " then the closing text. For example: "X
            // nutzt ein älteres TogetherPlus (V1, neueste V2) - manche Funktionen ...".
            a(" uses an older TogetherPlus (", " nutzt ein älteres TogetherPlus (");
            a(", newest ", ", neueste ");
            a(") - some features may not work for them.", ") - manche Funktionen klappen bei dieser Person evtl. nicht.");
            a("no TogetherPlus seen", "kein TogetherPlus gesehen");
            // The version number written in the text stays identical in the German.
            a("older than 1.4.5", "älter als 1.4.5");
            a("(old)", "(alt)");
            a("Friend activity", "Freunde-Aktivität");
            a("Congratulate", "Gratulieren");
            a("congratulated", "gratuliert");
            // The setting name ShareActivity in parentheses is given as its German label Aktivität
            // teilen, the same German as the ShareActivity pair below.
            a("Your friends see when you reach your daily goal, a streak or study hours (setting ShareActivity).", "Deine Freunde sehen, wenn du dein Tagesziel, eine Serie oder Lernstunden erreichst (Einstellung Aktivität teilen).");
            a("You do not share your own activity (setting ShareActivity).", "Du teilst deine eigene Aktivität nicht (Einstellung Aktivität teilen).");
            a("ShareActivity", "Aktivität teilen");
            a("ActivityNotes", "Hinweis bei Freunde-Aktivität");
            a("Discord lobby post", "Discord-Lobby-Post");
            a("Host: posts your lobby into a Discord channel (webhook) with the player count, and marks it closed when the lobby ends.", "Host: postet deine Lobby über einen Webhook in einen Discord-Kanal, mit Spielerzahl, und markiert sie als geschlossen, wenn die Lobby endet.");
            // The Discord menu path is given with German Discord labels and keeps the > separators
            // between steps.
            a("When you host, your lobby is posted into a Discord channel with the player count, and marked closed when it ends. In Discord: Channel settings > Integrations > Webhooks > New webhook > Copy URL.", "Wenn du hostest, wird deine Lobby mit Spielerzahl in einen Discord-Kanal gepostet und als geschlossen markiert, wenn sie endet. In Discord: Kanaleinstellungen > Integrationen > Webhooks > Neuer Webhook > URL kopieren.");
            a("Webhook", "Webhook");
            a("set", "gesetzt");
            a("not set", "nicht gesetzt");
            a("posted", "gepostet");
            a("closed", "geschlossen");
            a("closed (deleted)", "geschlossen (gelöscht)");
            a("Paste link", "Link einfügen");
            a("Test", "Test");
            a("Remove", "Entfernen");
            a("Extra line", "Zusatzzeile");
            a("Ping (optional)", "Ping (optional)");
            // @here and the role-mention syntax are kept as typed. Only the words inside the
            // brackets become Rollen-ID.
            a("Ping: @here, or a role as <@&role id>. Empty = no ping.", "Ping: @here oder eine Rolle als <@&Rollen-ID>. Leer = kein Ping.");
            a("Keep the player count up to date", "Spielerzahl aktuell halten");
            // The quoted 'closed' becomes 'geschlossen', matching the closed pair.
            a("Delete the post when the lobby ends (instead of 'closed')", "Post löschen, wenn die Lobby endet (statt 'geschlossen')");
            a("Webhook saved.", "Webhook gespeichert.");
            a("Copy the webhook link in Discord first.", "Kopiere zuerst den Webhook-Link in Discord.");
            a("That is not a Discord webhook link.", "Das ist kein Discord-Webhook-Link.");
            a("Test post sent to Discord.", "Testpost an Discord gesendet.");
            a("Discord did not accept the webhook (", "Discord hat den Webhook nicht angenommen (");
            a("WebhookUrl", "Webhook-Link");
            a("Mention", "Ping");
            // Note is passed again here as Zusatzzeile, the extra line of the Discord post, after
            // the earlier Note pair gave Notiz. Both reach the callback in this order.
            a("Note", "Zusatzzeile");
            a("UpdateCount", "Spielerzahl aktualisieren");
            a("DeleteOnClose", "Beim Schließen löschen");
            a("Everybody can enter their own webhook - it is only used while you are the host of a lobby.", "Jeder kann seinen eigenen Webhook eintragen - er wird nur genutzt, solange du Host einer Lobby bist.");
            a("In the post (the same info players see before they join)", "Im Post (dieselben Infos, die Spieler vor dem Beitreten sehen)");
            a("Also in the post: lobby name, players (live), host and since when it is open.", "Außerdem im Post: Lobbyname, Spieler (live), Host und seit wann sie offen ist.");
            a("Show who is in the lobby (names only of players who allow it)", "Zeigen, wer in der Lobby ist (Namen nur von Spielern, die es erlauben)");
            a("ShowWho", "Wer ist hier zeigen");
            a("Post language", "Sprache der Posts");
            a("Auto (mod)", "Auto (wie Mod)");
            a("When the lobby ends", "Wenn die Lobby endet");
            a("Delete the post", "Post löschen");
            a("Keep it as 'closed'", "Als 'geschlossen' behalten");
            a("The post disappears when your lobby ends.", "Der Post verschwindet, wenn deine Lobby endet.");
            a("The post stays, with who hosted and the date and time.", "Der Post bleibt stehen, mit Host, Datum und Uhrzeit.");
            a("Host ranking in the channel (week / month / all time)", "Host-Rangliste im Kanal (Woche / Monat / Gesamt)");
            a("Post / update ranking now", "Rangliste jetzt posten / aktualisieren");
            // The update threshold of 5 minutes is written into both strings.
            a("One ranking message for everybody who hosts with this webhook - it is updated after every lobby (5 minutes or longer). Needs the friends mailbox.", "Eine Ranglisten-Nachricht für alle, die mit diesem Webhook hosten - sie wird nach jeder Lobby (ab 5 Minuten) aktualisiert. Braucht das Freunde-Postfach.");
            a("The host ranking needs the friends mailbox (Friends feature, mailbox on).", "Die Host-Rangliste braucht das Freunde-Postfach (Funktion Freunde, Postfach an).");
            a("The ranking could not be loaded (", "Die Rangliste konnte nicht geladen werden (");
            a("Host ranking posted.", "Host-Rangliste gepostet.");
            a("Host ranking updated.", "Host-Rangliste aktualisiert.");
            a("PostLanguage", "Sprache der Posts");
            a("HostRanking", "Host-Rangliste");
            // RankingTarget and RankingWebhookUrl get German labels that the long descriptions
            // below reuse when they name these settings.
            a("RankingTarget", "Ziel der Rangliste");
            a("RankingWebhookUrl", "Ranglisten-Webhook");
            // Same and Other become Gleicher and Anderer, the masculine forms that fit Webhook.
            // The explanation below uses them as the option values.
            a("Same", "Gleicher");
            a("Other", "Anderer");
            a("Ranking goes to", "Rangliste geht an");
            a("The same webhook", "Gleicher Webhook");
            a("Another webhook", "Anderer Webhook");
            a("Ranking webhook", "Ranglisten-Webhook");
            a("E.g. a separate leaderboard channel. Lobby posts keep using the first webhook. The ranking counts per webhook: a new one starts at zero.", "Z. B. ein eigener Leaderboard-Kanal. Lobby-Posts nutzen weiter den ersten Webhook. Die Rangliste zählt pro Webhook: ein neuer beginnt bei null.");
            a("Paste the second webhook for the ranking first.", "Füge zuerst den zweiten Webhook für die Rangliste ein.");
            a("Where the host ranking goes: Same = the lobby webhook, Other = its own webhook (RankingWebhookUrl), e.g. a separate leaderboard channel.", "Wohin die Host-Rangliste geht: Gleicher = der Lobby-Webhook, Anderer = ein eigener Webhook (Ranglisten-Webhook), z. B. ein eigener Leaderboard-Kanal.");
            // The condition RankingTarget = Other is given with the German label and value, Ziel
            // der Rangliste = Anderer, from the pairs above.
            a("Second Discord webhook just for the host ranking (only used when RankingTarget = Other). Keep it secret.", "Zweiter Discord-Webhook nur für die Host-Rangliste (nur bei Ziel der Rangliste = Anderer). Geheim halten.");
            a("Hand over lobby", "Lobby übergeben");
            a("Lobby handover", "Lobby-Übergabe");
            a("Stay here", "Hierbleiben");
            a("Only the host can hand over the lobby.", "Nur der Host kann die Lobby übergeben.");
            a("That player does not have TogetherPlus - the lobby can only be handed to a player with the mod.", "Dieser Spieler hat kein TogetherPlus - die Lobby kann nur an Spieler mit Mod übergeben werden.");
            a("The handover needs the Friends feature (it tells everybody the new lobby).", "Die Übergabe braucht die Funktion Freunde (darüber erfahren alle die neue Lobby).");
            a("A handover is already running.", "Es läuft schon eine Übergabe.");
            a("Handover offered to ", "Übergabe angeboten an ");
            // The one-minute answer window appears in both strings inside the parenthesis.
            a(" - waiting for the answer (1 minute).", " - warte auf Antwort (1 Minute).");
            a(" wants to hand the lobby over to you. You become the host of a new lobby with the same settings, everybody with TogetherPlus moves along.", " möchte dir die Lobby übergeben. Du wirst Host einer neuen Lobby mit denselben Einstellungen, alle mit TogetherPlus ziehen mit um.");
            a(" declined the handover.", " hat die Übergabe abgelehnt.");
            a(" did not answer - no handover.", " hat nicht geantwortet - keine Übergabe.");
            a("Handover accepted - waiting for the host...", "Übergabe angenommen - warte auf den Host...");
            a("You are the new host - the new lobby is being made...", "Du bist der neue Host - die neue Lobby wird erstellt...");
            // Ends with a space before a name, and the next key starting with a period finishes
            // the sentence.
            a("The lobby moves to ", "Die Lobby zieht um zu ");
            a(". You join the new lobby by yourself in a moment.", ". Du trittst gleich automatisch der neuen Lobby bei.");
            // German puts the name last ("Trete der neuen Lobby bei von X"), so the name is
            // appended after von.
            a("Joining the new lobby of ", "Trete der neuen Lobby bei von ");
            a("The new lobby did not come - you stay here.", "Die neue Lobby kam nicht - du bleibst hier.");
            a("The new lobby could not be made. Create one in the menu as usual.", "Die neue Lobby konnte nicht erstellt werden. Erstelle eine wie gewohnt im Menü.");
            a("Your new lobby is open - everybody with TogetherPlus is on the way.", "Deine neue Lobby ist offen - alle mit TogetherPlus sind unterwegs.");
            a("Host: hand the lobby over to a player with TogetherPlus (a new lobby with the same settings, everybody with the mod moves along).", "Host: die Lobby an einen Spieler mit TogetherPlus übergeben (neue Lobby mit denselben Einstellungen, alle mit Mod ziehen mit).");
            // The command /handover stays in English and only <player> becomes <Spieler>.
            a("Usage: /handover <player>", "Verwendung: /handover <Spieler>");
            a("Usage: ", "Verwendung: ");
            a("Unknown feature. Try Tab.", "Unbekannte Funktion. Probier Tab.");
            a("Unknown or ambiguous setting.", "Unbekannte oder mehrdeutige Einstellung.");
            a("Switch a feature on or off.", "Eine Funktion an- oder ausschalten.");
            a("Show every feature and whether it is on.", "Jede Funktion zeigen und ob sie an ist.");
            a("Change any setting from the config file.", "Jede Einstellung aus der Config-Datei ändern.");
            a("Show the value of a setting.", "Den Wert einer Einstellung zeigen.");
            // The placeholders become <Einstellung> and <Wert>, and Tab stays as the key name.
            a("Usage: /set <setting> <value>  (Tab lists settings)", "Verwendung: /set <Einstellung> <Wert>  (Tab listet Einstellungen)");
            a("Replies & quotes", "Antworten & Zitieren");
            a("Answer a chat message: click the arrow at the end of the line. Players with the mod see the quoted message above your answer.", "Auf eine Chatnachricht antworten: Klick auf den Pfeil am Ende der Zeile. Spieler mit dem Mod sehen die zitierte Nachricht über deiner Antwort.");
            a("A small arrow at the end of every chat line to answer it.", "Ein kleiner Pfeil am Ende jeder Chatzeile, um darauf zu antworten.");
            a("Play the mention sound when somebody answers one of your messages.", "Den Erwähnungston spielen, wenn jemand auf eine deiner Nachrichten antwortet.");
            a("Reply to", "Antwort an");
            a("Advent calendar", "Adventskalender");
            a("Advent", "Advent");
            // The December timing and the list of door contents (stickers, board pictures, name
            // colours) appear in both strings.
            a("In December: a door a day with stickers, board pictures and name colours - new content every year.", "Im Dezember: jeden Tag ein Türchen mit Stickern, Tafelbildern und Namensfarben - jedes Jahr neue Inhalte.");
            a("A short note in December when a new door can be opened.", "Ein kurzer Hinweis im Dezember, wenn ein neues Türchen aufgeht.");
            a("Use this name colour", "Namensfarbe übernehmen");
            a("Open sticker folder", "Sticker-Ordner öffnen");
            a("Open picture folder", "Bilder-Ordner öffnen");
            a("Opens the Advent calendar (December).", "Öffnet den Adventskalender (Dezember).");
            a("Pictures (click twice to paint)", "Bilder (zweimal klicken zum Malen)");
            a("Paint? Click again", "Malen? Nochmal klicken");
            a("Put PNG / JPG files into the folder.", "Leg PNG- / JPG-Dateien in den Ordner.");
            // Restates that the extra colours show as white chalk to players without the mod,
            // consistent with the palette description at the top.
            a("Pictures on the board only use the game's chalk colours - then players without the mod see the picture in colour too (otherwise the extra colours are white chalk for them).", "Bilder auf der Tafel nur mit den Kreidefarben des Spiels malen - dann sehen auch Spieler ohne Mod das Bild in Farbe (sonst sind die Extrafarben für sie weiße Kreide).");
            // Names the folder BoardImages unchanged, since it is a folder name on disk.
            a("Save the board you stand at, paint a saved one back, or paint a picture from the BoardImages folder.", "Die Tafel speichern, an der du stehst, eine gespeicherte wieder malen oder ein Bild aus dem Ordner BoardImages malen.");
        }

        /// <summary>
        /// Like Fill, calls a once per pair in source order with nothing else. The keys are mostly
        /// joined identifiers, plus option values such as All, FriendsOnly, the four corners,
        /// Colour, Gradient, Rainbow and the two language names. Some keys also appear in Fill
        /// (ShowOthers, Classic, Brackets, Volume, Key, Colour, Favorites, Roles), and the two
        /// methods pass them independently. ShowOthers gets a different German text here than in
        /// Fill.
        /// </summary>
        public static void Settings(Action<string, string> a)
        {
            // AfkAfterMinutes and BrbAfterMinutes put the unit in the label (nach Minuten), so the
            // German says the value counts minutes.
            a("AfkAfterMinutes", "AFK nach Minuten");
            a("ReplyButton", "Antworten-Pfeil");
            a("ReplySound", "Ton bei Antworten");
            a("Reminder", "Erinnerung");
            a("ImageChalkOnly", "Bilder nur mit Kreidefarben");
            a("AfkKey", "AFK-Taste");
            a("AllowFriendRequests", "Freundschaftsanfragen erlauben");
            a("AngelKey", "Schneeengel-Taste");
            a("AnnounceInfo", "Lobby-Info posten");
            a("AnnounceLock", "Sperre ankündigen");
            a("AnnouncementInChat", "Ankündigung im Chat");
            a("AnswerRulesInChat", "Regeln im Chat beantworten");
            a("BackupFriendList", "Freundesliste sichern");
            a("BannedWords", "Gefilterte Wörter");
            a("Birds", "Vögel");
            a("BirdsVolume", "Vögel Lautstärke");
            a("BirthdayNotice", "Geburtstags-Hinweis");
            a("BrbAfterMinutes", "BRB nach Minuten");
            a("BroadcastToLobby", "An die Lobby senden");
            a("ChatDeleteButton", "Chat-Löschknopf");
            a("ChatNameForEveryone", "Chatname für alle");
            a("CheckBepInExPack", "BepInExPack prüfen");
            a("ClickableLinks", "Klickbare Links");
            // Clock24h becomes 24-Stunden-Uhr, spelling the 24h out in German.
            a("Clock24h", "24-Stunden-Uhr");
            a("ClockColorHex", "Uhrfarbe");
            a("ColourTint", "Farbton");
            a("CompactMode", "Kompaktmodus");
            a("ConfigLayout", "Config-Layout");
            a("CracklingSound", "Knistern");
            a("Crickets", "Grillen");
            a("CricketsVolume", "Grillen Lautstärke");
            a("CustomLayoutOnly", "Nur eigenes Layout");
            a("CustomStatus", "Eigener Status");
            a("DecorAvoidSurfaces", "Deko meidet Böden");
            a("DecorDensity", "Deko-Dichte");
            a("DecorOnlySurfaces", "Deko nur auf Böden");
            a("DefaultMuteMinutes", "Standard-Mutedauer");
            a("EmojiCodes", "Emoji-Codes");
            a("ExtraMentionNames", "Weitere Erwähnungsnamen");
            a("ExtraWords", "Weitere Wörter");
            // EyeAdjust becomes Augenhöhe (eye height), a concrete German term rather than a
            // literal adjust.
            a("EyeAdjust", "Augenhöhe");
            a("Favorites", "Favoriten");
            a("FireMusic", "Feuermusik");
            a("FlowerPatches", "Blumenfelder");
            a("Flowers", "Blumen");
            a("FocusHintRange", "Fokus-Hinweis Reichweite");
            a("FollowHostSeason", "Jahreszeit des Hosts");
            a("Footprints", "Fußspuren");
            a("ForceLocalChat", "Lokalen Chat erzwingen");
            a("FreecamKey", "Freecam-Taste");
            a("FreecamLookSensitivity", "Freecam Blick-Empfindlichkeit");
            a("FreecamSpeed", "Freecam-Tempo");
            a("FriendColor", "Freundesfarbe");
            a("FriendLobbyNotice", "Hinweis bei Freundes-Lobby");
            a("FriendOnlineNotice", "Hinweis wenn Freund online");
            a("FriendRequestPopup", "Pop-up bei Anfragen");
            a("FriendStatus", "Freundesstatus");
            a("FriendSteamIds", "Freundes-Steam-IDs");
            a("GradientEnd", "Verlauf Ende");
            a("GradientRainbow", "Verlauf Regenbogen");
            a("GradientScroll", "Verlauf animiert");
            a("GradientSpeed", "Verlauf Tempo");
            a("GradientStart", "Verlauf Start");
            a("HelperCanBan", "Helfer darf bannen");
            a("HelperCanKick", "Helfer darf kicken");
            a("HelperCanMute", "Helfer darf muten");
            a("HideBodyFirstPerson", "Körper in Ego-Ansicht ausblenden");
            a("HideNameTags", "Namensschilder ausblenden");
            a("Highlight", "Hervorheben");
            a("HighlightColor", "Hervorhebungsfarbe");
            a("HintSeconds", "Hinweis Sekunden");
            a("HotkeyModifier", "Hotkey-Zusatztaste");
            a("HotkeyTeleport", "Teleport-Hotkey");
            a("Icicles", "Eiszapfen");
            a("InfiniteBubblegum", "Unbegrenzt Kaugummi");
            a("InputHistory", "Eingabeverlauf");
            a("Intensity", "Stärke");
            a("InvitePopup", "Pop-up bei Einladungen");
            a("JoinText", "Beitrittstext");
            a("KeepVisible", "Sichtbar halten");
            // LastRoundClicksPerSecond keeps last round in parentheses after the main term, Klicks
            // pro Sekunde (letzte Runde).
            a("LastRoundClicksPerSecond", "Klicks pro Sekunde (letzte Runde)");
            a("LeafWind", "Blätterwind");
            a("LeaveText", "Verlassen-Text");
            a("LightStrength", "Lichtstärke");
            a("LobbyHours", "Lobby-Öffnungszeiten");
            a("LobbyInfo", "Lobby-Info");
            a("LobbyNameColour", "Lobbyname Farbe");
            a("LobbyNameColourEnd", "Lobbyname Endfarbe");
            a("LobbyNameStyle", "Lobbyname Stil");
            a("LobbyRules", "Lobby-Regeln");
            a("LogSeatFwd", "Baumstamm-Sitz vorne");
            a("LogSeatY", "Baumstamm-Sitz Höhe");
            a("LogoCorner", "Logo-Ecke");
            a("LogoSize", "Logo-Größe");
            a("MailboxUrl", "Postfach-URL");
            a("MasterVolume", "Gesamtlautstärke");
            a("MaxDeco", "Max. Deko");
            a("MaxFires", "Max. Feuer");
            a("MaxLanterns", "Max. Laternen");
            // MaxPlayers is labelled Max. Spieler with the German abbreviation period, like the
            // other Max keys in this list.
            a("MaxPlayers", "Max. Spieler");
            a("MentionAlert", "Erwähnungs-Hinweis");
            a("MentionColor", "Erwähnungsfarbe");
            a("MentionHighlight", "Erwähnung hervorheben");
            a("MentionSound", "Erwähnungston");
            a("MenuKey", "Menü-Taste");
            a("MenuScale", "Menügröße");
            a("MenuTheme", "Menü-Design");
            a("MiddleMouseRotate", "Drehen mit mittlerer Maustaste");
            a("Minutes", "Minuten");
            a("ModCanBan", "Mod darf bannen");
            a("ModCanKick", "Mod darf kicken");
            a("ModCanMute", "Mod darf muten");
            a("Mode", "Modus");
            a("Music", "Musik");
            a("MusicVolume", "Musik Lautstärke");
            a("NameOverride", "Name ersetzen");
            a("OnlineNoticeOnlyFavorites", "Online-Hinweis nur Favoriten");
            a("Outline", "Umrandung");
            a("OutlineWidth", "Umrandungsbreite");
            a("PackageName", "Paketname");
            a("PalettePosition", "Paletten-Position");
            a("Particles", "Partikel");
            a("Position", "Position");
            a("PrivateMessageSound", "Ton bei privater Nachricht");
            a("Puddles", "Pfützen");
            a("PumpkinCount", "Anzahl Kürbisse");
            a("PumpkinSize", "Kürbisgröße");
            a("Pumpkins", "Kürbisse");
            a("ReachMeters", "Reichweite (Meter)");
            a("ReactionDelay", "Reaktionszeit");
            a("ReadMe", "Lies mich");
            a("ReadReceipts", "Lesebestätigungen");
            a("RemovedDecor", "Entfernte Deko");
            a("Roles", "Rollen");
            a("RotateSensitivity", "Dreh-Empfindlichkeit");
            a("SaveCamps", "Camps speichern");
            a("ScrollSelect", "Auswahl per Mausrad");
            a("SendTyping", "Schreibanzeige senden");
            a("SetGameStatus", "Spielstatus setzen");
            a("ShareWithLobby", "Mit der Lobby teilen");
            a("ShortcutsKey", "Tastenliste-Taste");
            a("ShowAnnouncement", "Ankündigung zeigen");
            a("ShowAsStatus", "Als Status zeigen");
            a("ShowClock", "Uhr zeigen");
            a("ShowExistingOnEntry", "Anwesende beim Betreten zeigen");
            a("ShowInChat", "Im Chat zeigen");
            a("ShowLogo", "Logo zeigen");
            a("ShowOthers", "Andere zeigen");
            a("ShowOthersClock", "Uhr der anderen zeigen");
            a("ShowOwnNameTag", "Eigenes Namensschild zeigen");
            a("ShowRulesOnJoin", "Regeln beim Beitritt zeigen");
            a("ShowTodoOnScreen", "To-Do auf dem Bildschirm");
            a("ShowTyping", "Schreibanzeige zeigen");
            a("ShowWhatsNew", "Neuigkeiten zeigen");
            a("SideOffset", "Seitenabstand");
            a("SneakDuck", "Beim Schleichen ducken");
            a("SneakKey", "Schleich-Taste");
            a("SneakMultiplier", "Schleich-Tempo");
            a("SnowBlanket", "Schneedecke");
            a("SnowGround", "Schneeboden");
            a("SnowPlay", "Schneespaß");
            a("SnowmanCount", "Anzahl Schneemänner");
            a("Snowmen", "Schneemänner");
            a("SolidObjects", "Feste Objekte");
            a("Sound", "Ton");
            a("SoundVolume", "Ton Lautstärke");
            // SouthernHemisphere becomes Südhalbkugel, the everyday German word.
            a("SouthernHemisphere", "Südhalbkugel");
            a("SpectatorDistance", "Zuschauer-Abstand");
            a("SpringRain", "Frühlingsregen");
            a("SprintKey", "Sprint-Taste");
            a("SprintMultiplier", "Sprint-Tempo");
            a("StarsAndMoon", "Sterne und Mond");
            a("StatusColorHex", "Statusfarbe");
            a("StopWhenMoved", "Stoppen bei Bewegung");
            a("Strength", "Stärke");
            a("SunRays", "Sonnenstrahlen");
            // Identifiers naming services or packages are translated word by word, with the
            // service name kept.
            a("ThunderstoreOwner", "Thunderstore-Besitzer");
            a("TimeOfDay", "Tageszeit");
            a("TimestampFormat", "Zeitstempel-Format");
            a("Timestamps", "Zeitstempel");
            a("TimestampColor", "Zeitstempel-Farbe");
            a("TimestampBrackets", "Zeitstempel-Klammern");
            a("TintStrength", "Farbton-Stärke");
            a("TodoButton", "To-Do-Knopf");
            a("TodoButtonPosition", "To-Do-Knopf Position");
            a("TodoKey", "To-Do-Taste");
            a("ToolsPosition", "Werkzeug-Position");
            a("UseGradient", "Verlauf nutzen");
            a("UseMailbox", "Postfach nutzen");
            a("UseUpBait", "Köder aufbrauchen");
            a("Waves", "Wellen");
            a("WavesVolume", "Wellen Lautstärke");
            a("WeatherSound", "Wetterton");
            a("WeatherVolume", "Wetter Lautstärke");
            a("Wind", "Wind");
            a("WindVolume", "Wind Lautstärke");
            a("WindowKey", "Fenster-Taste");
            a("WindowWords", "Fenster-Wörter");
            a("IcyGrassWords", "Eisgras-Wörter");
            a("WinterAurora", "Polarlicht");
            a("WinterBreath", "Atemwolken");
            a("WinterGlitter", "Glitzer");
            a("WinterIcyGrass", "Eisiges Gras");
            a("WinterWindowLight", "Fensterlicht");
            a("ZoomMaxMultiplier", "Max. Zoom");
            a("ZoomSpeedMultiplier", "Zoom-Tempo");
            a("Butterflies", "Schmetterlinge");
            a("Season", "Jahreszeit");
            a("Language", "Sprache");
            a("FriendJoinText", "Text Freund kommt");
            a("FriendLeaveText", "Text Freund geht");
            a("JoinColor", "Beitrittsfarbe");
            a("LeaveColor", "Verlassen-Farbe");
            // The identifier Symbols gets the same German as the Fill key Arrow and star.
            a("Symbols", "Pfeil und Stern");
            a("Brackets", "Klammern");
            a("Volume", "Lautstärke");
            a("Key", "Taste");
            a("ShowList", "Liste zeigen");
            a("AboveHeads", "Über den Köpfen");
            a("IncludeSelf", "Mich selbst zeigen");
            a("HeadHeight", "Höhe über dem Kopf");
            a("MaxNames", "Max. Namen");
            a("ShowWhileFocused", "Timer im Fokus zeigen");
            // DailyGoalMinutes puts the unit in parentheses, Tagesziel (Minuten).
            a("DailyGoalMinutes", "Tagesziel (Minuten)");
            a("All", "Alle");
            a("FriendsOnly", "Nur Freunde");
            a("Classic", "Klassisch");
            // The four corner values join the vertical and horizontal words in German order, for
            // example TopRight gives Oben rechts.
            a("TopRight", "Oben rechts");
            a("TopLeft", "Oben links");
            a("BottomRight", "Unten rechts");
            a("BottomLeft", "Unten links");
            a("Colour", "Farbe");
            a("Gradient", "Verlauf");
            a("Rainbow", "Regenbogen");
            // Each language name is passed with itself as the German, so English stays English and
            // Deutsch stays Deutsch, each named in its own language.
            a("English", "English");
            a("Deutsch", "Deutsch");
        }
    }
}
