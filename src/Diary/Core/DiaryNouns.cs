using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FeelGood.Diary.Core
{
    /// <summary>Nouns for the diary: creatures, common things, bosses, traders and biomes in English and German, with articles, cases and plurals, plus number words and list joining.</summary>
    public static class DiaryNouns
    {
        public enum Case
        {
            Nom,
            Acc,
            Dat
        }

        public enum BiomeForm
        {
            Nom,
            Acc,
            In
        }

        private struct De
        {
            public string Sg;
            public string Pl;
            public char G;
            public string Obl;
            public string Dat;
        }

        private struct Noun
        {
            public string EnSg;
            public string EnPl;
            public De De;
        }
        private static readonly Dictionary<string, Noun> Creatures;
        private static readonly Dictionary<string, Noun> Common_;
        private static readonly Dictionary<string, (string En, string NomDe, string AccDe)> Bosses;
        private static readonly Dictionary<string, (string En, string NomDe, string AccDe, string DatDe)> Traders;
        /// <summary>A biome in both languages: English name, English "in" form, German nominative, accusative and "in" form.</summary>
        private static readonly Dictionary<string, (string En, string In, string NomDe, string AccDe, string InDe)> Biomes;
        private static readonly (string[] Words, string En, string De)[] Kinds;
        private static readonly string[] EnNum;
        private static readonly string[] DeNum;

        private static void C(string token, string enSg, string enPl, string deSg, string dePl, char g, string deObl = null, string deDat = null)
        {
            Creatures[token] = new Noun { EnSg = enSg, EnPl = enPl, De = new De { Sg = deSg, Pl = dePl, G = g, Obl = deObl, Dat = deDat } };
        }

        static DiaryNouns()
        {
            Creatures = new Dictionary<string, Noun>();
            Common_ = new Dictionary<string, Noun>();
            Bosses = new Dictionary<string, (string, string, string)>
            {
                ["$enemy_eikthyr"] = ("Eikthyr", "Eikthyr", "Eikthyr"),
                ["$enemy_gdking"] = ("the Elder", "der Uralte", "den Uralten"),
                ["$enemy_bonemass"] = ("Bonemass", "Knochenwanst", "Knochenwanst"),
                ["$enemy_dragon"] = ("Moder", "Moder", "Moder"),
                ["$enemy_goblinking"] = ("Yagluth", "Yagluth", "Yagluth"),
                ["$enemy_seekerqueen"] = ("the Queen", "die Königin", "die Königin"),
                ["$enemy_fader"] = ("Fader", "Fader", "Fader")
            };
            Traders = new Dictionary<string, (string, string, string, string)>
            {
                ["$npc_bogwitch"] = ("the Bog Witch", "die Moorhexe", "die Moorhexe", "der Moorhexe")
            };
            Biomes = new Dictionary<string, (string, string, string, string, string)>
            {
                ["$biome_meadows"] = ("the Meadows", "in the Meadows", "das Grasland", "das Grasland", "im Grasland"),
                ["$biome_blackforest"] = ("the Black Forest", "in the Black Forest", "der Düsterwald", "den Düsterwald", "im Düsterwald"),
                ["$biome_swamp"] = ("the Swamp", "in the Swamp", "das Sumpfland", "das Sumpfland", "im Sumpfland"),
                ["$biome_mountain"] = ("the Mountains", "in the Mountains", "das Gebirge", "das Gebirge", "im Gebirge"),
                ["$biome_plains"] = ("the Plains", "on the Plains", "die Ebenen", "die Ebenen", "in den Ebenen"),
                ["$biome_ocean"] = ("the Ocean", "out on the Ocean", "der Ozean", "den Ozean", "auf dem Ozean"),
                ["$biome_mistlands"] = ("the Mistlands", "in the Mistlands", "die Nebellande", "die Nebellande", "in den Nebellanden"),
                ["$biome_ashlands"] = ("the Ashlands", "in the Ashlands", "die Aschenlande", "die Aschenlande", "in den Aschenlanden"),
                ["$biome_deepnorth"] = ("the Deep North", "in the Deep North", "der Hohe Norden", "den Hohen Norden", "im Hohen Norden")
            };
            Kinds = new[]
            {
                (new[] { "roof" }, "a roof", "ein Dach"),
                (new[] { "stair", "ladder", "ramp" }, "stairs", "Treppen"),
                (new[] { "door", "gate", "hatch" }, "doors", "Türen"),
                (new[] { "floor", "deck", "plank" }, "floors", "Böden"),
                (new[] { "wall", "window", "arch" }, "walls", "Wände"),
                (new[] { "beam", "pole", "pillar", "column", "post", "rafter" }, "beams and posts", "Balken und Pfosten"),
                (new[] { "fence", "stake", "palisade", "sharp", "spike", "ballista", "turret", "trap", "shield" }, "defences", "Wehranlagen"),
                (new[] { "workbench", "forge", "stonecutter", "smelter", "kiln", "anvil", "grindstone", "tanning", "spinning", "artisan", "blackforge", "galdr", "furnace", "windmill", "fermenter", "beehive" }, "workshop pieces", "Werkstattzubehör"),
                (new[] { "chest", "barrel", "crate", "box", "rack", "shelf", "itemstand", "armorstand" }, "chests and racks", "Truhen und Gestelle"),
                (new[] { "torch", "brazier", "lamp", "sconce", "candle", "lantern", "jackoturnip" }, "lights", "Lichter"),
                (new[] { "fire", "hearth", "cauldron", "oven", "spit", "cooking", "grill" }, "a cooking place", "eine Kochstelle"),
                (new[] { "bed", "chair", "bench", "table", "throne", "stool", "seat" }, "furniture", "Möbel"),
                (new[] { "rug", "banner", "flag", "trophy", "statue", "deco", "curtain", "tapestry", "pot", "plant" }, "decorations", "Schmuck"),
                (new[] { "cart", "karve", "raft", "longship", "boat", "ship" }, "a boat or a cart", "ein Boot oder einen Karren")
            };
            EnNum = new[] { "no", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve" };
            DeNum = new[] { "kein", "ein", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun", "zehn", "elf", "zwölf" };
            Common_["tree"] = new Noun { EnSg = "tree", EnPl = "trees", De = new De { Sg = "Baum", Pl = "Bäume", G = 'm' } };
            Common_["rock"] = new Noun { EnSg = "rock", EnPl = "rocks", De = new De { Sg = "Felsen", Pl = "Felsen", G = 'm' } };
            Common_["piece"] = new Noun { EnSg = "piece", EnPl = "pieces", De = new De { Sg = "Bauteil", Pl = "Bauteile", G = 'n' } };
            Common_["fish"] = new Noun { EnSg = "fish", EnPl = "fish", De = new De { Sg = "Fisch", Pl = "Fische", G = 'm' } };
            Creatures_();
        }

        private static void Creatures_()
        {
            // Token, English singular and plural, German singular and plural, gender, and the German oblique or dative singular where it differs.
            const char m = 'm', f = 'f', n = 'n';
            C("$enemy_boar", "Boar", "Boars", "Wildschwein", "Wildschweine", n);
            C("$enemy_boarpiggy", "Piggy", "Piggies", "Ferkel", "Ferkel", n);
            C("$enemy_deer", "Deer", "Deer", "Hirsch", "Hirsche", m);
            C("$enemy_neck", "Neck", "Necks", "Nixe", "Nixen", f);
            C("$enemy_greyling", "Greyling", "Greylings", "Gräuling", "Gräulinge", m);
            C("$enemy_greydwarf", "Greydwarf", "Greydwarfs", "Grauzwerg", "Grauzwerge", m);
            C("$enemy_greydwarfbrute", "Greydwarf Brute", "Greydwarf Brutes", "Grauzwergen Berserker", "Grauzwergen Berserker", m);
            C("$enemy_greydwarfshaman", "Greydwarf Shaman", "Greydwarf Shamans", "Grauzwergen Schamane", "Grauzwergen Schamanen", m, deObl: "Grauzwergen Schamanen");
            C("$enemy_troll", "Troll", "Trolls", "Troll", "Trolle", m);
            C("$enemy_skeleton", "Skeleton", "Skeletons", "Skelett", "Skelette", n);
            C("$enemy_ghost", "Ghost", "Ghosts", "Geist", "Geister", m);
            C("$enemy_bjorn", "Bear", "Bears", "Bär", "Bären", m, deObl: "Bären");
            C("$enemy_stonegolem", "Stone Golem", "Stone Golems", "Steingolem", "Steingolems", m);
            C("$enemy_chicken", "Chicken", "Chickens", "Huhn", "Hühner", n);
            C("$enemy_hen", "Hen", "Hens", "Henne", "Hennen", f);
            C("$enemy_draugr", "Draugr", "Draugr", "Draugr", "Draugr", m);
            C("$enemy_draugrelite", "Draugr Elite", "Draugr Elites", "Elite Draugr", "Elite Draugr", m);
            C("$enemy_blob", "Blob", "Blobs", "Schleimling", "Schleimlinge", m);
            C("$enemy_blobelite", "Oozer", "Oozers", "Schleimmasse", "Schleimmassen", f);
            C("$enemy_leech", "Leech", "Leeches", "Schlundegel", "Schlundegel", m);
            C("$enemy_wraith", "Wraith", "Wraiths", "Zorngeist", "Zorngeister", m);
            C("$enemy_surtling", "Surtling", "Surtlings", "Surtling", "Surtlinge", m);
            C("$enemy_abomination", "Abomination", "Abominations", "Monstrosität", "Monstrositäten", f);
            C("$enemy_wolf", "Wolf", "Wolves", "Wolf", "Wölfe", m);
            C("$enemy_wolfcub", "Wolf Cub", "Wolf Cubs", "Wolfsjunges", "Wolfsjunge", n);
            C("$enemy_drake", "Drake", "Drakes", "Drache", "Drachen", m, deObl: "Drachen");
            C("$enemy_fenring", "Fenring", "Fenrings", "Fenring", "Fenringe", m);
            C("$enemy_fenringcultist", "Cultist", "Cultists", "Kultist", "Kultisten", m, deObl: "Kultisten");
            C("$enemy_bat", "Bat", "Bats", "Fledermaus", "Fledermäuse", f);
            C("$enemy_ulv", "Ulv", "Ulvs", "Ulv", "Ulvs", m);
            C("$enemy_blobfrost", "Frost Blob", "Frost Blobs", "Frostklumpen", "Frostklumpen", m);
            C("$enemy_goblin", "Fuling", "Fulings", "Fuling", "Fulinge", m);
            C("$enemy_goblinbrute", "Fuling Berserker", "Fuling Berserkers", "Fuling Berserker", "Fuling Berserker", m);
            C("$enemy_goblinshaman", "Fuling Shaman", "Fuling Shamans", "Fuling Schamane", "Fuling Schamanen", m, deObl: "Fuling Schamanen");
            C("$enemy_deathsquito", "Deathsquito", "Deathsquitos", "Todeskito", "Todeskitos", m);
            C("$enemy_lox", "Lox", "Lox", "Lox", "Lox", m);
            C("$enemy_loxcalf", "Lox Calf", "Lox Calves", "Lox-Kalb", "Lox-Kälber", n);
            C("$enemy_unbjorn", "Vile", "Viles", "Aasbär", "Aasbären", m, deObl: "Aasbären");
            C("$enemy_seeker", "Seeker", "Seekers", "Sucher", "Sucher", m);
            C("$enemy_seekerbrute", "Seeker Soldier", "Seeker Soldiers", "Suchersoldat", "Suchersoldaten", m, deObl: "Suchersoldaten");
            C("$enemy_babyseeker", "Seeker Brood", "Seeker Broods", "Sucherbrut", "Sucherbruten", f);
            C("$enemy_tick", "Tick", "Ticks", "Zecke", "Zecken", f);
            C("$enemy_gjall", "Gjall", "Gjalls", "Gjall", "Gjalls", m);
            C("$enemy_hare", "Hare", "Hares", "Hase", "Hasen", m, deObl: "Hasen");
            C("$enemy_dvergr", "Dvergr Rogue", "Dvergr Rogues", "Dvergr-Schurke", "Dvergr-Schurken", m, deObl: "Dvergr-Schurken");
            C("$enemy_dvergr_mage", "Dvergr Mage", "Dvergr Mages", "Dvergr-Magier", "Dvergr-Magier", m);
            C("$enemy_charred_melee", "Charred Warrior", "Charred Warriors", "Verkohlter Krieger", "Verkohlte Krieger", m, deObl: "Verkohlten Krieger");
            C("$enemy_charred_archer", "Charred Marksman", "Charred Marksmen", "Verkohlter Scharfschütze", "Verkohlte Scharfschützen", m, deObl: "Verkohlten Scharfschützen");
            C("$enemy_charred_mage", "Charred Warlock", "Charred Warlocks", "Verkohlter Hexer", "Verkohlte Hexer", m, deObl: "Verkohlten Hexer");
            C("$enemy_charred_twitcher", "Charred Twitcher", "Charred Twitchers", "Verkohlter Zuckender", "Verkohlte Zuckende", m, deObl: "Verkohlten Zuckenden");
            C("$enemy_fallenvalkyrie", "Fallen Valkyrie", "Fallen Valkyries", "Gefallene Walküre", "Gefallene Walküren", f, deDat: "Gefallenen Walküre");
            C("$enemy_fallenwarrior", "Fallen Warrior", "Fallen Warriors", "Gefallener Krieger", "Gefallene Krieger", m, deObl: "Gefallenen Krieger");
            C("$enemy_morgen", "Morgen", "Morgen", "Morgen", "Morgen", m);
            C("$enemy_volture", "Volture", "Voltures", "Vulkangeier", "Vulkangeier", m);
            C("$enemy_asksvin", "Asksvin", "Asksvin", "Asksvin", "Asksvin", m);
            C("$enemy_bonemawserpent", "Bonemaw", "Bonemaws", "Knochenschlund", "Knochenschlünde", m);
            C("$enemy_bloblava", "Lava Blob", "Lava Blobs", "Lavaklumpen", "Lavaklumpen", m);
            C("$enemy_moose", "Moose", "Moose", "Elch", "Elche", m);
            C("$enemy_seal", "Seal", "Seals", "Robbe", "Robben", f);
            C("$enemy_trollfrost", "Gammeltroll", "Gammeltrolls", "Gammeltroll", "Gammeltrolle", m);
            C("$enemy_shadowperson", "Shadow", "Shadows", "Schemen", "Schemen", m);
            C("$enemy_serpent", "Serpent", "Serpents", "Seeschlange", "Seeschlangen", f);
        }

        /// <summary>The creature <paramref name="token"/>, <paramref name="count"/> times, in case <paramref name="c"/>. A listed creature whose localised name matches gets its declined noun; otherwise German reads "ein Wesen namens „…“" and English uses the localised name with a guessed plural.</summary>
        public static string Creature(IDiaryLang L, string token, int count, Case c)
        {
            string name = Clean(L.Localize(token));
            if (Creatures.TryGetValue(token, out var n) && string.Equals(L.German ? n.De.Sg : n.EnSg, name, StringComparison.OrdinalIgnoreCase))
            {
                return L.German ? DeNp(n.De, count, c) : EnNp(n.EnSg, n.EnPl, count);
            }
            if (L.German)
            {
                string quoted = "„" + name + "“";
                return count == 1 ? (c == Case.Dat ? "einem" : "ein") + " Wesen namens " + quoted
                    : Number(L, count) + " Wesen namens " + quoted;
            }
            return EnNp(name, EnPlural(name), count);
        }

        /// <summary>A list of <c>(token, count)</c>, at most <paramref name="max"/> entries, with "more"/"anderes" appended when the list is longer.</summary>
        public static string CreatureList(IDiaryLang L, IList<(string, int)> list, Case c, int max)
        {
            var parts = list.Take(max).Select(k => Creature(L, k.Item1, k.Item2, c)).ToList();
            return List(L, parts, list.Count > max);
        }

        /// <summary>A common noun — tree, rock, piece, fish — <paramref name="count"/> times.</summary>
        public static string Common(IDiaryLang L, string key, int count, Case c)
        {
            var n = Common_[key];
            return L.German ? DeNp(n.De, count, c) : EnNp(n.EnSg, n.EnPl, count);
        }

        /// <summary>A German noun phrase in case c: the number and plural, or the indefinite article and the singular (or its oblique/dative form).</summary>
        private static string DeNp(De n, int count, Case c)
        {
            if (count != 1)
            {
                return Number(true, count) + " " + n.Pl;
            }
            var noun = c == Case.Dat && n.Dat != null ? n.Dat : c != Case.Nom && n.Obl != null ? n.Obl : n.Sg;
            var article = n.G == 'f' ? (c == Case.Dat ? "einer" : "eine") : n.G == 'n' ? (c == Case.Dat ? "einem" : "ein") : c == Case.Dat ? "einem" : c == Case.Acc ? "einen" : "ein";
            return article + " " + noun;
        }

        /// <summary>"a"/"an" + English singular, or the number + plural.</summary>
        private static string EnNp(string sg, string pl, int count)
        {
            if (count != 1)
            {
                return Number(false, count) + " " + pl;
            }
            char first = sg.Length > 0 ? char.ToLowerInvariant(sg[0]) : 'x';
            return ("aeiou".IndexOf(first) >= 0 ? "an " : "a ") + sg;
        }

        /// <summary>Plural of an unlisted English noun: -s/-x/-z/-ch/-sh gets -es, consonant + -y gets -ies, a trailing "wolf" gets -ves, otherwise -s.</summary>
        internal static string EnPlural(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            string t = s.ToLowerInvariant();
            if (t.EndsWith("s") || t.EndsWith("x") || t.EndsWith("z") || t.EndsWith("ch") || t.EndsWith("sh"))
            {
                return s + "es";
            }
            if (t.EndsWith("y") && t.Length > 1 && "aeiou".IndexOf(t[t.Length - 2]) < 0)
            {
                return s.Substring(0, s.Length - 1) + "ies";
            }
            if (t.EndsWith("wolf"))
            {
                return s.Substring(0, s.Length - 1) + "ves";
            }
            return s + "s";
        }

        /// <summary>A boss by name; German in the nominative or, for any other case, the accusative. Unknown bosses use their localised name.</summary>
        public static string Boss(IDiaryLang L, string token, Case c)
        {
            if (Bosses.TryGetValue(token, out var b))
            {
                return L.German ? (c != Case.Nom ? b.AccDe : b.NomDe) : b.En;
            }
            string name = Clean(L.Localize(token));
            return !L.German && name.StartsWith("The ", StringComparison.Ordinal) ? "the " + name.Substring(4) : name;
        }

        /// <summary>A trader as a declined name; an empty token is the generic trader.</summary>
        public static string Trader(IDiaryLang L, string token, Case c)
        {
            if (string.IsNullOrEmpty(token))
            {
                return L.German ? (c == Case.Acc ? "den Händler" : c == Case.Dat ? "dem Händler" : "der Händler") : "the trader";
            }
            if (Traders.TryGetValue(token, out var t))
            {
                return L.German ? (c == Case.Acc ? t.AccDe : c == Case.Dat ? t.DatDe : t.NomDe) : t.En;
            }
            return Clean(L.Localize(token));
        }

        /// <summary>Whether the biome is the ocean.</summary>
        public static bool IsOcean(string token) => token == "$biome_ocean";

        /// <summary>A biome in the form <paramref name="f"/>. An unlisted biome is its quoted localised name behind "the land of" / "das Land".</summary>
        public static string Biome(IDiaryLang L, string token, BiomeForm f)
        {
            if (Biomes.TryGetValue(token, out var b))
            {
                if (L.German)
                {
                    return f == BiomeForm.Nom ? b.NomDe : f == BiomeForm.Acc ? b.AccDe : b.InDe;
                }
                return f == BiomeForm.In ? b.In : b.En;
            }
            string name = Quote(L, Clean(L.Localize(token)));
            return L.German
                ? (f == BiomeForm.In ? "im Land " + name : f == BiomeForm.Acc ? "das Land " + name : "das Land " + name)
                : (f == BiomeForm.In ? "in the land of " + name : "the land of " + name);
        }

        /// <summary>A route as one line — "through the Meadows and the Black Forest and across the Ocean" / "durch das Grasland und den Düsterwald und über den Ozean". The ocean is named once, at the end.</summary>
        public static string Route(IDiaryLang L, IList<string> biomes)
        {
            var lands = biomes.Where(b => !IsOcean(b)).Select(b => Biome(L, b, BiomeForm.Acc)).ToList();
            bool seaCrossed = biomes.Any(IsOcean);
            var line = new StringBuilder();
            if (lands.Count > 0)
            {
                line.Append(L.German ? "durch " : "through ").Append(List(L, lands, false));
            }
            if (seaCrossed)
            {
                if (line.Length > 0)
                {
                    line.Append(L.German ? " und " : " and ");
                }
                line.Append(L.German ? "über den Ozean" : "across the Ocean");
            }
            return line.ToString();
        }

        /// <summary>What was built that day, by kind, the three most frequent kinds.</summary>
        public static string BuildWhat(IDiaryLang L, DiaryDay d)
        {
            var count = new double[Kinds.Length];
            foreach (var kv in d.Of("build"))
            {
                string piece = kv.Key.ToLowerInvariant();
                for (int i = 0; i < Kinds.Length; i++)
                {
                    if (Kinds[i].Words.Any(w => piece.Contains(w)))
                    {
                        count[i] += kv.Value;
                        break;
                    }
                }
            }

            var parts = Enumerable.Range(0, Kinds.Length).Where(i => count[i] > 0).OrderByDescending(i => count[i]).ThenBy(i => i)
                .Take(3).Select(i => L.German ? Kinds[i].De : Kinds[i].En).ToList();
            return parts.Count == 0 ? (L.German ? "allerlei" : "all sorts of things") : List(L, parts, false);
        }

        /// <summary>0 to 12 as words, larger numbers as digits.</summary>
        public static string Number(IDiaryLang L, int n) => Number(L.German, n);

        /// <summary>How often something happened: "once"/"einmal", "twice"/"zweimal", "11 times"/"13-mal".</summary>
        public static string Times(IDiaryLang L, int n)
        {
            if (L.German)
            {
                return n == 1 ? "einmal" : n >= 2 && n <= 12 ? DeNum[n] + "mal" : n.ToString(CultureInfo.InvariantCulture) + "-mal";
            }
            return n == 1 ? "once" : n == 2 ? "twice" : Number(false, n) + " times";
        }

        private static string Number(bool de, int n) => n >= 0 && n <= 12 ? (de ? (n == 1 ? "eins" : DeNum[n]) : EnNum[n]) : n.ToString(CultureInfo.InvariantCulture);

        /// <summary>Metres of travel as kilometres: "einen Kilometer"/"zwei Kilometer", "one kilometre"/"two kilometres" — at least one.</summary>
        public static string Km(IDiaryLang L, double metres)
        {
            int km = Math.Max(1, (int)Math.Round(metres / 1000.0));
            return L.German ? (km == 1 ? "einen" : Number(true, km)) + " Kilometer" : Number(false, km) + (km == 1 ? " kilometre" : " kilometres");
        }

        /// <summary>Joins the non-empty parts: "a, b and c" / "a, b und c", plus "more"/"anderes" when <paramref name="more"/>.</summary>
        public static string List(IDiaryLang L, IList<string> parts, bool more = false)
        {
            string and = L.German ? " und " : " and ";
            var all = parts.Where(s => !string.IsNullOrEmpty(s)).ToList();
            if (more)
            {
                all.Add(L.German ? "anderes" : "more");
            }
            if (all.Count == 0)
            {
                return "";
            }
            return all.Count == 1 ? all[0] : string.Join(", ", all.Take(all.Count - 1)) + and + all[all.Count - 1];
        }

        /// <summary>The given names followed by "I"/"ich", joined as a list.</summary>
        public static string WithMe(IDiaryLang L, IList<string> names)
        {
            var line = names.Where(n => !string.IsNullOrEmpty(n)).ToList();
            line.Add(L.German ? "ich" : "I");
            return List(L, line, false);
        }

        public static string Quote(IDiaryLang L, string s) => L.German ? "„" + s + "“" : "“" + s + "”";

        /// <summary>The localised, cleaned label for a token.</summary>
        public static string Label(IDiaryLang L, string token) => Clean(L.Localize(token));

        /// <summary>A skill's name: its localised label, or, where there is none, the token without "$skill_" with its first letter in upper case.</summary>
        public static string SkillName(IDiaryLang L, string token)
        {
            string label = Clean(L.Localize(token));
            if (label == token || label.StartsWith("$", StringComparison.Ordinal))
            {
                string raw = token.StartsWith("$skill_", StringComparison.Ordinal) ? token.Substring(7) : token.TrimStart('$');
                return raw.Length > 0 ? char.ToUpperInvariant(raw[0]) + raw.Substring(1) : raw;
            }
            return label;
        }

        /// <summary>Localised text stripped of markup tags, trimmed, and with surrounding square brackets removed.</summary>
        internal static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            var sb = new StringBuilder(s.Length);
            bool inTag = false;
            foreach (char ch in s)
            {
                if (ch == '<')
                {
                    inTag = true;
                }
                else if (ch == '>' && inTag)
                {
                    inTag = false;
                }
                else if (!inTag)
                {
                    sb.Append(ch);
                }
            }
            string r = sb.ToString().Trim();
            return r.Length > 2 && r[0] == '[' && r[r.Length - 1] == ']' ? r.Substring(1, r.Length - 2) : r;
        }
    }
}
