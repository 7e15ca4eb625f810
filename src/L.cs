/*
 * Translates English interface text to German on demand, and returns it unchanged unless German is
 * the selected language. T is the entry point: it checks a bounded cache, and on a miss Translate
 * tries an exact dictionary match, then a match on the whitespace-trimmed text, then swaps known
 * phrases inside the text, longest first. Build fills the dictionary once during static
 * initialization, first with the inline pairs and then through LangDe. Entries that
 * LangDe.Settings supplies are also recorded in Words so they only ever match whole texts. Static
 * fields initialize in textual order, so Words must stay declared above De, or Build would call
 * Add on a null set.
 */
using System; using System.Collections.Generic; using System.Linq; using UnityEngine;
namespace TogetherPlus {
 /// <summary>
 /// All state is static, so the dictionaries and cache are shared by every caller for the life of
 /// the process.
 /// </summary>
 internal static class L {
  /// <summary>
  /// German compares against the literal "Deutsch" rather than reading this array, so that spelling
  /// has to match the second entry here.
  /// </summary>
  public static readonly string[] Names = {"English","Deutsch"};
  /// <summary>
  /// Keys registered by LangDe.Settings; Long leaves these out, so they translate only when the
  /// whole or trimmed text equals the key.
  /// </summary>
  static readonly HashSet<string> Words=new HashSet<string>();

  // exact matches (whole strings), built once
  static readonly Dictionary<string,string> De = Build();
  // remembered translations, also for dynamically changing texts
  static readonly Dictionary<string,string> Cache = new Dictionary<string,string>();

  /// <summary>
  /// False while Plugin.Language is null, so T passes English through before the setting exists;
  /// the comparison is case-sensitive, so "deutsch" would not switch.
  /// </summary>
  public static bool German { get {return Plugin.Language!=null && Plugin.Language.Value=="Deutsch";} }

  /// <summary>
  /// Null and empty input come back as the same value without touching the cache. Example:
  /// T("Rain") misses the cache, Translate returns "Regen", and both "Rain" and "Regen" are then
  /// stored.
  /// </summary>
  public static string T(string en){
   if(!German || string.IsNullOrEmpty(en)) return en;
   string r;
   // A hit skips all three Translate stages, which matters for texts redrawn every frame.
   if(Cache.TryGetValue(en,out r)) return r;
   r = Translate(en);
   // The whole cache is dropped rather than trimmed, and later calls rebuild it through Translate.
   // Since up to two entries are added after this check, the count can reach 6002 before the next
   // clear.
   if(Cache.Count>6000) Cache.Clear();
   // Mapping the result to itself means German text passed back into T returns at once instead of
   // running the phrase scan over it. When nothing was translated, r equals en, so only one entry
   // is written.
   Cache[en]=r; if(!Cache.ContainsKey(r)) Cache[r]=r;
   return r;
  }

  /// <summary>
  /// Stages run in a fixed order, and the first one that matches returns. Only the last stage works
  /// on parts of the text.
  /// </summary>
  static string Translate(string en){
   string d;
   // Exact, case-sensitive match on the untouched text, so surrounding spaces or line breaks make
   // this miss.
   if(De.TryGetValue(en,out d)) return d;                      // whole text, e.g. a button label
   // The length test makes the second lookup run only when the text really had outer whitespace;
   // otherwise it would repeat the exact lookup.
   string trimmed = en.Trim();
   // Example: "  Rain\n" trims to "Rain", and replacing that core gives "  Regen\n" with the
   // padding kept.
   if(trimmed.Length>0 && trimmed.Length!=en.Length && De.TryGetValue(trimmed,out d))
    return en.Replace(trimmed,d);                              // keep spaces / line breaks around it
   // otherwise translate known phrases inside longer texts, longest first
   string s=en;
   // Replacements accumulate in s, so each later, shorter key is searched in text that earlier
   // keys have already changed. The IndexOf test skips Replace for phrases that are absent.
   // Example: "Audit log (12 entries, saved across lobbies)" first matches the longer " entries,
   // saved across lobbies)" and then "Audit log (", giving "Audit-Log (12 Einträge,
   // lobbyübergreifend gespeichert)".
   foreach(var kv in Long) if(s.IndexOf(kv.Key,StringComparison.Ordinal)>=0) s=s.Replace(kv.Key,kv.Value);
   return s;
  }
  /// <summary>
  /// Null until Long is first read, and computed once after that; because De is complete by then,
  /// it includes LangDe's entries.
  /// </summary>
  static List<KeyValuePair<string,string>> _long;
  /// <summary>
  /// A key qualifies as a phrase only if it has at least six characters, contains a character that
  /// is not a letter or digit (space, colon, bracket…) and is not in Words. Plain words such as
  /// "Favorite" or short keys such as "Mute " therefore never change inside longer text. Sorting by
  /// descending length lets "Role: &lt;b&gt;" (9) win over "Role: " (6) when both would fit.
  /// </summary>
  static List<KeyValuePair<string,string>> Long{get{ return _long ?? (_long = De.Where(k=>k.Key.Length>=6 && k.Key.Any(ch=>!char.IsLetterOrDigit(ch)) && !Words.Contains(k.Key)).OrderByDescending(k=>k.Key.Length).ToList()); }}

  /// <summary>
  /// Builds the complete English-to-German map that becomes De.
  /// </summary>
  static Dictionary<string,string> Build(){
   var d = new Dictionary<string,string>();
   // Indexer assignment means a repeated key overwrites the earlier one, so whichever call comes
   // last decides its translation.
   Action<string,string> A = delegate(string en, string dd){ d[en]=dd; };
   // Identity pairs such as "Name" give an exact hit, so the text returns as is without going
   // through the phrase scan.
   A("Features","Funktionen"); A("Players","Spieler"); A("Name","Name"); A("Moderation","Moderation");
   A("Rules","Regeln"); A("Weather","Wetter"); A("Decor","Deko"); A("Social","Soziales"); A("Settings","Einstellungen");
   // The leading space makes this usable as a phrase: "F1 or Esc closes" has no exact match but
   // contains it, and becomes "F1 oder Esc schließt".
   A("Rain","Regen"); A(" or Esc closes"," oder Esc schließt"); A("Tip: almost everything is here as buttons. The Commands tab lists the chat commands.","Tipp: fast alles gibt es hier als Buttons. Der Tab Befehle listet die Chat-Befehle.");
   A("Commands","Befehle");
   A("Clock and status colour","Uhr- und Statusfarbe"); A("Reset colours","Farben zurücksetzen"); A("Clock","Uhr");
   // Both arrow states are separate keys, so either form of the toggle label matches exactly.
   A("Settings  ^","Einstellungen  ^"); A("Settings  v","Einstellungen  v"); A("Language","Sprache");
   A("Menu language","Menüsprache");
   // freecam / screenshot / first person
   A("Exit freecam","Freecam beenden"); A("Start freecam","Freecam starten"); A("Back to last position","Zurück zur letzten Position");
   A("Leave screenshot mode","Screenshot-Modus beenden"); A("Screenshot mode","Screenshot-Modus");
   A("Leave first person","Ego-Ansicht beenden"); A("First person","Ego-Ansicht");
   A("Stop AFK fishing","AFK-Angeln stoppen"); A("Start AFK fishing","AFK-Angeln starten");
   A("Nobody here (join a lobby first).","Niemand hier (erst einer Lobby beitreten).");
   // The open bracket lets counts follow it: "Players in this lobby (4)" becomes "Spieler in
   // dieser Lobby (4)" through the phrase stage.
   A("Players in this lobby (","Spieler in dieser Lobby ("); A("Reason (kick / ban)","Grund (Kick / Ban)"); A("Mute length (minutes)","Mute-Dauer (Minuten)");
   A("(unknown)","(unbekannt)"); A("(you)","(du)"); A("Teleport","Teleport"); A("Favorite: yes","Favorit: ja"); A("Favorite","Favorit");
   // "Role: <b>" and "Role: " (below) both exist. In "Role: <b>Mod</b>" the longer one is replaced
   // first, and the result "Rolle: <b>" no longer contains "Role: ", so nothing is replaced twice.
   A("Friend: yes","Freund: ja"); A("Friend","Freund"); A("Role: <b>","Rolle: <b>"); A("History: clean","Verlauf: sauber"); A("History: ","Verlauf: ");
   // "Mute " is only five characters long, so it is never a phrase and translates only as a whole
   // text or, once trimmed, not at all.
   A("Unmute","Entmuten"); A("Mute ","Mute "); A("Kick","Kick"); A("Ban","Ban");
   A("Role: ","Rolle: "); A("Favorites: ","Favoriten: ");
   A("Turn \"Status & name tag\" on in the Features tab first.","Schalte zuerst \"Status & Namensschild\" im Reiter Funktionen ein.");
   A("Preview","Vorschau"); A("Shown on your name tag, in the chat and to other TogetherPlus players.","Wird auf deinem Namensschild, im Chat und bei anderen TogetherPlus-Spielern angezeigt.");
   A("Status and name","Status und Name");
   A("Away (AFK)","Abwesend (AFK)"); A("Be right back (BRB)","Bin gleich zurück (BRB)"); A("Status text","Statustext");
   A("Name override","Name ändern"); A("Clear status","Status löschen"); A("Reset name","Name zurücksetzen");
   A("Also works with /status <text> and /setname <name>.","Geht auch mit /status <Text> und /setname <Name>.");
   A("Colour gradient","Farbverlauf"); A("Gradient","Verlauf"); A("Rainbow","Regenbogen"); A("Animated","Animiert"); A("Speed","Tempo");
   A("Presets","Vorlagen"); A("Rainbow uses all colours, start / end colour are not needed.","Regenbogen nutzt alle Farben, Start- und Endfarbe werden nicht gebraucht.");
   A("Start","Start"); A("End","Ende"); A("Sunset","Sonnenuntergang"); A("Ocean","Ozean"); A("Candy","Zuckerwatte");
   A("Mint","Minze"); A("Gold","Gold"); A("Berry","Beere"); A("Set","Setzen");
   A("Turn the Moderation feature on in the Features tab first.","Schalte zuerst die Funktion Moderation im Reiter Funktionen ein.");
   // Matching is case-sensitive, so "Your role: " does not collide with "Role: ". "Your role: Host
   // (you are the host)" becomes "Deine Rolle: Host  (du bist der Host)", with the longer suffix
   // swapped first.
   A("Your role: ","Deine Rolle: "); A("  (you are the host)","  (du bist der Host)");
   A("The host's game blocks locked / muted messages, so it works for players without the mod too. The host must run TogetherPlus.","Das Spiel des Hosts blockiert gesperrte / gemutete Nachrichten, daher klappt es auch bei Spielern ohne Mod. Der Host muss TogetherPlus nutzen.");
   A("Global chat locked (only you can write there)","Globaler Chat gesperrt (nur du kannst dort schreiben)");
   A("Global chat: ","Globaler Chat: "); A("LOCKED by the host","vom Host GESPERRT"); A("open","offen");
   A("(muted)","(gemutet)"); A("Ban list (","Bannliste ("); A("Nobody is banned.","Niemand ist gebannt."); A("Reason: ","Grund: "); A("Unban","Entbannen");
   A("Audit log (","Audit-Log ("); A(" entries, saved across lobbies)"," Einträge, lobbyübergreifend gespeichert)");
   A("Nothing yet. The host's game records every mute, kick, ban, role change and chat lock here.","Noch nichts. Das Spiel des Hosts trägt hier jeden Mute, Kick, Ban, jede Rollenänderung und Chat-Sperre ein.");
   A("Chat commands: /lockglobal  /role  /mute  /unmute  /mutes  /kick  /ban  /bans  /unban","Chat-Befehle: /lockglobal  /role  /mute  /unmute  /mutes  /kick  /ban  /bans  /unban");
   A("Lobby rules","Lobby-Regeln"); A("One rule per line (max 15). Everybody who runs the mod can show them with /rules, players without the mod get them when they type !rules in the chat.","Eine Regel pro Zeile (max. 15). Wer die Mod nutzt, kann sie mit /rules anzeigen, Spieler ohne Mod bekommen sie, wenn sie !rules in den Chat schreiben.");
   A("Save and send to everybody","Speichern und an alle senden"); A("Show in chat","Im Chat zeigen"); A("Undo changes","Änderungen verwerfen"); A("Answer !rules typed in the chat (also for players without the mod)","!rules im Chat beantworten (auch für Spieler ohne Mod)");
   A("Rules of this lobby","Regeln dieser Lobby"); A("The host has not set any rules (or does not run TogetherPlus).","Der Host hat keine Regeln gesetzt (oder nutzt TogetherPlus nicht).");
   A("Turn the Seasons feature on in the Features tab first.","Schalte zuerst die Funktion Jahreszeiten im Reiter Funktionen ein.");
   // The leading spaces are part of the key, so they must also appear in the text for this
   // fragment to match.
   A("Season","Jahreszeit"); A("Selected: <b>","Gewählt: <b>"); A("   (showing: ","   (angezeigt: "); A("Time of day","Tageszeit");
   A("You are the host: your choice is sent to everybody who runs the mod.","Du bist der Host: Deine Wahl wird an alle gesendet, die die Mod nutzen.");
   A("If the host runs the mod, their choice replaces yours (FollowHostSeason).","Wenn der Host die Mod nutzt, ersetzt seine Wahl deine (FollowHostSeason).");
   A("Only on your screen: nobody else is affected, also not when you are the host.","Nur auf deinem Bildschirm: niemand sonst ist betroffen, auch nicht, wenn du Host bist.");
   A("Rain is shown on top of the season.","Regen wird zusätzlich zur Jahreszeit gezeigt.");
   A("Details","Details"); A("Ambience sounds","Umgebungsgeräusche");
   A("Birds, crickets, waves, wind and soft music that follow time of day, season and weather.","Vögel, Grillen, Wellen, Wind und leise Musik passend zu Tageszeit, Jahreszeit und Wetter.");
   A("Own snowmen and pumpkins","Eigene Schneemänner und Kürbisse");
   A("Turn the Seasons feature on in the Features tab so they show up in the world.","Schalte die Funktion Jahreszeiten im Reiter Funktionen ein, damit sie in der Welt erscheinen.");
   A("Place them yourself, exactly where you want. Once you have placed some, only yours are shown (winter: snowmen, autumn: pumpkins) and the random ones are gone. They are saved with exact coordinates and are there every time you enter a world. Each player has their own layout.","Platziere sie selbst, genau dort, wo du willst. Sobald du welche gesetzt hast, werden nur deine gezeigt (Winter: Schneemänner, Herbst: Kürbisse) und die zufälligen verschwinden. Sie werden mit genauen Koordinaten gespeichert und sind bei jedem Betreten einer Welt da. Jeder Spieler hat sein eigenes Layout.");
   A("Size","Größe"); A("Place snowman","Schneemann setzen"); A("Place pumpkin","Kürbis setzen");
   A("Turn nearest 45°","Nächsten um 45° drehen"); A("Remove nearest","Nächsten entfernen"); A("Remove all snowmen","Alle Schneemänner entfernen"); A("Remove all pumpkins","Alle Kürbisse entfernen");
   // Count fragments combine in the phrase stage: "Yours: 3 snowmen, 2 pumpkins" becomes "Deine: 3
   // Schneemänner, 2 Kürbisse".
   A("Yours: ","Deine: "); A(" snowmen, "," Schneemänner, "); A(" pumpkins"," Kürbisse");
   A("Export (file + clipboard)","Exportieren (Datei + Zwischenablage)"); A("Import from clipboard","Aus Zwischenablage importieren"); A("Import file","Datei importieren");
   A("Files live in BepInEx/config (TogetherPlus-decor.json is your layout). A file named decor-default.json next to the mod's dll is used for players who have no layout of their own.","Die Dateien liegen in BepInEx/config (TogetherPlus-decor.json ist dein Layout). Eine Datei decor-default.json neben der Mod-Dll wird für Spieler ohne eigenes Layout genutzt.");
   A("Christmas tree","Weihnachtsbaum");
   A("Stand where the tree should be (e.g. the hill near the library). The host's spot is shared with everybody who has the mod.","Stell dich dorthin, wo der Baum stehen soll (z. B. der Hügel bei der Bibliothek). Der Platz des Hosts wird mit allen geteilt, die die Mod haben.");
   A("Place in front of me","Vor mir platzieren"); A("Remove","Entfernen");
   A("Turn the Camp feature on in the Features tab for campfires, tents and more.","Schalte die Funktion Camp im Reiter Funktionen ein für Lagerfeuer, Zelte und mehr.");
   A("Place in front of you (camp)","Vor dir platzieren (Camp)");
   A("Campfire","Lagerfeuer"); A("Lantern","Laterne"); A("Firefly jar","Glühwürmchen-Glas"); A("String lights","Lichterkette");
   A("Tent","Zelt"); A("Blanket","Decke");
   A("Log seat","Sitzstamm"); A("Remove all of mine","Alle von mir entfernen");
   A("Focus next to a fire with the game's own Focus key. TogetherPlus adds no focus mode of its own.","Fokussiere neben einem Feuer mit der Focus-Taste des Spiels. TogetherPlus bringt keinen eigenen Fokus-Modus mit.");
   A("Sets","Sets"); A("Built-in","Vorgefertigt"); A("Your sets","Deine Sets"); A("Delete","Löschen");
   A("Save everything you placed nearby as a new set:","Alles, was du in der Nähe platziert hast, als neues Set speichern:"); A("Save set","Set speichern");
   A("Camp options","Camp-Optionen");
   A("Shared to-do list","Gemeinsame To-Do-Liste");
   A("Nothing on the list yet. Everyone with the mod can add and tick items.","Noch nichts auf der Liste. Jeder mit der Mod kann Einträge hinzufügen und abhaken.");
   A("Add","Hinzufügen"); A("Clear all","Alle löschen"); A("Show the list on screen","Liste auf dem Bildschirm zeigen");
   A("Lobby info","Lobby-Info");
   A("Lobby name colour","Farbe des Lobby-Namens");
   A("Colours the name of lobbies you create. Everybody sees it in the lobby list, also without the mod. Also right in the Create Game panel (button Name colour).","Färbt den Namen von Lobbys, die du erstellst. Alle sehen ihn in der Lobby-Liste, auch ohne Mod. Geht auch direkt im Create-Game-Fenster (Button Name colour).");
   A("Rules, how long the lobby stays open, closing time ... New players see a line with this in the chat (also without the mod).","Regeln, wie lange die Lobby offen bleibt, Schließzeit ... Neue Spieler sehen dazu eine Zeile im Chat (auch ohne Mod).");
   A("Save","Speichern"); A("Post it in the chat when someone joins","Im Chat posten, wenn jemand beitritt");
   A("The host has not set any lobby info.","Der Host hat keine Lobby-Info gesetzt.");
   A("Outfits","Outfits");
   A("Outfit code: others with the mod paste it and wear the same outfit (only clothes they have unlocked). The wardrobe now has 10 styles.","Outfit-Code: Andere mit der Mod fügen ihn ein und tragen dasselbe Outfit (nur freigeschaltete Kleidung). Die Garderobe hat jetzt 10 Stile.");
   A("Copy my outfit code","Meinen Outfit-Code kopieren");
   A("Outfit code copied.","Outfit-Code kopiert.");
   A("Failed: ","Fehlgeschlagen: "); A("Paste","Einfügen"); A("Apply","Anwenden"); A("Outfit applied.","Outfit angewendet.");
   A("Chat","Chat"); A("Hidden words (messages containing one are not shown):","Versteckte Wörter (Nachrichten mit einem davon werden nicht gezeigt):"); A("Hide word","Wort verstecken");
   A("Emoji: use the smiley button next to the chat box.","Emoji: nutze den Smiley-Button neben dem Chatfeld.");
   A("Boards","Boards");
   A("Draw on a board and the mod panels appear next to the chalk bar: 48 extra colours, pen thickness, line / box / oval / text tools, sponges and Clear board. Colours beyond the game's own are only seen by players with the mod.","Zeichne auf einem Board, dann erscheinen die Mod-Panels neben der Kreideleiste: 48 Zusatzfarben, Stiftdicke, Linie / Box / Oval / Text, Schwämme und Board leeren. Farben außerhalb der Spielfarben sehen nur Spieler mit der Mod.");
   A("Friends","Freunde");
   A("Tools","Werkzeuge");
   A("Support Discord","Support-Discord");
   A("Support","Support");
   A("Questions, bugs or ideas? Join the support Discord:","Fragen, Fehler oder Ideen? Komm auf den Support-Discord:");
   A("Create bug report","Fehlerbericht erstellen");
   // Lookups are ordinal and case-sensitive, so "failed: " here and "Failed: " above are separate
   // keys.
   A("Report saved: ","Bericht gespeichert: "); A("failed: ","fehlgeschlagen: ");
   A("The report holds versions, settings and the last log lines (no Steam IDs, roles or rules). Check it before you share it.","Der Bericht enthält Versionen, Einstellungen und die letzten Logzeilen (keine Steam-IDs, Rollen oder Regeln). Prüfe ihn, bevor du ihn teilst.");
   A("Profiles","Profile");
   A("Save the current settings under a name and switch back later (e.g. Host mode, Relaxed).","Speichere die aktuellen Einstellungen unter einem Namen und wechsle später zurück (z. B. Host-Modus, Entspannt).");
   A("Save profile","Profil speichern"); A("Load","Laden");
   A("All settings","Alle Einstellungen");
   A("TogetherPlus Menu","TogetherPlus Menü");
   A("Outfit slots","Outfit-Slots"); A("Outfit code: paste here","Outfit-Code: hier einfügen"); A("Copy","Kopieren");
   // Single words like these have no separator character, so they translate only when they make up
   // the whole label.
   A("Pen","Stift"); A("Line","Linie"); A("Box","Box"); A("Oval","Oval"); A("Text","Text");
   A("Thickness","Dicke"); A("Text size","Textgröße"); A("Filled: on","Gefüllt: an"); A("Filled: off","Gefüllt: aus");
   A("Type, then click the board","Tippen, dann aufs Board klicken");
   A("Street lamp","Straßenlaterne"); A("Sponge S","Schwamm S"); A("Sponge L","Schwamm L"); A("Clear board","Board leeren"); A("Sure?","Sicher?");
   A("Ambience","Umgebung");
   A("Birds by day, crickets at night, waves at the beach, wind and soft background music.","Vögel am Tag, Grillen in der Nacht, Wellen am Strand, Wind und leise Hintergrundmusik.");
   A("Board colours","Board-Farben");
   A("Palette with 48 extra colours for the chalk and white boards (only players with the mod see these colours; the pens do not run out).","Palette mit 48 Zusatzfarben für Kreide- und Whiteboards (nur Spieler mit der Mod sehen diese Farben; die Stifte werden nie leer).");
   A("Camp","Camp");
   A("Campfire, lanterns, fairy lights, tent, seats, fire music (/camp).","Lagerfeuer, Laternen, Lichterketten, Zelt, Sitze, Feuermusik (/camp).");
   A("Timestamps, text outline, chat that stays visible, alert when someone writes your name.","Zeitstempel, Textumrandung, Chat bleibt sichtbar, Hinweis wenn jemand deinen Namen schreibt.");
   A("Join / Leave alerts","Beitritt-/Verlassen-Hinweise");
   A("Chat line + sound when players join or leave; friends get a special alert.","Chatzeile + Ton, wenn Spieler beitreten oder gehen; Freunde bekommen einen besonderen Hinweis.");
   A("Chat plus","Chat Plus");
   A("Arrow-up history, :emoji: codes, clickable links, word filter, typing indicator.","Verlauf mit Pfeil-hoch, :emoji:-Codes, klickbare Links, Wortfilter, Schreibanzeige.");
   A("Focus guard","Fokus-Wächter");
   A("Makes sure mod seats never block the game's focus spots (repairs stale entries).","Sorgt dafür, dass Mod-Sitze nie die Fokus-Plätze des Spiels blockieren (repariert alte Einträge).");
   A("Movement","Bewegung");
   A("Sprint and sneak, rotate with the middle mouse button, unlimited bubblegum.","Sprinten und Schleichen, Drehen mit der mittleren Maustaste, unbegrenzt Kaugummi.");
   A("Camera","Kamera");
   A("Larger zoom range, zoom speed, free camera and a spectator camera that follows a player.","Größerer Zoombereich, Zoomtempo, freie Kamera und eine Zuschauerkamera, die einem Spieler folgt.");
   A("Fishing","Angeln");
   A("AFK fishing: casts, answers the bite and plays the mini game for you until your bait is used up.","AFK-Angeln: wirft aus, reagiert auf den Biss und spielt das Minispiel für dich, bis der Köder aufgebraucht ist.");
   A("Teleport to players, favorites and back to your last position.","Zu Spielern, Favoriten und zurück zur letzten Position teleportieren.");
   A("Player limit","Spielerlimit"); A("The Players field when creating a lobby goes up to the configured maximum (default 128).","Das Spielerfeld beim Erstellen einer Lobby geht bis zum eingestellten Maximum (Standard 128).");
   A("Map lamps","Kartenlampen"); A("The lamps of the map glow at dusk and at night.","Die Lampen der Karte leuchten in der Dämmerung und nachts.");
   A("Mention alert","Erwähnungs-Hinweis"); A("Plays a sound and highlights the chat line when somebody writes your name.","Spielt einen Ton und hebt die Chatzeile hervor, wenn jemand deinen Namen schreibt.");
   A("Host can lock the global chat, give roles (Helper/Mod) that may mute and kick.","Der Host kann den globalen Chat sperren und Rollen (Helper/Mod) vergeben, die muten und kicken dürfen.");
   A("10 outfit slots in the game's style list.","10 Outfit-Slots in der Style-Liste des Spiels.");
   A("One key hides the game UI and all mod overlays for clean screenshots; press it again to bring everything back.","Eine Taste blendet die Spiel-UI und alle Mod-Overlays für saubere Screenshots aus; nochmal drücken bringt alles zurück.");
   A("Seasons","Jahreszeiten"); A("Spring / summer / autumn / winter weather: snow, rain, leaves, petals, pollen and a colour tint.","Frühling / Sommer / Herbst / Winter: Schnee, Regen, Blätter, Blüten, Pollen und ein Farbton.");
   A("UI blocking","UI-Blockade"); A("Clicks on mod panels do not reach the game's buttons below them.","Klicks auf Mod-Panels erreichen nicht die Buttons des Spiels darunter.");
   A("Shared to-do list (/todo) and a notice when a friend opens a lobby.","Gemeinsame To-Do-Liste (/todo) und ein Hinweis, wenn ein Freund eine Lobby öffnet.");
   A("Status & name tag","Status & Namensschild"); A("Auto AFK/BRB, custom status text, name override and colour gradient.","Auto-AFK/BRB, eigener Statustext, Namensänderung und Farbverlauf.");
   A("Notifications","Benachrichtigungen"); A("Mod messages slide in at the top of the screen instead of filling the chat.","Mod-Nachrichten gleiten oben ein, statt den Chat zu füllen.");
   A("Update check","Update-Prüfung"); A("Tells you once per start when a newer TogetherPlus or BepInExPack is on Thunderstore.","Sagt dir einmal pro Start, wenn auf Thunderstore ein neueres TogetherPlus oder BepInExPack liegt.");
   A("Press a key to look through your character's eyes.","Mit einer Taste durch die Augen deiner Figur schauen.");
   A("Winter: a decorated tree with presents at a spot you pick (/xmastree here). The host's spot is shared.","Winter: ein geschmückter Baum mit Geschenken an einem Ort deiner Wahl (/xmastree here). Der Platz des Hosts wird geteilt.");
   // LangDe adds more pairs through the same adder. They count as phrases when they qualify, and
   // they overwrite any inline key they repeat.
   LangDe.Fill(A);
   // these entries are only used as whole texts, never replaced inside longer ones
   LangDe.Settings(delegate(string en, string dd){ d[en]=dd; Words.Add(en); });
   return d;
  }
 }
}
