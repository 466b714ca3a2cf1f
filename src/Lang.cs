/*
 * Holds every text the mod shows as one table of token, English and German triples, and hands it
 * to Jotunn's localization in Register, which has to run before T can return translated text. T
 * looks a token up through the game's own Localization instance with a "$" in front, then fills
 * {0}-style placeholders with string.Format. Keys yields the tokens in table order for code that
 * needs the full list. Current maps the game's selected language onto Language: "German" gives
 * German, and every other language, or no Localization instance at all, gives English.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using Sundial.Core;

namespace Sundial
{
    /// <summary>
    /// The mod's texts: English and German tokens, $key references filled in by the localization system.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Each entry is (token, English, German). T fills the {0} and {1} placeholders, so both
        /// languages of an entry must use the same numbered placeholders: ring_spot_between needs
        /// two arguments, while sundial_say and the degree texts ring_wrong_sky and
        /// sundial_built_for need one. Some texts also carry $KEY_AltPlace and $KEY_Use references,
        /// which are not format placeholders and stay in the string for the game's Localize call in
        /// T. A stray literal brace in a text makes string.Format throw, and T then shows the text
        /// with its placeholders unfilled.
        /// </summary>
        static readonly (string key, string en, string de)[] Texts =
        {
            ("piece_sundial", "Sundial", "Sonnenuhr"),
            ("piece_sundial_desc", "A stone pedestal with an engraved bronze dial. The gnomon's edge is set for the sky it is built under. Align it to north and the shadow tells the hour; by moonlight it is twelve hours off.",
                "Ein Steinsockel mit gravierter Bronzescheibe. Die Kante des Schattenstabs ist auf den Himmel eingestellt, unter dem die Uhr gebaut wird. Nach Norden ausgerichtet zeigt der Schatten die Stunde; im Mondlicht geht sie zwölf Stunden versetzt."),
            ("piece_sundial_blackmarble", "Sundial (Black Marble)", "Sonnenuhr (Schwarzer Marmor)"),
            ("piece_sundial_grausten", "Sundial (Grausten)", "Sonnenuhr (Grausten)"),
            ("piece_suncircle", "Sun Circle", "Sonnenkreis"),
            ("piece_suncircle_blackmarble", "Sun Circle (Black Marble)", "Sonnenkreis (Schwarzer Marmor)"),
            ("piece_suncircle_grausten", "Sun Circle (Grausten)", "Sonnenkreis (Grausten)"),
            ("piece_suncircle_desc", "A paved stone circle round a standing stone with a bronze ball on top: a great sundial for the heart of a hall. Lay it out, find north with two equal shadows, and the hour stones are raised where the shadow points at each hour.",
                "Ein gepflasterter Steinkreis um einen Menhir mit Bronzekugel: eine große Sonnenuhr für die Mitte deines Hofs. Anlegen, mit zwei gleich langen Schatten Norden finden, dann werden die Stundensteine dort aufgerichtet, wohin der Schatten zu jeder Stunde zeigt."),
            ("suncircle_find_north", "The hour stones lie ready. First find north: mark the tip of the stone's shadow in the morning ($KEY_AltPlace + $KEY_Use), then again when it touches the chalk circle in the afternoon.",
                "Die Stundensteine liegen bereit. Finde zuerst Norden: markiere vormittags die Spitze des Schattens ($KEY_AltPlace + $KEY_Use) und noch einmal, wenn sie nachmittags den Kreidekreis berührt."),
            ("suncircle_find_north_eye", "Or quickly, by eye: the chalk line shows where XII will stand – stand still and turn it north with $KEY_AltPlace + mouse wheel (north is up on the map).",
                "Oder schnell nach Augenmaß: die Kreidelinie zeigt, wo XII stehen wird – bleib stehen und dreh sie mit $KEY_AltPlace + Mausrad nach Norden (auf der Karte ist Norden oben)."),
            ("sundial_msg_turning", "The plate is still turning – mark when it stands still.",
                "Die Scheibe dreht sich noch – markiere, wenn sie stillsteht."),
            ("suncircle_raising", "The hour stones are being raised …", "Die Stundensteine werden aufgerichtet …"),
            ("suncircle_msg_nostones", "No hour stones stand yet – find north first.",
                "Noch stehen keine Stundensteine – finde zuerst Norden."),
            ("suncircle_msg_offpaving", "The shadow tip falls beyond the paving – mark it nearer to noon.",
                "Die Schattenspitze fällt über das Pflaster hinaus – markiere näher am Mittag."),
            ("suncircle_msg_aligned", "Halfway between the marks lies north – the hour stones are raised by it ({0}).",
                "Genau zwischen den Marken liegt Norden – danach werden die Stundensteine aufgerichtet ({0})."),
            ("item_sundial_ring", "Ring Dial", "Bauernring"),
            ("item_sundial_ring_desc", "A bronze ring on a cord, as farmers carried them. Hold it up against the sun: through a small hole a spot of light falls on the hours engraved inside. It needs no north, wherever you are. But one mark serves morning and afternoon alike, and around noon, when the sun hardly climbs, it is vague. Engraved for the sky of most lands (45° north).",
                "Ein Bronzering an einer Schnur, wie ihn die Bauern trugen. Halte ihn gegen die Sonne: durch ein kleines Loch fällt ein Lichtpunkt auf die Stunden, die innen eingraviert sind. Norden braucht er nicht, wo du auch bist. Doch dieselbe Marke gilt für Vormittag und Nachmittag, und um Mittag, wenn die Sonne kaum noch steigt, ist er ungenau. Graviert für den Himmel der meisten Länder (45° Nord)."),
            ("ring_swinging", "The ring swings on its cord …", "Der Ring pendelt an seiner Schnur aus …"),
            ("ring_spot_at", "The spot of light stands at {0}", "Der Lichtpunkt steht bei {0}"),
            ("ring_spot_between", "The spot of light stands between {0} and {1}", "Der Lichtpunkt steht zwischen {0} und {1}"),
            ("ring_beyond", "The spot of light stands beyond XII", "Der Lichtpunkt steht jenseits von XII"),
            ("ring_noon", "around noon – near noon the ring tells no more", "um die Mittagszeit – genauer sagt es der Ring um Mittag nicht"),
            ("ring_sun_east", "the sun is in the east", "die Sonne steht im Osten"),
            ("ring_sun_west", "the sun is in the west", "die Sonne steht im Westen"),
            ("ring_nolight_cloud", "The sun is hidden – no light falls through the hole.", "Die Sonne ist verdeckt – kein Licht fällt durch das Loch."),
            ("ring_nolight_low", "The sun is too low for the ring.", "Die Sonne steht zu tief für den Ring."),
            ("ring_nolight_dark", "Too dark – the moon's light is too weak for the ring.", "Zu dunkel – für den Ring ist das Mondlicht zu schwach."),
            ("ring_nolight_dim", "Too dark here – no sunbeam reaches the ring.", "Hier ist es zu dunkel – kein Sonnenstrahl erreicht den Ring."),
            ("ring_nolight_shade", "No sunlight here – step out into the sun.", "Hier fällt kein Sonnenlicht hin – geh hinaus in die Sonne."),
            ("ring_wrong_sky", "Engraved for {0}° north – under this sky it reads wrong.",
                "Für {0}° Nord graviert – unter diesem Himmel geht er falsch."),
            ("ring_put_away", "use it again to put it away", "erneut benutzen zum Wegstecken"),
            ("sundial_shadow", "Shadow on {0}", "Schatten auf {0}"),
            ("sundial_moonshadow", "Moon shadow on {0}", "Mondschatten auf {0}"),
            ("sundial_noshadow_cloud", "No shadow – the sun is hidden.", "Kein Schatten – die Sonne ist verdeckt."),
            ("sundial_noshadow_low", "The sun is too low to cast a shadow.", "Die Sonne steht zu tief für einen Schatten."),
            ("sundial_noshadow_dark", "No shadow – it is too dark.", "Kein Schatten – es ist zu dunkel."),
            ("sundial_shaded", "The dial lies in the shade.", "Die Uhr liegt im Schatten."),
            ("sundial_built_for", "made for {0}° north", "gebaut für {0}° Nord"),
            ("sundial_aligned", "aligned to north", "eingenordet"),
            ("sundial_by_eye", "aligned by eye", "nach Augenmaß ausgerichtet"),
            ("sundial_wheel", "Mouse wheel", "Mausrad"),
            ("sundial_turn", "Turn by eye (while standing)", "Nach Augenmaß drehen (im Stehen)"),
            ("suncircle_msg_noground", "The ground under the Sun Circle was left as it is – something built or a ward is too close.",
                "Der Boden unter dem Sonnenkreis bleibt, wie er ist – etwas Gebautes oder eine Schutzrune ist zu nah."),
            ("sundial_snap_bottom", "Bottom centre", "Unten Mitte"),
            ("sundial_snap_top", "Top centre", "Oben Mitte"),
            ("sundial_snap_corner", "Bottom corner", "Ecke unten"),
            ("sundial_snap_edge", "Bottom edge", "Kante unten"),
            ("sundial_read", "Read closely", "Genau ablesen"),
            ("sundial_mark", "Mark the shadow tip", "Schattenspitze markieren"),
            ("sundial_mark2", "Set the second mark", "Zweite Marke setzen"),
            ("sundial_wipe", "hold: wipe the chalk", "halten: Kreide wegwischen"),
            ("sundial_wait_circle", "Mark again when the shadow tip touches the chalk circle after noon.",
                "Berührt die Schattenspitze nach Mittag den Kreidekreis, markiere erneut."),
            ("sundial_tip_near", "The shadow tip touches the chalk circle.", "Die Schattenspitze berührt den Kreidekreis."),
            ("sundial_tip_spot", "The shadow tip lies right on the chalk circle – mark it now!", "Die Schattenspitze liegt genau auf dem Kreidekreis – jetzt markieren!"),
            ("sundial_tip_coming", "The shadow tip is nearing the chalk circle.", "Die Schattenspitze nähert sich dem Kreidekreis."),
            ("sundial_msg_chime", "{0}: the shadow tip is reaching the chalk circle.", "{0}: Die Schattenspitze erreicht den Kreidekreis."),
            ("sundial_prec_exact", "spot on", "aufs Haar genau"),
            ("sundial_prec_fine", "very precisely", "sehr genau"),
            ("sundial_prec_good", "fairly well", "recht genau"),
            ("sundial_prec_rough", "only roughly – measure again for a finer setting", "nur grob – miss noch einmal für mehr Genauigkeit"),
            ("sundial_msg_mark1", "Chalk mark set. Mark the tip again when its shadow touches the circle after noon.",
                "Kreidemarke gesetzt. Markiere die Spitze erneut, wenn ihr Schatten nach Mittag den Kreis berührt."),
            ("sundial_msg_notequal", "The shadow is not as long as the first one yet – its tip has to touch the chalk circle.",
                "Der Schatten ist noch nicht so lang wie der erste – seine Spitze muss den Kreidekreis berühren."),
            ("sundial_msg_tooclose", "Too soon – wait until the shadow has swung past noon.",
                "Zu früh – warte, bis der Schatten über Mittag gewandert ist."),
            ("sundial_msg_aligned", "Halfway between the marks lies north – you turn the dial plate to it ({0}).",
                "Genau zwischen den Marken liegt Norden – du drehst die Scheibe danach ({0})."),
            ("sundial_msg_toolong", "The shadow is already longer than the first – its tip has passed the chalk circle. It comes round again tomorrow at this time.",
                "Der Schatten ist schon länger als der erste – seine Spitze ist über den Kreidekreis hinaus. Morgen um diese Zeit kommt sie wieder."),
            ("sundial_msg_wiped", "You wipe the chalk off.", "Du wischst die Kreide weg."),
            ("sundial_msg_noshadow", "There is no shadow to mark.", "Es gibt keinen Schatten zum Markieren."),
            ("sundial_msg_offplate", "The shadow tip falls beside the plate – mark it nearer to noon.", "Die Schattenspitze fällt neben die Scheibe – markiere näher am Mittag."),
            ("sundial_say", "It is {0}.", "Es ist {0}."),
        };

        /// <summary>Every token the mod defines.</summary>
        internal static IEnumerable<string> Keys { get { foreach (var (k, _, _) in Texts) yield return k; } }

        /// <summary>Tells the localization system about the mod's texts.</summary>
        public static void Register()
        {
            // GetLocalization returns the localization object Jotunn keeps for this mod, and both
            // languages go into that one object.
            var loc = LocalizationManager.Instance.GetLocalization();
            var en = new Dictionary<string, string>();
            var de = new Dictionary<string, string>();
            // One pass fills both dictionaries. The indexer overwrites rather than throws, so a
            // token listed twice would quietly keep its last pair of texts in both languages.
            foreach (var (key, e, d) in Texts) { en[key] = e; de[key] = d; }
            // The language names must match the game's own names. "German" here is the same string
            // that Current compares against, so a game shown in German picks up the third field of
            // each entry.
            loc.AddTranslation("English", en);
            // Only these two languages are registered, matching the two text columns of Texts.
            // Another language would need its own column in the table and its own AddTranslation
            // call.
            loc.AddTranslation("German", de);
        }

        /// <summary>A formatted text under the game's own language.</summary>
        public static string T(string token, params object[] args)
        {
            // With no Localization instance, the bare token comes back untranslated and without
            // the "$", so T("sundial_msg_wiped") gives "sundial_msg_wiped". With an instance,
            // "$sundial_msg_wiped" resolves to "You wipe the chalk off." in an English game and
            // "Du wischst die Kreide weg." in a German one.
            string text = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            // Without arguments there is no formatting at all, so a text like "It is {0}." comes
            // back with its placeholder still in it, and literal braces are kept as written.
            if (args == null || args.Length == 0) return text;
            // For example, T("sundial_say", "XII") localizes to "It is {0}." and formats to "It is
            // XII.". If a text asks for more arguments than were passed, such as ring_spot_between
            // with only one, or holds a stray brace, string.Format throws FormatException. The
            // localized text is then returned unformatted instead of failing the caller.
            try { return string.Format(text, args); }
            catch (System.FormatException) { return text; }
        }

        /// <summary>The language the game is shown in, by its own localization (English or German).</summary>
        public static Language Current =>
            Localization.instance != null && Localization.instance.GetSelectedLanguage() == "German" ? Language.German : Language.English;
    }
}
