/*
 * Translates the German user-interface texts of a Windows Forms program into English at run time
 * and switches them back. T first looks a string up in a table of whole texts. If that fails, it
 * replaces known German fragments inside the string, and with En false it returns its input. Apply
 * walks a control tree and registers labels, buttons, NavButton instances and forms, storing each
 * one's German text and showing the translation; it also follows controls added later and text set
 * later. SetLanguage sets En and rewrites every registered control from its stored German text, so
 * German stays the source in both directions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Norneto {
    /// <summary>
    /// All state is static, so one language setting and one registry of controls are shared by
    /// every form that passes through Apply.
    /// </summary>
    internal static class L {
        /// <summary>
        /// False by default, so texts stay German until it is set. Assigning it directly only
        /// changes what later T calls return; controls already on screen keep their text until
        /// SetLanguage rewrites them.
        /// </summary>
        public static bool En;

        /// <summary>
        /// Whole-text table from a German string to its English one, filled only in the static
        /// constructor. Lookups use the default string comparer, so they are exact and
        /// case-sensitive: "Speichern" hits, "speichern" or "Speichern " does not.
        /// </summary>
        private static readonly Dictionary<string, string> exact =
            new Dictionary<string, string>();
        /// <summary>
        /// Fragment pairs for texts built at run time from fixed pieces plus numbers or names. The
        /// static constructor sorts this list by descending key length before any lookup can
        /// happen.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> phrases =
            new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Takes a German text and returns its English form, or the input itself when no
        /// translation applies. Hook and SetLanguage call it with the stored German original, never
        /// with text already translated, so the result depends only on that original and En.
        /// </summary>
        public static string T(string de) {
            // German mode, null and "" all return the input untouched. This also keeps a null key
            // away from TryGetValue, which would throw ArgumentNullException on it.
            if (!En || string.IsNullOrEmpty(de)) return de;
            string hit;
            // A whole-text hit is final and the fragment list is not consulted. For example, "Alte
            // Temp-Dateien: fast nichts – alles sauber ✓" comes back straight from the table,
            // although the fragment key "Alte Temp-Dateien: " would also match it.
            if (exact.TryGetValue(de, out hit)) return hit;
            // Each fragment is searched in the string as already changed by the earlier, longer
            // keys. A shorter key can therefore also match text that an earlier replacement
            // produced.
            string s = de;
            // Trace: "Alte Temp-Dateien: 120 MB können gelöscht werden" has no whole-text entry.
            // "Alte Temp-Dateien: " becomes "Old temp files: " and " können gelöscht werden"
            // becomes " can be deleted", giving "Old temp files: 120 MB can be deleted". Contains
            // and Replace both compare ordinally, so matching is case-sensitive.
            foreach (KeyValuePair<string, string> p in phrases)
                if (s.Contains(p.Key)) s = s.Replace(p.Key, p.Value);
            // When no fragment matched, this is the unchanged German input. A text with no table
            // entry is therefore shown in German even in English mode.
            return s;
        }

        // Geht ein Element durch und übersetzt die Texte.
        public static void Apply(Control root) {
            // The root is registered before its children. Hook ignores types it does not handle,
            // so calling it on every control is harmless.
            Hook(root);
            // The walk recurses into every child, including panels and other containers that Hook
            // skips. This way their labels and buttons are reached and each container gets its own
            // ControlAdded handler.
            foreach (Control c in root.Controls) Apply(c);
            // The handler is attached after the existing children have been walked. A control
            // added later, together with its own children, is hooked through its own Apply call.
            // It is taken off first, so a control walked again still has it only once.
            root.ControlAdded -= Added;
            root.ControlAdded += Added;
        }

        /// <summary>
        /// Runs when a child is added to a walked control. Apply on that child registers it, walks
        /// anything already inside it and subscribes to its own ControlAdded in turn.
        /// </summary>
        private static void Added(object s, ControlEventArgs e) { Apply(e.Control); }

        /// <summary>
        /// The German source text of each registered control. Being a key here also marks the
        /// control as hooked, which stops Hook from attaching a second TextChanged handler. The
        /// entry is removed when the control is disposed.
        /// </summary>
        private static readonly Dictionary<Control, string> originals =
            new Dictionary<Control, string>();
        /// <summary>
        /// Set raises this while it assigns a translated text, so the TextChanged handler can tell
        /// its own assignment from text set by other code. It is one shared flag, so any hooked
        /// control's TextChanged raised during that assignment is skipped as well.
        /// </summary>
        private static bool busy;

        // Beobachtet ein Element: bekommt es einen neuen Text,
        // wird er sofort in die aktuelle Sprache übersetzt.
        private static void Hook(Control c) {
            // Only these types take part: buttons here include everything derived from ButtonBase,
            // and a Form's Text is its window title. Any other control, such as a TextBox or
            // ComboBox, is walked but its text is never stored or replaced.
            if (!(c is Label || c is ButtonBase || c is NavButton || c is Form)) return;
            // A control reached a second time, for example through both the walk and ControlAdded,
            // keeps its first registration and its single handler.
            if (originals.ContainsKey(c)) return;
            // The text present at registration is taken as German. It is saved before translating,
            // so SetLanguage(false) can restore it later.
            originals[c] = c.Text;
            // In German mode T returns the same text and Set assigns nothing. In English mode the
            // control shows the translation right away, before any TextChanged handler is
            // attached.
            Set(c, T(c.Text));
            // Every text assigned from outside after registration becomes the new original and is
            // translated at once. A label set to "Speichern" while En is true stores "Speichern"
            // and shows "Save". Any assigned text is stored exactly as given.
            c.TextChanged += delegate (object s, EventArgs e) {
                // Without this check, Set's own assignment of "Save" would land here and overwrite
                // the stored original with "Save". Switching back to German would then leave
                // "Save" on screen, because T returns its input unchanged in German mode.
                if (busy) return;
                // Stored before translating, so the dictionary always holds the most recent
                // outside text and not the displayed one.
                originals[c] = c.Text;
                Set(c, T(c.Text));
            };
            // Drops the entry of a disposed control, so SetLanguage no longer writes to it and the
            // dictionary does not keep holding it.
            c.Disposed += delegate (object s, EventArgs e) { originals.Remove(c); };
        }

        /// <summary>
        /// The only place where this class writes Control.Text. It holds the flag the TextChanged
        /// handler needs to skip the resulting event.
        /// </summary>
        private static void Set(Control c, string text) {
            // When the text would not change, for example in German mode or for a text without a
            // translation, nothing is assigned and the flag is not touched.
            if (c.Text == text) return;
            busy = true;
            // The finally clears the flag even when the assignment throws, so later outside text
            // changes are still caught and translated.
            try { c.Text = text; } finally { busy = false; }
        }

        // Sprache umschalten: alle bekannten Texte neu setzen.
        public static void SetLanguage(bool english) {
            // Set before the loop, because each T call below reads it.
            En = english;
            // Iterates over a copy of the dictionary. A dictionary changed during its own foreach
            // makes enumeration throw InvalidOperationException, and the copy keeps the loop valid
            // even if a text change leads to originals being altered.
            foreach (KeyValuePair<Control, string> kv in new List<KeyValuePair<Control, string>>(originals)) {
                // Always translates from the stored German text. "Speichern" becomes "Save" for
                // true, and for false T returns "Speichern" unchanged, which restores the German
                // text. Calling this with the current value rewrites nothing, because Set skips
                // equal texts.
                Set(kv.Key, T(kv.Value));
                // Queues a repaint for every registered control, including those whose text stayed
                // the same.
                kv.Key.Invalidate();
            }
        }

        /// <summary>
        /// Uses the indexer rather than Dictionary.Add, so a German key listed twice overwrites the
        /// earlier entry instead of throwing. "Taskleiste" and "Aufräumen" each appear twice in the
        /// list and end up as one entry each; the later pair wins.
        /// </summary>
        private static void Add(string de, string en) { exact[de] = en; }

        /// <summary>
        /// Runs once, before the first use of any static member of L, so both tables are complete
        /// before T can run. The field initializers have already created the empty collections by
        /// the time this body fills them.
        /// </summary>
        static L() {
            // ── feste Texte (kurz und vollständig) ─────────────────────────────
            string[] texts = {
                // Menü/Seiten
                "MENÜ","MENU","ALLGEMEIN","GENERAL","STATUS","STATUS","GAMING","GAMING","SYSTEM","SYSTEM",
                "NORNETO","NORNETO",
                // Startseite
                "✦ Norneto Light ist da","✦ Norneto Light is here",
                "Neues Logo + Norneto-Theme","New logo + Norneto theme",
                "Desktop: Taskleiste + Aufräumen","Desktop: taskbar + clean up",
                "Seitenleiste neu sortiert","Sidebar reorganized",
                "Flüssiger beim Scrollen + Ziehen","Smoother scrolling + dragging",
                "Game-Modus + Schnellmenü","Game mode + quick menu",
                "Du wurdest vom Norneto-Team abgemeldet.","You were signed out by the Norneto team.",
                "Dein Norneto-Code wurde gesperrt.","Your Norneto code has been blocked.",
                "✦ Light","✦ Light","✦ System","✦ System","✦ Netz","✦ Network","✦ Komfort","✦ Comfort",
                "✦ Audio","✦ Audio","✦ LIGHT","✦ LIGHT","HDR umschalten","Toggle HDR",
                "Neu: Spiel starten, Farben + Crosshair einstellen, unten das Spiel wählen, speichern.",
                "New: start the game, set colors + crosshair, pick the game below, save.",
                "Das hier gibt es mit Norneto Light – alles von Norneto plus Extras, einmal zahlen, für immer.",
                "This comes with Norneto Light – everything in Norneto plus extras, pay once, keep forever.",
                "Code im Discord-Shop kaufen, dann unter Einstellungen → Konto anmelden.",
                "Buy a code in the Discord shop, then sign in under Settings → Account.",
                "🖥  Helligkeit, Kontrast und Schärfe direkt im Monitor","🖥  Brightness, contrast and sharpness right in the monitor",
                "☀  HDR an/aus per Hotkey","☀  HDR on/off with a hotkey",
                "🎯  Profile pro Spiel: Farben + Crosshair schalten automatisch um","🎯  Per-game profiles: colors + crosshair switch automatically",
                "✏  Crosshair-Editor: dein Crosshair Pixel für Pixel malen","✏  Crosshair editor: draw your crosshair pixel by pixel",
                "🎯  Valorant-Crosshair-Codes übernehmen","🎯  Use Valorant crosshair codes",
                "🧹  Standby-Speicher leeren gegen Ruckler","🧹  Clear standby memory against stutters",
                "🚫  Windows-Debloat: Werbung, Tipps und Müll-Apps weg","🚫  Windows debloat: ads, tips and junk apps gone",
                "🌡  Treiber-Check und Temperatur-Verlauf","🌡  Driver check and temperature history",
                "📶  Ping-Test zu Spiele-Servern in Europa und USA","📶  Ping test to game servers in Europe and the US",
                "🌐  DNS-Test: schnellsten DNS finden und mit einem Klick einstellen","🌐  DNS test: find the fastest DNS and set it with one click",
                "🌌  Live-Wallpaper: animierter Desktop","🌌  Live wallpaper: animated desktop",
                "📂  Desktop räumt sich automatisch auf","📂  Desktop tidies itself up",
                "📋  Zwischenablage-Verlauf und Fokus-Modus","📋  Clipboard history and focus mode",
                "🔗  Setup per Code mit Freunden teilen","🔗  Share your setup with friends by code",
                "☁  Cloud-Sync: neuer PC, alles wieder da","☁  Cloud sync: new PC, everything back",
                "✨  4 exklusive Themes","✨  4 exclusive themes",
                "🎧  Headset ↔ Lautsprecher per Hotkey","🎧  Headset ↔ speakers with a hotkey",
                "🔉  Lautstärke einer App (z.B. Discord) per Hotkey","🔉  Volume of one app (e.g. Discord) with a hotkey",
                // Desktop
                "Taskleiste","Taskbar","Aufräumen","Clean up",
                "Info-Anzeige","Info overlay","Zeit","Time","Farben","Colors","Tweaks","Tweaks","Game-Modus","Game mode",
                "Aktiv","Active","Kein Profil aktiv","No profile active",
                "Dateien automatisch einsortiert","files sorted automatically",
                "Lautstärke einer App","Volume of one app",
                "Hotkey Strg + Alt + ↑ / ↓","Hotkey Ctrl + Alt + ↑ / ↓",
                "Ändert nur die gewählte App, z.B. Discord leiser – ohne aus dem Spiel zu gehen.",
                "Only changes the chosen app, e.g. Discord quieter – without leaving the game.",
                "App","App","Aktualisieren","Refresh","Keine App spielt gerade Ton ab – App starten und aktualisieren.",
                "No app is playing sound – start the app and refresh.","spielt gerade keinen Ton","is not playing sound",
                "Monitor direkt steuern","Control your monitor","Hotkey Strg + Alt + H","Hotkey Ctrl + Alt + H",
                "Schaltet HDR von Windows an/aus – z.B. an für Filme, aus für Shooter.","Turns Windows HDR on/off – e.g. on for movies, off for shooters.",
                "HDR jetzt umschalten","Toggle HDR now","Monitor wird gelesen …","Reading monitor …",
                "Dein Monitor antwortet nicht. Im Monitor-Menü „DDC/CI“ einschalten (bei Laptops geht das nicht).","Your monitor is not responding. Turn on \"DDC/CI\" in the monitor menu (not possible on laptops).",
                "Ändert die Werte direkt im Monitor – wie mit den Tasten am Monitor, nur schneller.","Changes the values right in the monitor – like the monitor buttons, just faster.",
                "Kein HDR-Monitor gefunden","No HDR monitor found","HDR ist","HDR is","an","on","aus","off",
                "Helligkeit (im Monitor)","Brightness (in monitor)","Kontrast (im Monitor)","Contrast (in monitor)","Schärfe (im Monitor)","Sharpness (in monitor)",
                "Speicher-Bereiniger","Memory cleaner","Standby-Speicher leeren","Clear standby memory",
                "Wird geleert … (Windows fragt nach Admin)","Clearing … (Windows asks for admin)","frei","free","Frei","Free",
                "Gegen Ruckler nach langem Spielen: gibt Speicher frei, den Windows nur „vorsorglich“ belegt.","Against stutters after long sessions: frees memory Windows only holds \"just in case\".",
                "Windows-Debloat","Windows debloat","Vorinstallierte Apps entfernen …","Remove preinstalled apps …","Alles umkehrbar (Schalter aus).","Everything can be undone (switch off).",
                "Treiber & Temperaturen","Drivers & temperatures","Treiber-Seite öffnen","Open driver page","Treiber wird gelesen …","Reading driver …",
                "Keine Grafikkarte gefunden.","No graphics card found.","Tage alt","days old","Update empfohlen","update recommended","Treiber","Driver","Sammelt Daten … (alle 5 Sek.)","Collecting data … (every 5 sec)",
                "Profile pro Spiel","Per-game profiles","Automatisch umschalten","Switch automatically",
                "Startet ein Spiel mit Profil, werden seine Farben + Crosshair aktiv. Danach kommt dein normaler Look zurück.","When a game with a profile starts, its colors + crosshair turn on. Afterwards your normal look comes back.",
                "Gespeicherte Profile","Saved profiles","Profil löschen","Delete profile",
                "Neues Profil: Spiel starten, Farben + Crosshair einstellen, dann hier das Spiel wählen und speichern.","New profile: start the game, set colors + crosshair, then pick the game here and save.",
                "Crosshair-Editor","Crosshair editor","Linksklick = Pixel an, Rechtsklick = aus. Farbe wie auf der Crosshair-Seite.","Left click = pixel on, right click = off. Color as on the crosshair page.",
                "Als Crosshair nutzen","Use as crosshair","Leeren","Clear","Standard","Default",
                "Valorant-Crosshair-Code","Valorant crosshair code","Code aus Valorant (Einstellungen → Crosshair → Profil-Code kopieren) einfügen:","Paste a code from Valorant (Settings → Crosshair → copy profile code):",
                "Übernehmen","Apply","Das ist kein gültiger Valorant-Code.","That is not a valid Valorant code.","Übernommen – auf der Crosshair-Seite kannst du es noch anpassen.","Applied – you can still tweak it on the crosshair page.",
                "Erst ein paar Pixel malen.","Draw a few pixels first.","Speichern ging nicht.","Could not save.","Fertig – dein Crosshair ist aktiv.","Done – your crosshair is active.",
                "Setup teilen","Share setup","Dein Farb-Tuning + Crosshair als Code – Freunde fügen ihn ein und haben dein Setup.","Your color tuning + crosshair as a code – friends paste it and get your setup.",
                "Code erstellen + kopieren","Create + copy code","Kopiert ✓","Copied ✓","Code von jemand anderem:","Code from someone else:","Laden","Load",
                "Das ist kein gültiger Setup-Code.","That is not a valid setup code.","Setup übernommen ✓","Setup applied ✓",
                "Cloud-Sync","Cloud sync","Speichert ALLE Einstellungen an deinem Code. Neuer PC? Mit dem Code anmelden, runterladen – fertig.","Stores ALL settings with your code. New PC? Sign in with the code, download – done.",
                "Hochladen","Upload","Lädt hoch …","Uploading …","Gespeichert ✓","Saved ✓","Runterladen","Download","Lädt …","Loading …","Einstellungen geladen ✓","Settings loaded ✓",
                "Kein Code gespeichert.","No code saved.","Einstellungen zu groß.","Settings too large.","Keine Verbindung zum Server.","No connection to the server.","Cloud-Sync gibt es nur mit Norneto Light.","Cloud sync is only available with Norneto Light.",
                "Server hat abgelehnt.","The server refused.","In der Cloud ist noch nichts gespeichert.","Nothing saved in the cloud yet.","Daten aus der Cloud sind kaputt.","Cloud data is broken.",
                "Live-Wallpaper","Live wallpaper","Animierter Desktop-Hintergrund","Animated desktop background",
                "Pausiert automatisch, wenn ein Spiel oder Vollbild läuft – kostet beim Zocken nichts.","Pauses automatically while a game or fullscreen app runs – costs nothing while gaming.",
                "Live-Wallpaper geht auf diesem Windows nicht.","Live wallpaper does not work on this Windows.",
                "Komfort","Comfort","Desktop automatisch aufräumen","Tidy desktop automatically",
                "Neue Dateien auf dem Desktop landen sofort im richtigen Ordner (Einstellungen wie unter Desktop).","New desktop files go straight into the right folder (settings as under Desktop).",
                "Zwischenablage-Verlauf","Clipboard history","Merkt sich die letzten 30 kopierten Texte (nur im Speicher, wird nie gespeichert).","Remembers the last 30 copied texts (memory only, never saved).",
                "Fokus-Modus","Focus mode","Keine Windows-Benachrichtigungen, Taskleiste blendet sich aus.","No Windows notifications, taskbar hides itself.",
                "Fokus-Modus per Strg + Alt + F","Focus mode with Ctrl + Alt + F","Zwischenablage","Clipboard","Kopiert","Copied",
                "Exklusive Themes","Exclusive themes",
                "Verlauf ist aus (oben einschalten).","History is off (turn it on above).","Noch nichts kopiert.","Nothing copied yet.",
                "Fokus-Modus an","Focus mode on","Fokus-Modus aus","Focus mode off",
                "Apps entfernen","Remove apps","Wird gesucht …","Searching …","Ausgewählte entfernen","Remove selected","Schließen","Close",
                "Nichts gefunden – dein Windows ist schon sauber ✓","Nothing found – your Windows is already clean ✓",
                "Neu installieren geht jederzeit über den Microsoft Store. Xbox-Apps sind absichtlich nicht dabei (Game Pass).","You can reinstall any time from the Microsoft Store. Xbox apps are left out on purpose (Game Pass).",
                "Wird entfernt … (kann kurz dauern)","Removing … (may take a moment)","Fertig ✓","Done ✓",
                "Werbe-ID aus","Advertising ID off","Apps bekommen keine Werbe-ID mehr für personalisierte Werbung.","Apps no longer get an advertising ID for personalized ads.",
                "Keine Vorschläge & Tipps","No suggestions & tips","Keine App-Vorschläge im Startmenü und keine Tipp-Popups.","No app suggestions in the start menu and no tip popups.",
                "Keine Bing-Suche im Startmenü","No Bing search in start menu","Die Startmenü-Suche sucht nur noch auf deinem PC.","Start menu search only searches your PC.",
                "Keine Daten für 'maßgeschneiderte' Werbung","No data for 'tailored' ads","Windows nutzt Diagnosedaten nicht für Tipps und Werbung.","Windows does not use diagnostic data for tips and ads.",
                "Copilot-Knopf aus","Copilot button off","Blendet den Copilot-Knopf in der Taskleiste aus.","Hides the Copilot button in the taskbar.",
                "Netz","Network","Spiele","Games","System","System","Cloud","Cloud","Audio: erst 2 Geräte unter Light → Audio wählen","Audio: pick 2 devices under Light → Audio first","LIGHT","LIGHT",
                "Norneto Light","Norneto Light","Die Extras für Light – dein Spiel wird nie angefasst.","The Light extras – your game is never touched.",
                "Netzwerk","Network","Audio","Audio","Ping zu Spiele-Servern","Ping to game servers","Test starten","Start test","Nochmal testen","Test again","Misst …","Measuring …",
                "Misst, wie schnell du die großen Rechenzentren erreichst, in denen viele Online-Spiele laufen.","Measures how fast you reach the big data centers many online games run in.",
                "Frankfurt","Frankfurt","Paris","Paris","London","London","Irland","Ireland","Stockholm","Stockholm","Mailand","Milan","Bahrain","Bahrain","USA Ost","US East","USA West","US West",
                "DNS-Test","DNS test","DNS testen","Test DNS","Nutzen","Use","Zurück auf automatisch","Back to automatic","Keine Verbindung – Internet an?","No connection – is the internet on?",
                "Wird umgestellt … (Windows fragt nach Admin)","Switching … (Windows asks for admin)","Fertig","Done","Abgebrochen","Cancelled",
                "Audiogerät wechseln","Switch audio device","Hotkey Strg + Alt + A","Hotkey Ctrl + Alt + A",
                "Wechselt mit einem Tastendruck zwischen zwei Geräten, z.B. Headset und Lautsprecher – auch mitten im Spiel.","Switches between two devices with one key press, e.g. headset and speakers – even mid-game.",
                "Gerät 1","Device 1","Gerät 2","Device 2","Jetzt wechseln","Switch now","Liste aktualisieren","Refresh list",
                "Mindestens 2 Geräte nötig (Headset + Lautsprecher angeschlossen?)","At least 2 devices needed (headset + speakers plugged in?)",
                "Wechseln ging nicht – 2 verschiedene Geräte wählen.","Couldn't switch – pick 2 different devices.",
                "Audio: erst 2 Geräte unter Light → Audio wählen","Audio: pick 2 devices under Light → Audio first",
                "✦ Norneto Light","✦ Norneto Light","Alles von Norneto plus viele Extras – einmal zahlen, für immer.","Everything in Norneto plus lots of extras – pay once, keep forever.",
                "📶  Ping-Test zu Spiele-Servern in ganz Europa und USA","📶  Ping test to game servers across Europe and the US",
                "🌐  DNS-Test: findet den schnellsten DNS und stellt ihn mit einem Klick ein","🌐  DNS test: finds the fastest DNS and sets it with one click",
                "🎧  Headset ↔ Lautsprecher und App-Lautstärke per Hotkey","🎧  Headset ↔ speakers and app volume with hotkeys",
                "🖥  Monitor direkt steuern, HDR per Hotkey, Live-Wallpaper","🖥  Control your monitor directly, HDR hotkey, live wallpaper",
                "⚡  Speicher-Bereiniger, Windows-Debloat, Treiber-Check","⚡  Memory cleaner, Windows debloat, driver check",
                "🎯  Profile pro Spiel, Crosshair-Editor und Crosshair-Codes","🎯  Per-game profiles, crosshair editor and crosshair codes",
                "☁  Cloud-Sync und Setups per Code teilen","☁  Cloud sync and sharing setups by code",
                "✨  Exklusive Themes, Fokus-Modus, Zwischenablage-Verlauf","✨  Exclusive themes, focus mode, clipboard history",
                "Upgrade auf Light – 19,99 €","Upgrade to Light – €19.99",
                "Code im Discord-Shop kaufen, dann unter Einstellungen → Konto mit dem neuen Code anmelden.","Buy a code in the Discord shop, then sign in with the new code under Settings → Account.",
                "Auflösung","Resolution","Desktop","Desktop","Bequemlichkeiten für Windows – dein Spiel wird nie angefasst.","Comfort tools for Windows – your game is never touched.",
                "Taskleiste","Taskbar","Durchsichtige Taskleiste","Transparent taskbar","Einschalten","Turn on",
                "Look","Look","Blur","Blur","Acryl","Acrylic","Deckkraft (Acryl / Farbe)","Opacity (acrylic / color)","Akzentfarbe statt Schwarz","Accent color instead of black",
                "Normal, wenn ein Fenster maximiert ist","Normal when a window is maximized","Wird beim Beenden von Norneto automatisch wieder normal.","Goes back to normal automatically when Norneto closes.",
                "Hinweis: Auf deinem Windows 11 klappt der Effekt evtl. nur teilweise. Norneto hängt sich absichtlich nicht in den Explorer (wie TranslucentTB), damit kein Virenscanner anschlägt. Unten kannst du die Windows-Transparenz zusätzlich einschalten.",
                "Note: on your Windows 11 the effect may only partly work. Norneto deliberately does not hook into Explorer (like TranslucentTB does) so no antivirus flags it. You can also turn on Windows transparency below.",
                "Windows-Transparenz","Windows transparency","Transparenz-Effekte von Windows","Windows transparency effects",
                "Taskleiste, Startmenü und Fenster leicht durchsichtig (Einstellung von Windows selbst).","Taskbar, start menu and windows slightly see-through (a Windows setting).",
                "Desktop aufräumen","Clean up desktop","Sortiert die Dateien auf deinem Desktop in Ordner (Bilder, Videos, Dokumente …). Es wird nichts gelöscht und du kannst alles mit einem Klick rückgängig machen.",
                "Sorts the files on your desktop into folders (pictures, videos, documents …). Nothing is deleted and you can undo everything with one click.",
                "Verknüpfungen auf dem Desktop lassen","Keep shortcuts on the desktop","Ordner auf dem Desktop lassen","Keep folders on the desktop","Alles in einen Ordner „Aufgeräumt“ packen","Put everything into one folder „Aufgeräumt“",
                "Vorschau","Preview","Rückgängig","Undo","Ordner öffnen","Open folder","Dein Desktop ist schon aufgeräumt. ✓","Your desktop is already tidy. ✓","Desktop konnte nicht gelesen werden.","Couldn't read the desktop.",
                "Profil","Profile","Dein Benutzername und deine Statistiken.","Your username and your stats.","Einstellungen","Settings",
                "Info-Anzeige","Info overlay","Keys","Keys",
                "AN","ON","AUS","OFF","Öffnen","Open","Beenden","Quit","Kopieren","Copy","Kopiert!","Copied!","Gespeichert!","Saved!","Geladen!","Loaded!","Gelöscht","Deleted","Aktiviert","Enabled",
                "Zurückgesetzt","Reset","Hat nicht geklappt","That didn't work","Vorschau","Preview","Optionen","Options","Anzeigen","Show","Norneto läuft weiter","Norneto keeps running",
                "Zum Beenden: Rechtsklick auf das Symbol unten rechts → Beenden.","To quit: right-click the icon in the bottom right → Quit.","Display · Crosshair · FPS Boost","Display · Crosshair · FPS Boost","Freischalten","Unlock",
                "Als Owner anmelden","Sign in as owner","© Norneto · Nutzung nur mit gültigem Code. Weitergabe und Weiterverkauf nicht erlaubt.","© Norneto · Use only with a valid code. Sharing and reselling are not allowed.",
                "Dein Name","Your name","Code","Code","Name","Name","Wähle deinen Namen und gib deinen Code ein.","Choose your name and enter your code.",
                "Bitte gib deinen Namen ein.","Please enter your name.","Bitte gib deinen Code ein.","Please enter your code.","Name und Code passen nicht zusammen.","Name and code don't match.","Das ist kein Norneto-Code.","This is not a Norneto code.",
                "Dieser Code ist ungültig.","This code is invalid.","Dieser Code gehört zu einem anderen PC.","This code belongs to another PC.","Dein Norneto-Code ist abgelaufen. Bitte gib einen neuen Code ein.","Your Norneto code has expired. Please enter a new code.",
                "Dein Norneto-Code wurde gesperrt. Bitte gib einen neuen Code ein.","Your Norneto code has been blocked. Please enter a new code.","Dieser Code wurde gesperrt.","This code has been blocked.","Noch keinen Code? Kaufen auf Discord: sampleseller","No code yet? Buy one on Discord: sampleseller","Nach Updates suchen","Check for updates",
                "Norneto wurde aktualisiert auf","Norneto was updated to","Updates sind nicht eingerichtet.","Updates are not set up.","Update-Info ist ungültig.","Update info is invalid.","Update konnte nicht installiert werden. Starte Norneto neu oder lade die neue Version manuell.","Update could not be installed. Restart Norneto or download the new version manually.",
                "Display Tuning","Display Tuning","Anpassen","Adjust","Ton","Tone","Farbe","Color","Farbton (Hue)","Hue","Sättigung","Saturation","Vibrance (NVIDIA)","Vibrance (NVIDIA)","Rot","Red","Grün","Green",
                "Blau","Blue","Helligkeit","Brightness","Kontrast","Contrast","Temperatur (kalt ↔ warm)","Temperature (cool ↔ warm)","Doppelklick auf einen Regler setzt ihn zurück.","Double-click a slider to reset it.",
                "Presets","Presets","Neutral","Neutral","Lebendig","Vivid","Pop","Pop","Video","Video","Warm","Warm","Klar","Crisp","Vorher / Nachher","Before / After","Gedrückt halten = Original","Hold = original",
                "Zeigt kurz das Original zum Vergleich.","Briefly shows the original to compare.","Tipp für maximale FPS","Tip for maximum FPS","keine NVIDIA-Karte","no NVIDIA card","Designs","Designs",
                "Form","Shape","Umriss","Outline","Mittelpunkt","Center dot","Länge","Length","Dicke","Thickness","Abstand","Gap","Deckkraft","Opacity","Umriss-Dicke","Outline width","Versatz X","Offset X","Versatz Y","Offset Y",
                "Eigene Farbe …","Custom color …","Nur im Spiel zeigen","Only show in game","Spiel wählen …","Pick game …","kein Spiel gewählt","no game picked",
                "Meine Crosshairs","My crosshairs","Speichern","Save","Code kopieren","Copy code","Code einfügen","Paste code","Kein Code","No code","Spiel gemerkt!","Game saved!","Kein Spiel erkannt","No game detected",
                "Kreuz","Cross","T-Kreuz","T-cross","Punkt","Dot","Kreis","Circle","Zielkreuz","Scope","Plus","Plus","X","X","Pfeil","Arrow","Linksklick = laden · Rechtsklick = löschen","Left-click = load · Right-click = delete",
                "FPS Boost","FPS Boost","Optimierungen","Optimizations","Alle anwenden","Apply all","Alles rückgängig","Undo all","Alles aktiv!","All active!","Original wiederhergestellt","Original restored",
                "Höchstleistungs-Modus","Max performance mode","CPU und GPU takten nicht mehr runter.","CPU and GPU stop clocking down.","Windows-Spielmodus an","Windows Game Mode on","Spiel bekommt Vorrang, keine Updates.","Game gets priority, no updates.",
                "Vollbild-Optimierungen aus","Fullscreen optimizations off","Echtes Vollbild, oft weniger Input-Lag.","True fullscreen, often less input lag.","Hintergrund-Apps stoppen","Stop background apps","Store-Apps laufen nicht mehr heimlich.","Store apps stop running in secret.",
                "Xbox-Aufnahme aus","Xbox recording off","Keine Dauer-Aufnahme im Hintergrund.","No constant background recording.","Game Bar Overlay aus","Game Bar overlay off","Win+G-Overlay lädt nicht mehr mit.","Win+G overlay no longer loads.",
                "Benachrichtigungen aus","Notifications off","Keine Popups mitten im Spiel.","No popups in the middle of a game.","Windows-Tipps aus","Windows tips off","Keine Werbung und Vorschläge.","No ads or suggestions.",
                "Transparenz-Effekte aus","Transparency off","Weniger Arbeit für die GPU.","Less work for the GPU.","Animationen aus","Animations off","Fenster reagieren sofort.","Windows react instantly.",
                "Mausbeschleunigung aus","Mouse acceleration off","Gleichmäßigeres Zielen.","More consistent aiming.","Shift-Popup aus","Shift popup off","Kein Fenster bei 5x Shift im Spiel.","No window when pressing Shift 5x in game.",
                "Dein System","Your system","Aufräumen","Clean up","Jetzt aufräumen","Clean up now","Alte Temp-Dateien werden gezählt …","Counting old temp files …","Alte Temp-Dateien: fast nichts – alles sauber ✓","Old temp files: almost nothing – all clean ✓",
                "Räume auf …","Cleaning up …","Bildwiederholrate: unbekannt","Refresh rate: unknown","Strom: Netzteil angeschlossen ✓","Power: plugged in ✓","Strom: AKKU – für volle FPS das Netzteil anschließen!","Power: BATTERY – plug in for full FPS!",
                "Strom: unbekannt","Power: unknown","Grafikkarte: unbekannt","Graphics card: unknown","GPU-Temperatur","GPU temperature","GPU-Auslastung","GPU load","CPU-Auslastung","CPU load",
                "Arbeitsspeicher (RAM)","Memory (RAM)","Uhrzeit","Clock","Position und Größe","Position and size","Oben links","Top left","Oben rechts","Top right","Unten links","Bottom left","Unten rechts","Bottom right",
                "Klein","Small","Mittel","Medium","Groß","Large","Nur im Spiel zeigen (Spiel wird auf der Crosshair-Seite gewählt)","Only show in game (game is picked on the Crosshair page)",
                "Die Werte kommen von Windows und dem NVIDIA-Treiber – das Spiel wird nie angefasst.","Values come from Windows and the NVIDIA driver – the game is never touched.",
                "Design","Design","Akzentfarbe","Accent color","Hintergrund","Background","Feinschliff","Fine-tuning","Neon-Leuchten","Neon glow","Ecken-Rundung","Corner radius","Farbverlauf im Hintergrund","Background gradient","Design zurücksetzen","Reset design",
                "Mach Norneto zu deinem Look – alles ändert sich sofort.","Make Norneto your own – everything changes instantly.",
                "Mitternacht","Midnight","Schwarz","Black","Graphit","Graphite","Lila Nacht","Purple night","Wald","Forest","Ozean","Ocean","Blutrot","Blood red","Mokka","Mocha",
                "Allgemeine Optionen und Infos.","General options and info.","Allgemein","General","Mit Windows starten","Start with Windows","Startet versteckt unten rechts in der Taskleiste und lädt deine letzten Einstellungen.","Starts hidden in the taskbar and loads your last settings.",
                "Konto","Account","Abmelden","Sign out","Owner-Passwort","Owner password","Falsches Passwort.","Wrong password.","Anmelden","Sign in","Abbrechen","Cancel","Als Rolle testen:","Test as role:","Aus","Off","Owner","Owner","Nicht angemeldet","Not signed in","Wirklich abmelden? Danach musst du Name und Code neu eingeben.","Really sign out? You'll need to enter your name and code again.",
                "Einstellungen sichern","Back up settings","Exportieren …","Export …","Importieren …","Import …","Exportiert!","Exported!","Importiert!","Imported!","Gut zu wissen","Good to know","Farben und Crosshair zurücksetzen","Reset colors and crosshair","Sprache","Language",
                "Erstelle Codes für deine Käufer. Nur du siehst diese Seite.","Create codes for your buyers. Only you can see this page.","Neuer Code","New code","Code erstellen","Create code","Ausgestellte Codes","Issued codes",
                "Notiz (optional, nur für dich – z. B. wer den Code gekauft hat)","Note (optional, only for you – e.g. who bought the code)",
                "Schick deinem Käufer nur den Code – seinen Namen wählt er selbst.","Just send your buyer the code – they choose their own name.",
                "Code kopiert!","Code copied!","Aus Liste entfernen","Remove from list","Erstellt","Created","Notiz","Note","Dauer","Duration","Lifetime","Lifetime","1 Monat","1 month","1 Tag","1 day",
                "Farben ausschalten","Turn colors off","Farben einschalten","Turn colors on","Crosshair verstecken","Hide crosshair","Crosshair zeigen","Show crosshair"};
            // The entries alternate German and English. The i + 1 bound drops a trailing unpaired
            // entry instead of reading past the end.
            for (int i = 0; i + 1 < texts.Length; i += 2) Add(texts[i], texts[i + 1]);

            // ── hintere Satzbausteine (längste zuerst, damit Strg+Alt+Shift vor Strg+Alt greift)
            string[] parts = {
                "Strg + Alt + Shift","Ctrl + Alt + Shift","Strg + Alt","Ctrl + Alt","Strg+Alt+Shift","Ctrl+Alt+Shift","Strg+Alt","Ctrl+Alt",
                "zeigt/versteckt es.","shows/hides it.","zeigt/versteckt sie.","shows/hides it.","Pixelgenau und symmetrisch.","Pixel-perfect and symmetrical.",
                "Kleine Anzeige in der Bildschirmecke.","Small overlay in a screen corner.",
                "Ändert nur Windows – dein Spiel wird nie angefasst. Alles ist umkehrbar.","Only changes Windows – your game is never touched. Everything can be undone.",
                "Vibrance läuft direkt im Grafiktreiber und kostet keine Leistung. Sättigung, Farbton und RGB laufen über Windows und können ein kleines bisschen kosten.","Vibrance runs in the graphics driver and costs no performance. Saturation, hue and RGB run through Windows and may cost a tiny bit.",
                "•  Norneto öffnet, liest oder verändert kein anderes Programm.","•  Norneto never opens, reads or changes any other program.",
                "•  Spiele im Modus „Rahmenlos“ starten, sonst ist das Crosshair evtl. unsichtbar.","•  Run games in borderless mode, otherwise the crosshair may be invisible.",
                "Preset: Eigene","Preset: Custom","Filter: bereit","Filter: ready","Filter: nicht verfügbar","Filter: unavailable","Vibrance: bereit","Vibrance: ready","Vibrance: keine NVIDIA-Karte","Vibrance: no NVIDIA card",
                "Farben: AN","Colors: ON","Farben: AUS","Colors: OFF","Crosshair: im Spiel","Crosshair: in game","Crosshair: AN","Crosshair: ON","Crosshair: AUS","Crosshair: OFF",
                " aktiv"," active","Farben AN","Colors ON","Farben AUS","Colors OFF","Crosshair AN","Crosshair ON","Crosshair AUS","Crosshair OFF",
                "Angemeldet als","Signed in as","Lizenz: ","License: ","Owner · Lifetime","Owner · Lifetime","(noch ","("," Tage)"," days left)"," Std.)"," h left)"," Min.)"," min left)","bis ","until ",
                "Bildwiederholrate: nur ","Refresh rate: only ","Bildwiederholrate: ","Refresh rate: "," Hz – möglich sind "," Hz – possible: ","Auf ","Set to "," Hz stellen"," Hz","Jetzt ","Now ",
                "Grafikkarte: ","Graphics card: ","Treiber: ","Driver: ","Alte Temp-Dateien: ","Old temp files: "," können gelöscht werden"," can be deleted"," frei!"," freed!",
                "Alte temporäre Dateien (","Delete old temporary files (",") löschen?",")?","Es werden nur Dateien gelöscht, die älter als 1 Tag sind. Dateien in Benutzung bleiben.","Only files older than 1 day are deleted. Files in use are kept.",
                "Erstellt und kopiert:","Created and copied:"," · gültig "," · valid "," Codes"," codes"," Monat"," month"," Tag"," day","Diesen Code aus deiner Liste entfernen?","Remove this code from your list?",
                "Hinweis: Der Code selbst bleibt gültig, er verschwindet nur aus der Liste.","Note: the code itself stays valid, it only disappears from the list.","Klick ins Spiel","Click into the game",
                "Dieser Code ist abgelaufen","This code has expired","Norneto läuft bereits.","Norneto is already running.","Du findest es unten rechts in der Taskleiste.","You'll find it in the bottom right of the taskbar.",
                "Fehler: ","Error: ","Am schnellsten","Fastest","Aktuell","Current","Jetzt aktiv","Now active","Norneto Light · Lifetime","Norneto Light · Lifetime",
                " Dateien werden einsortiert."," files will be sorted."," Datei wird einsortiert."," file will be sorted."," einsortiert"," sorted"," übersprungen (gerade geöffnet?)"," skipped (open right now?)",". Rückgängig geht jederzeit.",". You can undo any time."," zurück auf den Desktop"," back on the desktop"," gingen nicht (gerade geöffnet?)"," failed (open right now?)",
                "Bilder:","Pictures:","Videos:","Videos:","Musik:","Music:","Dokumente:","Documents:","Archive:","Archives:","Programme:","Programs:","Verknüpfungen:","Shortcuts:","Ordner:","Folders:","Sonstiges:","Other:"
            };
            // Same pairing as the whole-text list, with German keys at even positions. Keys given
            // twice, such as "zeigt/versteckt es." and "zeigt/versteckt sie.", are different
            // strings and stay as separate entries.
            for (int i = 0; i + 1 < parts.Length; i += 2)
                phrases.Add(new KeyValuePair<string, string>(parts[i], parts[i + 1]));
            // Orders keys by length, longest first. Trace with "Bildwiederholrate: nur 60 Hz –
            // möglich sind 144": "Bildwiederholrate: nur " (23 characters) is replaced before
            // "Bildwiederholrate: " (19), giving "Refresh rate: only 60 …"; then " Hz – möglich
            // sind " gives "… 60 Hz – possible: 144". In the other order the result would read
            // "Refresh rate: nur 60 …". List.Sort is not stable, so keys of equal length end up in
            // no fixed relation to their order in the array.
            phrases.Sort(delegate (KeyValuePair<string, string> a, KeyValuePair<string, string> b) { return b.Key.Length.CompareTo(a.Key.Length); });
        }
    }
}
