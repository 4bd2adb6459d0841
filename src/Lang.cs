/*
 * Stores every display text of the mod as key, English and German triples, plus the names and
 * descriptions of the calm posts, calm stones and warden chests, which are generated from parallel
 * tables indexed by family and tier. Register collects both sources into one English and one
 * German dictionary and hands them to the mod's Jotunn localization. T then resolves a key through
 * the game's current language and fills its numbered placeholders with the given arguments. Keys
 * are stored without the leading dollar sign; T adds it at lookup, so callers pass bare keys such
 * as "fg_tent_comfort".
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;

namespace FeelGood
{
    // All display texts of the mod in one place, English and German, registered with Jotunn's
    // localization.
    public static class Lang
    {
        /// <summary>
        /// Each entry is key, English text and German text, and the two texts of an entry must
        /// carry the same numbered placeholders, because T formats whichever language is active
        /// with the same arguments. For example, "fg_post_radius" uses {0}, {1} and {2} in both
        /// languages, so its callers must pass three values. A literal brace would be read as a
        /// placeholder by string.Format, which T catches and then returns the raw text. Tokens such
        /// as $KEY_Use and $KEY_AltPlace are stored exactly as written in both languages. Register
        /// writes these entries after the generated post texts, so a key that also comes out of
        /// PostTexts ends up with the text from this table.
        /// </summary>
        private static readonly (string key, string en, string de)[] Texts = new[]
        {
            // The quick search in the inventory
            ("fg_search_hint", "Search…", "Suchen…"),

            // Armour
            ("fg_equip_title", "Equipment", "Ausrüstung"),
            ("fg_slot_helmet", "Head", "Kopf"),
            ("fg_slot_chest", "Chest", "Brust"),
            ("fg_slot_legs", "Legs", "Beine"),
            ("fg_slot_cape", "Cape", "Umhang"),
            ("fg_slot_utility", "Utility", "Gürtel & Zubehör"),
            ("fg_slot_trinket", "Trinket", "Schmuckstück"),
            ("fg_slot_old", "Old hand slot", "Alter Handplatz"),
            ("fg_slot_old_hint", "Left over from an older version. Drag it into the inventory; it moves there by itself as soon as there is room.", "Aus einer älteren Version übrig. Ins Inventar ziehen; sobald Platz ist, wandert es von selbst dorthin."),
            ("fg_equip_hint", "Drag an item here or right-click it in the inventory to put it on.", "Gegenstand hierher ziehen oder im Inventar rechts anklicken, um ihn anzulegen."),
            ("fg_equip_full", "No room in the inventory: {0} stays in its equipment slot.", "Kein Platz im Inventar: {0} bleibt im Ausrüstungsplatz."),
            ("fg_equip_noslot", "That cannot be worn.", "Das lässt sich nicht anlegen."),
            ("fg_equip_hands", "Weapons, shields and tools stay in the inventory, as usual.", "Waffen, Schilde und Werkzeuge bleiben wie gewohnt im Inventar."),

            // The quiver in the utility slot
            ("fg_quiver_title", "Quiver", "Köcher"),
            ("fg_quiver_slot", "Quiver slot", "Köcherplatz"),
            ("fg_quiver_slot_hint", "Drag arrows or bolts here. The bow takes them from the quiver and moves on to the next stack by itself; right-click a stack to shoot that kind first.", "Pfeile oder Bolzen hierher ziehen. Der Bogen nimmt sie aus dem Köcher und greift von selbst zum nächsten Stapel; Rechtsklick auf einen Stapel schießt diese Sorte zuerst."),
            ("fg_quiver_none", "Put on a quiver first (utility slot).", "Lege zuerst einen Köcher an (Gürtelplatz)."),
            ("fg_quiver_small", "This quiver has no more room.", "In diesem Köcher ist kein Platz mehr."),
            ("fg_quiver_only", "Only arrows and bolts go into a quiver.", "In einen Köcher passen nur Pfeile und Bolzen."),
            ("fg_quiver_off", "Quivers are switched off on this server; the arrows inside stay safe.", "Köcher sind auf diesem Server abgeschaltet; die Pfeile darin bleiben erhalten."),
            ("fg_quiver_tip_cap", "Holds {0} stacks of arrows or bolts", "Fasst {0} Stapel Pfeile oder Bolzen"),
            ("fg_quiver_tip_weight", "Arrows inside weigh {0} less", "Pfeile darin wiegen {0} weniger"),
            ("fg_quiver_tip_draw", "Drawing a bow costs {0} less stamina", "Bogenspannen kostet {0} weniger Ausdauer"),
            ("fg_quiver_tip_empty", "Empty.", "Leer."),
            ("fg_quiver_tip_holds", "Holds:", "Enthält:"),
            ("fg_quiver_1", "Hunter's Quiver", "Jägerköcher"),
            ("fg_quiver_1_desc", "A bark quiver bound with deer hide, worn in the utility slot. It holds stacks of arrows or bolts, and the bow draws from it by itself.", "Ein Rindenköcher mit Hirschlederriemen für den Gürtelplatz. Er fasst Stapel von Pfeilen oder Bolzen, und der Bogen bedient sich von selbst daraus."),
            ("fg_quiver_2", "Iron-Banded Quiver", "Eisenbeschlagener Köcher"),
            ("fg_quiver_2_desc", "Elder bark held by iron bands and troll hide. Holds more arrows, carries them lighter and steadies the draw.", "Uralte Rinde, von Eisenbändern und Trollhaut gehalten. Fasst mehr Pfeile, trägt sie leichter und macht den Zug ruhiger."),
            ("fg_quiver_3", "Lox Hide Quiver", "Loxlederköcher"),
            ("fg_quiver_3_desc", "Dark wood and lox hide, stitched with linen and needles. A hunter's pride on the plains.", "Dunkles Holz und Loxleder, mit Leinen und Nadeln genäht. Der Stolz eines Jägers in den Ebenen."),
            ("fg_quiver_4", "Carapace Quiver", "Panzerköcher"),
            ("fg_quiver_4_desc", "Yggdrasil wood and seeker carapace, sealed with eitr. Holds the most and weighs almost nothing.", "Yggdrasilholz und Sucherpanzer, mit Eitr versiegelt. Fasst am meisten und wiegt fast nichts."),

            // The tailor's dummy and the transmog
            ("fg_tm_station", "Tailor's Dummy", "Schneiderpuppe"),
            ("fg_tm_station_desc", "Armour and weapons take on the look of another item of the same kind. Stats, quality, durability, set bonus and enchantments stay.", "Rüstung und Waffen nehmen das Aussehen eines anderen Stücks derselben Art an. Werte, Qualität, Haltbarkeit, Setbonus und Verzauberungen bleiben."),
            ("fg_tm_use", "Change the look", "Aussehen ändern"),
            ("fg_tm_off", "The tailor's dummy is switched off on this server.", "Die Schneiderpuppe ist auf diesem Server abgeschaltet."),
            ("fg_tm_targets", "Item", "Gegenstand"),
            ("fg_tm_sources", "New look", "Neues Aussehen"),
            ("fg_tm_apply", "Apply", "Übernehmen"),
            ("fg_tm_reset", "Own look", "Eigenes Aussehen"),
            ("fg_tm_original", "{0} (own look)", "{0} (eigenes Aussehen)"),
            ("fg_tm_kind", "Kind: {0}. Only looks of the same kind fit.", "Art: {0}. Nur Aussehen derselben Art passt."),
            ("fg_tm_kind_one", "one-handed", "einhändig"),
            ("fg_tm_kind_two", "two-handed", "zweihändig"),
            ("fg_tm_kind_bow", "bow", "Bogen"),
            ("fg_tm_kind_shield", "Shield", "Schild"),
            ("fg_tm_keeps", "Only the look changes: stats, quality, durability, set bonus and enchantments stay.", "Nur das Aussehen ändert sich: Werte, Qualität, Haltbarkeit, Setbonus und Verzauberungen bleiben."),
            ("fg_tm_free", "No cost.", "Kostenlos."),
            ("fg_tm_tooltip", "Look: {0}", "Aussehen: {0}"),
            ("fg_tm_done", "{0} now looks like {1}.", "{0} sieht jetzt aus wie {1}."),
            ("fg_tm_reset_done", "{0} has its own look again.", "{0} hat wieder sein eigenes Aussehen."),
            ("fg_tm_none_targets", "You carry no armour or weapon that can take a new look.", "Du trägst keine Rüstung und keine Waffe bei dir, die ein neues Aussehen annehmen kann."),
            ("fg_tm_none_sources", "No other item of this kind in your inventory. Bring one along to take its look.", "Kein anderes Stück dieser Art im Inventar. Bring eines mit, um sein Aussehen zu übernehmen."),
            ("fg_tm_none_known", "You know no other item of this kind yet.", "Du kennst noch kein anderes Stück dieser Art."),
            ("fg_tm_no_target", "Choose an item first.", "Wähle zuerst einen Gegenstand."),
            ("fg_tm_not_kind", "Only armour, capes, weapons and shields can change their look.", "Nur Rüstung, Umhänge, Waffen und Schilde können ihr Aussehen ändern."),
            ("fg_tm_no_look", "Choose a look first.", "Wähle zuerst ein Aussehen."),
            ("fg_tm_other_kind", "That look does not fit: it has to be the same kind of item.", "Dieses Aussehen passt nicht: Es muss dieselbe Art Gegenstand sein."),
            ("fg_tm_no_model", "That item has no model to show.", "Dieser Gegenstand hat kein Modell, das sich zeigen ließe."),
            ("fg_tm_same", "An item cannot take its own look.", "Ein Gegenstand kann nicht sein eigenes Aussehen übernehmen."),
            ("fg_tm_already", "It already looks like that.", "Es sieht schon so aus."),
            ("fg_tm_not_owned", "You need that item with you to take its look.", "Du brauchst diesen Gegenstand bei dir, um sein Aussehen zu übernehmen."),
            ("fg_tm_cost_missing", "You lack the materials for that.", "Dafür fehlen dir die Materialien."),
            ("fg_tm_pad", "Stick: choose   A: next / apply   X: own look", "Stick: wählen   A: weiter / übernehmen   X: eigenes Aussehen"),

            // The calm posts
            ("jotunn_cat_calmposts", "Calm posts", "Ruhepfähle"),
            ("fg_post_area", "Keeps monsters from spawning within {0} m", "Hält Monster im Umkreis von {0} m am Entstehen"),
            ("fg_post_radius", "Radius: {0} m ({1} %), next {2} %", "Radius: {0} m ({1} %), als Nächstes {2} %"),
            ("fg_post_radius_set", "Calm radius: {0} m ({1} %)", "Ruheradius: {0} m ({1} %)"),
            ("fg_post_light_on", "Light on", "Licht an"),
            ("fg_post_light_off", "Light off", "Licht aus"),
            ("fg_totem_1", "Wooden Calm Post", "Hölzerner Ruhepfahl"),
            ("fg_totem_2", "Stone Calm Pillar", "Steinerner Ruhepfeiler"),
            ("fg_totem_3", "Runed Calm Pole", "Runen-Ruhepfahl"),
            ("fg_totem_1_desc", "A carved post that keeps monsters from spawning around it, as a workbench does. Monsters that walk in are not stopped.", "Ein geschnitzter Pfahl, der Monster in seiner Umgebung am Entstehen hindert, wie eine Werkbank. Monster, die hereinlaufen, hält er nicht auf."),
            ("fg_totem_2_desc", "A stone pillar that keeps monsters from spawning in a wider circle, as a workbench does. Monsters that walk in are not stopped.", "Ein Steinpfeiler, der Monster in einem weiteren Kreis am Entstehen hindert, wie eine Werkbank. Monster, die hereinlaufen, hält er nicht auf."),
            ("fg_totem_3_desc", "A runed pole that keeps monsters from spawning in a wide circle, as a workbench does. Monsters that walk in are not stopped.", "Ein Runenpfahl, der Monster in einem weiten Kreis am Entstehen hindert, wie eine Werkbank. Monster, die hereinlaufen, hält er nicht auf."),

            // Hide tents and fire awnings
            ("fg_tent_1", "Hide Tent", "Fellzelt"),
            ("fg_tent_2", "Couple's Tent", "Paarzelt"),
            ("fg_tent_6", "Group Tent", "Gruppenzelt"),
            ("fg_awning", "Fire Awning", "Beizelt"),
            ("fg_tent_1_desc", "A small tent of sewn hides for one sleeper. Equip it like the hammer to pitch it, turn it with the mouse wheel. $KEY_AltPlace + $KEY_Use on the tent packs it up again. Comfort 1, like a bed.", "Ein kleines Zelt aus vernähten Häuten für einen Schläfer. Wie den Hammer anlegen und aufstellen, mit dem Mausrad drehen. $KEY_AltPlace + $KEY_Use am Zelt baut es wieder ab. Komfort 1, wie ein Bett."),
            ("fg_tent_2_desc", "A tall leather tent with carved gable boards and two bedrolls. Equip it like the hammer to pitch it. $KEY_AltPlace + $KEY_Use on the tent packs it up again. Comfort 1, like a bed. Warm together: whoever wakes with someone on the other bedroll gets +1 comfort.", "Ein hohes Lederzelt mit geschnitzten Giebelbrettern und zwei Schlaflagern. Wie den Hammer anlegen und aufstellen. $KEY_AltPlace + $KEY_Use am Zelt baut es wieder ab. Komfort 1, wie ein Bett. Zu zweit warm: Wer aufwacht, während jemand auf dem anderen Lager liegt, bekommt +1 Komfort."),
            ("fg_tent_6_desc", "A large striped linen tent with six bedrolls: any player may take a free place. Equip it like the hammer to pitch it. $KEY_AltPlace + $KEY_Use on the tent packs it up again. Comfort 2, like the dragon bed. Warm together: whoever wakes with someone else sleeping in the tent gets +1 comfort, never more.", "Ein großes gestreiftes Leinenzelt mit sechs Schlaflagern: Jeder Spieler kann einen freien Platz nehmen. Wie den Hammer anlegen und aufstellen. $KEY_AltPlace + $KEY_Use am Zelt baut es wieder ab. Komfort 2, wie das Drachenbett. Zu zweit warm: Wer aufwacht, während noch jemand im Zelt liegt, bekommt +1 Komfort, nie mehr."),
            ("fg_awning_desc", "A hide roof on four poles, quickly pitched over a camp fire: the fire keeps burning in the rain, and you cook and bake in the dry. Smoke runs out at the high front. $KEY_AltPlace + $KEY_Use packs it up again.", "Ein Dach aus Häuten auf vier Stangen, schnell über ein Lagerfeuer gestellt: Das Feuer brennt im Regen weiter, und du kochst und backst im Trockenen. Der Rauch zieht an der hohen Vorderseite ab. $KEY_AltPlace + $KEY_Use baut es wieder ab."),
            ("fg_tent_places", "{0} of {1} places taken", "{0} von {1} Plätzen belegt"),
            ("fg_tent_comfort", "Comfort {0}", "Komfort {0}"),
            ("fg_tent_warm_hint", "warm together +{0}", "zu zweit warm +{0}"),
            ("fg_tent_warm", "Warm together with {0}: +{1} comfort", "Zu zweit warm mit {0}: +{1} Komfort"),
            ("fg_tent_claim", "Take this place", "Diesen Platz nehmen"),
            ("fg_tent_full", "No free place", "Kein freier Platz"),
            ("fg_tent_occupied", "Someone is sleeping in it.", "Darin schläft jemand."),
            ("fg_tent_claimed", "Other players have their places in this tent. Only the one who pitched it can pack it up.", "Andere Spieler haben hier ihren Platz. Nur wer das Zelt aufgestellt hat, kann es abbauen."),
            ("fg_camp_pack", "Pack up", "Abbauen"),
            ("fg_camp_packed", "{0} packed up", "{0} abgebaut"),
            ("fg_camp_packed_ground", "{0} packed up; no room in the inventory, it lies on the ground.", "{0} abgebaut; kein Platz im Inventar, es liegt am Boden."),
            ("fg_awning_hint", "Pitch it over a fire to cook in the rain.", "Über ein Feuer stellen, um im Regen zu kochen."),
            ("fg_camp_ground", "There is no ground under it.", "Darunter ist kein Boden."),
            ("fg_camp_steep", "The ground is too uneven here.", "Der Boden ist hier zu uneben."),
            ("fg_camp_blocked", "Something is in the way.", "Etwas ist im Weg."),

            // Rune circles of the same tag
            ("fg_runecircle", "Rune Circle", "Runenkreis"),
            ("fg_runecircle_desc", "A small circle of carved stones that works like a portal: two circles with the same tag are partners. Stand on it for a moment to travel to the other one. Ores and metals stay behind, as with a portal.", "Ein kleiner Kreis aus Runensteinen, der wie ein Portal wirkt: Zwei Kreise mit demselben Namen sind Partner. Stell dich kurz darauf, um zum anderen zu reisen. Erze und Metalle bleiben zurück, wie beim Portal."),
            ("fg_runecircle_hint", "Stand on it to travel", "Draufstellen zum Reisen"),

            // The diary
            ("fg_diary", "Diary", "Tagebuch"),
            ("fg_diary_desc", "A leather-bound diary that belongs to the one who made it. Every day is noted by itself; open it to write the day in, in your own words or in a tone of your choosing.", "Ein ledergebundenes Tagebuch, das dem gehört, der es angefertigt hat. Jeder Tag wird von selbst vermerkt; aufschlagen, um ihn einzutragen, mit eigenen Worten oder in einem Ton nach Wahl."),
            ("fg_diary_title", "Diary of {0}", "Tagebuch von {0}"),
            ("fg_diary_title_new", "A new diary", "Ein neues Tagebuch"),
            ("fg_diary_day", "Day {0}", "Tag {0}"),
            ("fg_diary_day_later", "Day {0}, later", "Tag {0}, später"),
            ("fg_diary_today", "today", "heute"),
            ("fg_diary_draft", "Draft", "Entwurf"),
            ("fg_diary_draft_own", "Own entry, draft", "Eigener Eintrag, Entwurf"),
            ("fg_diary_own", "Own entry", "Eigener Eintrag"),
            ("fg_diary_new_own", "+ Write your own entry", "+ Eigenen Eintrag schreiben"),
            ("fg_diary_tone", "Tone", "Ton"),
            ("fg_diary_tone_0", "Cheerful", "Heiter"),
            ("fg_diary_tone_1", "Serious", "Ernst"),
            ("fg_diary_tone_2", "Gloomy", "Niedergeschlagen"),
            ("fg_diary_tone_3", "Heroic", "Heldenhaft"),
            ("fg_diary_tone_4", "Terse", "Knapp"),
            ("fg_diary_reroll", "Reword", "Neu erzählen"),
            ("fg_diary_confirm", "Write in", "Eintragen"),
            ("fg_diary_discard", "Discard", "Verwerfen"),
            ("fg_diary_close", "Close", "Schließen"),
            ("fg_diary_sure_title", "Write it in?", "Eintragen?"),
            ("fg_diary_sure", "Are you sure? Once written in, the entry can no longer be changed.", "Bist du sicher? Danach lässt sich der Eintrag nicht mehr ändern."),
            ("fg_diary_discard_title", "Discard?", "Verwerfen?"),
            ("fg_diary_discard_sure", "Are you sure? This draft will be gone.", "Bist du sicher? Dieser Entwurf ist dann weg."),
            ("fg_diary_redo_title", "Reword?", "Neu erzählen?"),
            ("fg_diary_redo", "Your own changes to this draft will be lost.", "Deine eigenen Änderungen an diesem Entwurf gehen dann verloren."),
            ("fg_diary_written", "Day {0} is written in your diary.", "Tag {0} steht jetzt in deinem Tagebuch."),
            ("fg_diary_empty", "Nothing written yet.", "Noch nichts eingetragen."),
            ("fg_diary_empty_text", "Write something first.", "Schreib zuerst etwas."),
            ("fg_diary_not_yours", "This is the diary of {0}. Only its owner can write in it.", "Das ist das Tagebuch von {0}. Nur wer es besitzt, kann darin schreiben."),
            ("fg_diary_private", "This is the diary of {0}. It stays closed to you.", "Das ist das Tagebuch von {0}. Für dich bleibt es verschlossen."),
            ("fg_diary_full", "This diary is full. Make a new one for the next days; nothing is lost.", "Dieses Tagebuch ist voll. Fang ein neues an; es geht nichts verloren."),
            ("fg_diary_off", "The diary is switched off on this server; its pages stay safe.", "Das Tagebuch ist auf diesem Server abgeschaltet; seine Seiten bleiben erhalten."),
            ("fg_diary_reminder", "A new day. Your diary is waiting for day {0}.", "Ein neuer Tag. Dein Tagebuch wartet auf Tag {0}."),
            ("fg_diary_tip_owner", "Belongs to {0}", "Gehört {0}"),
            ("fg_diary_tip_pages", "{0} entries", "{0} Einträge"),
            ("fg_diary_tip_drafts", "{0} days waiting to be written in", "{0} Tage warten auf ihren Eintrag"),
            ("fg_diary_hint", "Drafts can be changed freely. “Write in” puts them into the book for good.", "Entwürfe lassen sich frei ändern. „Eintragen“ schreibt sie endgültig ins Buch."),
            ("fg_diary_hint_read", "Written pages cannot be changed.", "Eingetragene Seiten lassen sich nicht mehr ändern."),
            ("fg_diary_pad", "Stick: choose   LB/RB: tone   X: reword   Y: write   A: write in   LT: discard   B: close", "Stick: wählen   LB/RB: Ton   X: neu erzählen   Y: schreiben   A: eintragen   LT: verwerfen   B: schließen"),

            // The fishing rod
            ("fg_fish_wait", "Waiting for a bite…", "Warten auf einen Biss…"),
            ("fg_fish_dry", "The float is not in the water.", "Der Schwimmer liegt nicht im Wasser."),
            ("fg_fish_bite", "Bite! Hold {0} now", "Biss! Jetzt {0} halten"),
            ("fg_fish_pull", "Pull: hold {0}", "Zieh: {0} halten"),
            ("fg_fish_pulling", "Good, keep pulling", "Gut, weiter ziehen"),
            ("fg_fish_letgo", "The fish fights back: let go", "Der Fisch wehrt sich: loslassen"),
            ("fg_fish_tired", "Almost out of breath!", "Gleich geht dir die Puste aus!"),
            ("fg_fish_reel", "Reeling in", "Du holst die Schnur ein"),
            ("fg_fish_size", "size {0}", "Größe {0}"),
            ("fg_fish_distance", "{0} m to go", "noch {0} m"),
            ("fg_fish_line", "Line: {0} m", "Schnur: {0} m"),
            ("fg_fish_stamina", "Stamina {0}", "Ausdauer {0}"),
            ("fg_fish_fights", "Fighting: {0} s", "Gegenwehr: {0} s"),
            ("fg_fish_tension", "Line tension", "Zug auf der Schnur"),
            ("fg_fish_bait", "{0} ({1} left)", "{0} (noch {1})"),
            ("fg_fish_skill", "Fishing {0}", "Angeln {0}"),
            ("fg_net", "Dip Net", "Kescher"),
            ("fg_net_desc", "A hoop and a knotted bag on a long pole. Swing it over low water to scoop up small fish near the surface; sneak up, or they swim off. Big and deep-water fish need the rod.", "Ein Reif mit geknüpftem Beutel an einer langen Stange. Über niedrigem Wasser geschwungen holt er kleine Fische nahe der Oberfläche heraus; schleich dich an, sonst sind sie fort. Für große Fische und tiefes Wasser braucht es die Angel."),
            ("fg_net_slipped", "The fish slipped past the net.", "Der Fisch ist am Kescher vorbeigeschlüpft."),
            ("fg_net_toobig", "That one is too big for the net.", "Der ist zu groß für den Kescher."),
            ("fg_net_toodeep", "Too deep for the net.", "Zu tief für den Kescher."),
        };

        /// <summary>Names and descriptions of the twenty-one posts, calm stones and warden chests:
        /// family by row, tier by column.</summary>
        private static readonly string[][] PostNameEn =
        {
            new[] { "Small Calm Post", "Wooden Calm Post", "Stone Calm Pillar", "Runed Calm Pole", "Silver Calm Pillar", "Black Metal Calm Pole", "Black Marble Calm Totem" },
            new[] { "Small Calm Stone", "Calm Stone", "Calm Obelisk", "Runed Calm Obelisk", "Silver Calm Obelisk", "Black Metal Calm Obelisk", "Black Marble Calm Obelisk" },
            new[] { "Small Warden Chest", "Warden Chest", "Bronze-Bound Warden Chest", "Iron-Bound Warden Chest", "Silver-Bound Warden Chest", "Black Metal-Bound Warden Chest", "Carapace-Bound Warden Chest" },
        };
        /// <summary>
        /// Must keep exactly the shape of PostNameEn, three rows of seven, with the same family
        /// order and tier order. PostTexts reads both tables with the same [family][tier] index and
        /// pairs the results into one entry. For example, [2][3] pairs "Iron-Bound Warden Chest"
        /// with "Eisenbeschlagene Wächterkiste". A shorter row here would throw
        /// IndexOutOfRangeException while Register runs.
        /// </summary>
        private static readonly string[][] PostNameDe =
        {
            new[] { "Kleiner Ruhepfahl", "Hölzerner Ruhepfahl", "Steinerner Ruhepfeiler", "Runen-Ruhepfahl", "Silber-Ruhepfeiler", "Schwarzmetall-Ruhepfahl", "Schwarzmarmor-Ruhetotem" },
            new[] { "Kleiner Ruhestein", "Ruhestein", "Ruhe-Obelisk", "Runen-Obelisk", "Silber-Obelisk", "Schwarzmetall-Obelisk", "Schwarzmarmor-Obelisk" },
            new[] { "Kleine Wächterkiste", "Wächterkiste", "Bronzebeschlagene Wächterkiste", "Eisenbeschlagene Wächterkiste", "Silberbeschlagene Wächterkiste", "Schwarzmetallbeschlagene Wächterkiste", "Chitinbeschlagene Wächterkiste" },
        };
        /// <summary>
        /// Holds one description per family, not per tier: all seven tiers of a family share this
        /// sentence. PostTexts appends the radius and light sentence to it, so these texts end
        /// without that part. The order of entries must follow the rows of PostNameEn, because it
        /// is indexed by the same family number.
        /// </summary>
        private static readonly string[] PostDescEn =
        {
            "A carved post that keeps monsters from spawning around it, as a workbench does. Monsters that walk in are not stopped.",
            "A tall rune stone on a hewn plinth that keeps monsters from spawning around it, as a workbench does. Monsters that walk in are not stopped.",
            "A strongbox with a trophy on its lid that keeps monsters from spawning around it, as a workbench does. It does not open. Monsters that walk in are not stopped.",
        };
        /// <summary>
        /// The German counterpart of PostDescEn, in the same family order and with the same count
        /// of three. Each text ends with a full stop, because PostTexts joins the appended sentence
        /// with a single space.
        /// </summary>
        private static readonly string[] PostDescDe =
        {
            "Ein geschnitzter Pfahl, der Monster in seiner Umgebung am Entstehen hindert, wie eine Werkbank. Monster, die hereinlaufen, hält er nicht auf.",
            "Ein hoher Runenstein auf behauenem Sockel, der Monster in seiner Umgebung am Entstehen hindert, wie eine Werkbank. Monster, die hereinlaufen, hält er nicht auf.",
            "Eine Truhe mit einem Trophäenkopf auf dem Deckel, die Monster in ihrer Umgebung am Entstehen hindert, wie eine Werkbank. Sie lässt sich nicht öffnen. Monster, die hereinlaufen, hält sie nicht auf.",
        };

        /// <summary>
        /// Generates the localization entries for all posts lazily: nothing runs until Register
        /// enumerates the result. Each of the 3 × 7 family and tier pairs yields two entries, a
        /// name and a description, so one full pass produces 42 entries. Each entry is shaped like
        /// an entry of Texts, so Register can store both in the same way.
        /// </summary>
        private static IEnumerable<(string id, string en, string de)> PostTexts()
        {
            // The upper bound, CalmTiers.Forms, must equal the number of rows in the name tables
            // and the number of entries in both description tables, or indexing throws.
            for (int family = 0; family < CalmTiers.Forms; family++)
            {
                // The upper bound, CalmTiers.Count, must equal the length of every row in
                // PostNameEn and PostNameDe.
                for (int tier = 0; tier < CalmTiers.Count; tier++)
                {
                    // The key comes from CalmTiers.Id rather than being built here. The key of a
                    // post's name is therefore whatever that method returns for the family and
                    // tier pair, and the key of its description is the same string with "_desc"
                    // appended. For example, family 1 and tier 2 give the name "Calm Obelisk" in
                    // English and "Ruhe-Obelisk" in German, both under CalmTiers.Id(1, 2).
                    string id = CalmTiers.Id(family, tier);
                    // English and German names are taken from the same cell of their tables, so a
                    // post's name in either language always sits under the same key.
                    yield return (id, PostNameEn[family][tier], PostNameDe[family][tier]);
                    // The family description gets a fixed second sentence, the same for every
                    // tier, about the three radius settings and the light toggle. It is joined
                    // with a single space, so the English text for family 2 reads "...It does not
                    // open. Monsters that walk in are not stopped. Radius 100 %, 75 % or 50 %...".
                    // The percent signs are plain text to string.Format and do not disturb
                    // formatting.
                    yield return (id + "_desc",
                        PostDescEn[family] + " Radius 100 %, 75 % or 50 % of its level, set with $KEY_Use; $KEY_AltPlace + $KEY_Use switches a soft light.",
                        PostDescDe[family] + " Radius 100 %, 75 % oder 50 % seiner Stufe, einstellbar mit $KEY_Use; $KEY_AltPlace + $KEY_Use schaltet ein sanftes Licht.");
                }
            }
        }

        /// <summary>
        /// Builds the complete English and German key tables and passes them to Jotunn in one call
        /// per language. T can resolve the mod's keys only after the game's localization has these
        /// entries, so this must run before any text is shown. Each call builds fresh dictionaries
        /// from the static tables, so the tables themselves are never changed.
        /// </summary>
        public static void Register()
        {
            // Gets the CustomLocalization object that Jotunn's LocalizationManager keeps for this
            // mod. Both languages are added to this one object further down.
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            // Maps bare keys without "$" to English texts. Assigning through the indexer instead
            // of Add means a repeated key replaces the earlier text rather than throwing
            // ArgumentException.
            Dictionary<string, string> english = new Dictionary<string, string>();
            // Mirrors the english dictionary key for key. Every loop below writes to both
            // dictionaries together, so the two always hold the same set of keys.
            Dictionary<string, string> german = new Dictionary<string, string>();

            // The generated post texts are written first, so the hand-written Texts entries in the
            // next loop can override them on a shared key.
            foreach ((string id, string en, string de) in PostTexts())
            {
                // A later entry with the same id replaces this one, because the indexer assigns
                // rather than adds.
                english[id] = en;
                // Written together with the English line, so the German table never lacks a key
                // that the English one has.
                german[id] = de;
            }

            // Runs after the post loop on purpose: with indexer assignment, the last write wins.
            // If Texts holds a key that PostTexts also yields, the text from Texts is what gets
            // registered. Swapping the two loops would give the generated post text priority
            // instead.
            foreach ((string key, string en, string de) in Texts)
            {
                // A duplicate key inside Texts is also resolved by overwriting, so the later of
                // two entries with the same key is the one that stays.
                english[key] = en;
                // Kept next to the English assignment so that both languages receive every key.
                german[key] = de;
            }

            // The language names "English" and "German" are the names under which Jotunn files the
            // translations. A key that is missing from one of the two dictionaries simply has no
            // text in that language.
            localization.AddTranslation("English", english);
            // Registered with exactly the same set of keys as English, because both dictionaries
            // were filled in the same loops.
            localization.AddTranslation("German", german);
        }

        // Token → current language → $fg_* lookup → formatted. Falls back to the token string.
        public static string T(string token, params object[] args)
        {
            // Looks up the key in the game's active language by adding "$" in front, so callers
            // pass "fg_tent_comfort" and not "$fg_tent_comfort". When the game's
            // Localization.instance does not exist yet, no lookup is made and the bare key itself
            // becomes the text. For example, T("fg_diary_day", 3) before the game has loaded
            // returns "fg_diary_day" unchanged, since that string contains no placeholder to fill.
            string text = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            // A text with no arguments is returned without calling string.Format, so its
            // placeholders stay as written. T("fg_equip_full") therefore returns the text with a
            // literal {0} in it instead of throwing. A params array passed explicitly as null
            // takes the same path.
            if (args == null || args.Length == 0)
            {
                // Returns the localized text, or the bare key when no game localization existed,
                // without any formatting.
                return text;
            }

            // string.Format throws FormatException when the text refers to a placeholder index
            // that has no matching argument. This block turns that failure into the plain text
            // instead of passing the exception on to the caller.
            try
            {
                // Fills placeholders by position. T("fg_tent_places", 2, 6) gives "2 of 6 places
                // taken" in English and "2 von 6 Plätzen belegt" in German. Extra arguments that
                // no placeholder refers to are ignored, so T("fg_tent_comfort", 2, 9) gives
                // "Comfort 2".
                return string.Format(text, args);
            }
            catch (System.FormatException)
            {
                // Reached when there are fewer arguments than placeholders, for example
                // T("fg_post_radius", 12), where the text also uses {1} and {2}. The localized
                // text is then returned with all its placeholders still unfilled, so a wrong call
                // shows up as visible braces rather than as an exception.
                return text;
            }
        }
    }
}
