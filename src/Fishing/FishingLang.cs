/*
 * Holds every English and German text for the fish pond, the prime baits and the fish dishes in
 * one table of key, English and German triples, and hands them to Jotunn. Register splits the
 * table into one dictionary per language and adds both to the localization object Jotunn keeps for
 * this mod. Keys walks the same table and yields only the key of each row, in table order. Both
 * methods read the same static array, so a row added there is registered and listed with no other
 * change.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace FeelGood.Fishing
{
    /// <summary>Texts for prime bait, fish dishes and fish ponds, registered in English and German.</summary>
    public static class FishingLang
    {
        /// <summary>
        /// Each row is one localization key with its English and German text. The key is the token
        /// the game looks up, so renaming it here breaks every place that still uses the old name.
        /// Rows holding {0} or {1} are format patterns, and both languages must keep the same
        /// placeholders because the same arguments fill whichever language is active. Some texts
        /// are fragments made to go inside others: fg_pond_soon reads as a phrase only inside
        /// fg_pond_next, giving young in a moment or Junges in Kürze.
        /// </summary>
        static readonly (string key, string en, string de)[] Texts =
        {
            ("fg_pond", "Fish Pond", "Fischteich"),
            ("fg_pond_desc", "A stone basin of clear water. Put living fish in from the hotbar and feed it with bait: every fed pair gets young ones, and the fish grow. Take them out with the hand or the dip net; the last pair of a kind stays unless you ask for it too.",
                             "Ein Steinbecken mit klarem Wasser. Lebende Fische aus der Schnellleiste einsetzen und mit Ködern füttern: Jedes gefütterte Paar bekommt Junge, und die Fische wachsen. Herausholen mit der Hand oder dem Kescher; das letzte Paar einer Art bleibt, außer du willst es auch."),
            ("fg_pond_off", "Fish ponds are switched off on this server; the fish in it are safe.", "Fischteiche sind auf diesem Server abgeschaltet; die Fische darin bleiben erhalten."),
            ("fg_pond_take", "Take out a fish", "Einen Fisch herausholen"),
            ("fg_pond_takepair", "Take one, the breeding pair too", "Einen herausholen, auch vom Zuchtpaar"),
            ("fg_pond_hint", "Use a living fish on the pond to put it in, bait to feed it.", "Einen lebenden Fisch auf den Teich anwenden, um ihn einzusetzen, Köder zum Füttern."),
            ("fg_pond_count", "Fish: {0} of {1}", "Fische: {0} von {1}"),
            ("fg_pond_size1", "size {0}", "Größe {0}"),
            ("fg_pond_sizes", "sizes {0}–{1}", "Größe {0}–{1}"),
            ("fg_pond_lonely", "(alone: needs a partner)", "(allein: braucht einen Partner)"),
            ("fg_pond_next", "young in {0}", "Junges in {0}"),
            ("fg_pond_food", "Food: {0} of {1}", "Futter: {0} von {1}"),
            ("fg_pond_hungry", "hungry: feed with bait", "hungrig: mit Ködern füttern"),
            ("fg_pond_full", "The pond is full.", "Der Teich ist voll."),
            ("fg_pond_soon", "a moment", "Kürze"),
            ("fg_pond_min", "{0} min", "{0} Min."),
            ("fg_pond_hours", "{0} h", "{0} Std."),
            ("fg_pond_fed", "The fish snap up the bait.", "Die Fische schnappen nach dem Köder."),
            ("fg_pond_fedfull", "The pond has all the food it can hold.", "Der Teich hat so viel Futter, wie er fasst."),
            ("fg_pond_what", "Only living fish and bait go into the pond.", "In den Teich kommen nur lebende Fische und Köder."),
            ("fg_pond_added", "{0} swims off into the pond.", "{0} schwimmt in den Teich davon."),
            ("fg_pond_none", "No fish to take but the breeding pair (Shift+E takes one of them too).", "Kein Fisch außer dem Zuchtpaar (Umschalt+E nimmt auch einen davon)."),

            ("fg_bait_find", "Prime bait: {0}", "Edler Köder: {0}"),

            ("fg_bait_meadows", "Prime Fishing Bait", "Edler Angelköder"),
            ("fg_bait_meadows_desc", "Common bait worked up with honey and neck tail. Perch and pike come to it sooner, bite more eagerly and sometimes bigger.",
                                     "Gewöhnlicher Köder, mit Honig und Nixenschwanz verfeinert. Barsch und Hecht kommen schneller, beißen williger und manchmal größer."),
            ("fg_bait_forest", "Prime Mossy Fishing Bait", "Edler moosiger Fischköder"),
            ("fg_bait_forest_desc", "Mossy bait with greydwarf eyes and blueberries. Trollfish cannot leave it alone.",
                                    "Moosköder mit Grauzwergenaugen und Blaubeeren. Trollfische können ihn nicht liegen lassen."),
            ("fg_bait_swamp", "Prime Sticky Fishing Bait", "Edler klebriger Angelköder"),
            ("fg_bait_swamp_desc", "Sticky bait thickened with entrails and blood. Giant herrings smell it from afar.",
                                   "Klebriger Köder, mit Gedärm und Blut angedickt. Riesenheringe riechen ihn von Weitem."),
            ("fg_bait_cave", "Prime Cold Fishing Bait", "Edler kalter Angelköder"),
            ("fg_bait_cave_desc", "Cold bait with wolf meat and a frost gland. The tetras of the ice caves crowd round it.",
                                  "Kalter Köder mit Wolfsfleisch und Frostdrüse. Die Salmler der Eishöhlen drängen sich darum."),
            ("fg_bait_plains", "Prime Stingy Fishing Bait", "Edler brennender Angelköder"),
            ("fg_bait_plains_desc", "Burning bait rolled in barley and cloudberries. Groupers bite hard on it.",
                                    "Brennender Köder, in Gerste und Moltebeeren gewälzt. Zackenbarsche beißen kräftig darauf."),
            ("fg_bait_ocean", "Prime Heavy Fishing Bait", "Edler stinkender Angelköder"),
            ("fg_bait_ocean_desc", "Heavy bait with chitin and honey that sinks fast. Tuna and coral cod come up for it.",
                                   "Schwerer Köder mit Chitin und Honig, der schnell sinkt. Thunfisch und Korallenbarsch kommen dafür herauf."),
            ("fg_bait_mistlands", "Prime Misty Fishing Bait", "Edler Nebel-Angelköder"),
            ("fg_bait_mistlands_desc", "Misty bait with seeker meat and royal jelly. Anglerfish and pufferfish rise to it.",
                                       "Nebelköder mit Sucherfleisch und königlichem Gelee. Seeteufel und Kugelfisch steigen dafür auf."),
            ("fg_bait_ashlands", "Prime Hot Fishing Bait", "Edler heißer Angelköder"),
            ("fg_bait_ashlands_desc", "Hot bait with asksvin tail and vineberries. Magmafish fight over it.",
                                      "Heißer Köder mit Asksvin-Schweif und Weinbeeren. Magmafische streiten sich darum."),
            ("fg_bait_deepnorth", "Prime Frosty Fishing Bait", "Edler frostiger Angelköder"),
            ("fg_bait_deepnorth_desc", "Frosty bait with seal blubber and lingonberries, more than ice at last. Northern salmon take it gladly.",
                                       "Frostiger Köder mit Robbenblubber und Preiselbeeren, endlich mehr als Eis. Nordlachse nehmen ihn gern."),

            ("fg_fish_perchskewer", "Perch Skewer", "Barschspieß"),
            ("fg_fish_perchskewer_desc", "Perch grilled on a stick with mushrooms and raspberries.", "Barsch am Spieß, mit Pilzen und Himbeeren gegrillt."),
            ("fg_fish_pikestew", "Pike Stew", "Hechteintopf"),
            ("fg_fish_pikestew_desc", "Pike stewed with carrots and yellow mushrooms. Hearty and filling.", "Hecht mit Karotten und gelben Pilzen geschmort. Kräftig und sättigend."),
            ("fg_fish_carrotsoup", "Trollfish Carrot Soup", "Trollfisch-Karottensuppe"),
            ("fg_fish_carrotsoup_desc", "A sweet soup of trollfish, carrots and blueberries that keeps you on your feet.", "Eine süße Suppe aus Trollfisch, Karotten und Blaubeeren, die dich auf den Beinen hält."),
            ("fg_fish_herringrolls", "Herring Rolls", "Heringsröllchen"),
            ("fg_fish_herringrolls_desc", "Giant herring rolled up with turnip and thistle.", "Riesenhering, mit Rübe und Distel aufgerollt."),
            ("fg_fish_turnipchowder", "Turnip Fish Chowder", "Rüben-Fischsuppe"),
            ("fg_fish_turnipchowder_desc", "Raw fish and turnips, simmered thick. Good for long marches through the swamp.", "Roher Fisch und Rüben, dick eingekocht. Gut für lange Märsche durch den Sumpf."),
            ("fg_fish_frosttetra", "Frost-Cured Tetra", "Frostgebeizter Salmler"),
            ("fg_fish_frosttetra_desc", "Cave tetra cured with a frost gland and onions. Bites back a little.", "Höhlensalmler, mit Frostdrüse und Zwiebeln gebeizt. Beißt ein wenig zurück."),
            ("fg_fish_onionsoup", "Fisherman's Onion Soup", "Fischer-Zwiebelsuppe"),
            ("fg_fish_onionsoup_desc", "Onion soup with a piece of fish in it, as fishermen make it on the cold coast.", "Zwiebelsuppe mit einem Stück Fisch darin, wie die Fischer an der kalten Küste sie kochen."),
            ("fg_fish_searedtuna", "Seared Tuna", "Gebratener Thunfisch"),
            ("fg_fish_searedtuna_desc", "Thick slices of tuna, seared with onions and a touch of honey.", "Dicke Scheiben Thunfisch, mit Zwiebeln und einem Hauch Honig angebraten."),
            ("fg_fish_codchowder", "Coral Cod Chowder", "Korallenbarsch-Suppe"),
            ("fg_fish_codchowder_desc", "Coral cod with turnips and onion: a sailor's soup for long days at the oar.", "Korallenbarsch mit Rüben und Zwiebel: eine Seemannssuppe für lange Tage am Ruder."),
            ("fg_fish_grouperfillet", "Grouper Fillet", "Zackenbarschfilet"),
            ("fg_fish_grouperfillet_desc", "Grouper fillet in a barley crust with cloudberries.", "Zackenbarschfilet in Gerstenkruste mit Moltebeeren."),
            ("fg_fish_flatbread", "Fish Flatbread", "Fischfladen"),
            ("fg_fish_flatbread_desc", "A flat barley bread with fish and cloudberries baked in. Travels well.", "Ein flaches Gerstenbrot mit eingebackenem Fisch und Moltebeeren. Reist gut mit."),
            ("fg_fish_anglerroast", "Anglerfish Roast", "Seeteufel-Braten"),
            ("fg_fish_anglerroast_desc", "Anglerfish roasted with jotun puffs and carrots. Ugly fish, fine meal.", "Seeteufel, mit Jotun-Bläschen und Karotten gebraten. Hässlicher Fisch, feines Essen."),
            ("fg_fish_pufferaspic", "Pufferfish Aspic", "Kugelfischsülze"),
            ("fg_fish_pufferaspic_desc", "Pufferfish set in royal jelly with magecaps. Tingles with eitr.", "Kugelfisch in königlichem Gelee mit Magierhut. Kribbelt vor Eitr."),
            ("fg_fish_magmastew", "Magmafish Stew", "Magmafisch-Eintopf"),
            ("fg_fish_magmastew_desc", "Magmafish stewed with vineberries and fiddleheads, still glowing warm.", "Magmafisch mit Weinbeeren und Straußenfarn geschmort, noch glühend warm."),
            ("fg_fish_embercakes", "Ember Fish Cakes", "Glut-Fischküchlein"),
            ("fg_fish_embercakes_desc", "Fish cakes with fiddleheads and smoke puffs, crisp from the embers.", "Fischküchlein mit Straußenfarn und Rauchwölkchen, knusprig aus der Glut."),
            ("fg_fish_vinebroth", "Vineberry Fish Broth", "Weinbeeren-Fischbrühe"),
            ("fg_fish_vinebroth_desc", "A clear broth of fish, vineberries and sap that feeds the mind.", "Eine klare Brühe aus Fisch, Weinbeeren und Saft, die den Geist nährt."),
            ("fg_fish_salmonkale", "Salmon on Kale", "Nordlachs auf Grünkohl"),
            ("fg_fish_salmonkale_desc", "Northern salmon on a bed of kale with lingonberries.", "Nordlachs auf Grünkohl mit Preiselbeeren."),
            ("fg_fish_salmoncakes", "Salmon Oat Cakes", "Lachs-Haferküchlein"),
            ("fg_fish_salmoncakes_desc", "Oat cakes with salmon and lingonberries, for long days in the cold.", "Haferküchlein mit Lachs und Preiselbeeren, für lange Tage in der Kälte."),
        };

        /// <summary>
        /// Builds both language dictionaries in a single pass over Texts and then registers each
        /// under its language name. Nothing here checks whether a row has an empty or missing text,
        /// so such a text is registered as it stands.
        /// </summary>
        public static void Register()
        {
            // Jotunn returns the localization object of the calling mod, so all translations added
            // below are attached to this mod rather than to a shared table.
            var loc = LocalizationManager.Instance.GetLocalization();
            // Two separate dictionaries are needed because each AddTranslation call takes a single
            // language with its own key-to-text map.
            var en = new Dictionary<string, string>();
            var de = new Dictionary<string, string>();
            // Deconstructs each tuple into key, English and German text. The names e and g are
            // local and unrelated to the tuple's field names en and de.
            foreach (var (key, e, g) in Texts)
            {
                // Assigning through the indexer instead of Add means a key listed twice in Texts
                // does not throw; the later row silently replaces the earlier one.
                en[key] = e;
                de[key] = g;
            }
            // The language names must match the names the game uses for its languages. A text
            // registered under a name the game never selects is simply never shown.
            loc.AddTranslation("English", en);
            // German is registered with the same keys as English, so every key resolves in both
            // languages.
            loc.AddTranslation("German", de);
        }

        /// <summary>
        /// An iterator method: nothing runs until the result is enumerated, and each enumeration
        /// walks Texts again from the start. Keys come out in table order, and a duplicated key
        /// would appear twice even though Register keeps only one text for it.
        /// </summary>
        public static IEnumerable<string> Keys()
        {
            // The discards skip both texts, so callers get the token names alone without any
            // language being chosen.
            foreach (var (key, _, _) in Texts)
                yield return key;
        }
    }
}
