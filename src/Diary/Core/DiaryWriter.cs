/*
 * Turns one DiaryDay into diary text by collecting candidate facts, choosing which to keep, and
 * rendering each through phrase templates. Every fact has a Score, which decides whether it
 * survives, and an Order, which decides where it appears and which paragraph it joins. Write keeps
 * every fact scoring 80 or more, fills up to a cap with the next best, and sorts the survivors
 * back into narrative order. Phrase picks a template pair by key and tone, Fill replaces {slot}
 * placeholders, and Cap capitalises the result. All random choices come from one seeded Random, so
 * they repeat for the same seed, day, part and tone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FeelGood.Diary.Core
{
    /// <summary>The game's language as the writer sees it.</summary>
    public interface IDiaryLang
    {
        bool German { get; }
        string Localize(string token);
        string PlayerName { get; }
    }

    /// <summary>The tones a diary entry is written in, by their DiaryPhrases index.</summary>
    public enum DiaryTone { Cheerful, Serious, Gloomy, Heroic, Terse }

    /// <summary>Pure mapping of a day's facts onto phrases.</summary>
    public static class DiaryWriter
    {
        /// <summary>
        /// Candidate sentence. Key selects the phrase list and Slots fill its placeholders. Raw,
        /// when set, is used verbatim instead of a phrase; only DeathFact sets it.
        /// </summary>
        private sealed class Fact
        {
            public string Key;
            public readonly Dictionary<string, string> Slots = new Dictionary<string, string>();
            public int Score;
            /// <summary>
            /// Order below 40 is group 0 (company, travel, places), 40–69 is group 1 (gathering,
            /// building, trade, creatures, treasure), and 70 or more is group 2 (fights, bosses,
            /// deaths, progress); a group change can start a new paragraph.
            /// </summary>
            public int Order;
            public string Raw;
        }

        /// <summary>
        /// Per-call state shared by every helper. Rng is drawn from by each Phrase call and by
        /// DeathFact, so adding, removing or reordering calls changes which variants a given seed
        /// produces.
        /// </summary>
        private sealed class Ctx
        {
            public DiaryDay Day;
            public int Tone;
            public IDiaryLang Lang;
            public Random Rng;
            public bool De => Lang.German;
        }

        public static string Write(DiaryDay day, int tone, int seed, IDiaryLang lang)
        {
            if (day == null)
            {
                return "";
            }
            // Clamps tone into 0..4, so 7 behaves as 4 and -1 as 0; tone 4 is the terse mode
            // throughout.
            tone = Math.Max(0, Math.Min((int)DiaryTone.Terse, tone));
            // Mixes seed, day, tone and part so different parts of the same day read differently.
            // The multiplication can exceed int range and wraps under default unchecked
            // arithmetic.
            var w = new Ctx { Day = day, Tone = tone, Lang = lang, Rng = new Random(seed * 486187739 + day.Day * 7919 + tone * 31 + day.Part * 131) };

            var facts = Collect(w);
            // Facts scoring 80 or more bypass the cap. With eight such facts and a cap of 6, all
            // eight are kept and the loop below adds nothing.
            var cap = tone == (int)DiaryTone.Terse ? 9 : 6;
            var keep = facts.Where(f => f.Score >= 80).ToList();
            // OrderByDescending is stable, so facts with equal scores are taken in collection
            // order.
            foreach (var f in facts.OrderByDescending(f => f.Score))
            {
                if (keep.Count >= cap)
                {
                    break;
                }
                // Reference check that stops must-keep facts from being added a second time.
                if (!keep.Contains(f))
                {
                    keep.Add(f);
                }
            }
            // Restores narrative order. The sort is stable, so trade.buy and trade.sell, both at
            // 60, keep their collection order.
            keep = keep.OrderBy(f => f.Order).ToList();

            var paragraphs = new List<List<string>>();
            var first = new List<string>();
            // A later part of the day (Part > 0) opens with open.later; the first part opens with
            // a weather key such as open.rain.
            var open = day.Part > 0 ? Phrase(w, "open.later", null) : Phrase(w, "open." + WeatherOf(day), null);
            if (!string.IsNullOrEmpty(open))
            {
                first.Add(open);
            }
            // The first paragraph is always present, even when empty, so the closing always has a
            // paragraph to join.
            paragraphs.Add(first);

            if (keep.Count == 0)
            {
                // A day with no kept facts gets only the quiet line and no closing.
                first.Add(Phrase(w, "quiet", null));
            }
            else
            {
                var p = first;
                int lastGroup = -1;
                foreach (var f in keep)
                {
                    var group = f.Order < 40 ? 0 : (f.Order < 70 ? 1 : 2);
                    // A new paragraph starts only when the group changes and the current one
                    // already has two sentences. After opening and with.one, gather.trees starts
                    // paragraph two; a lone opening merges into the next group instead.
                    if (lastGroup >= 0 && group != lastGroup && p.Count >= 2)
                    {
                        p = new List<string>();
                        paragraphs.Add(p);
                    }
                    lastGroup = group;
                    // Raw text, which only the death fact carries, skips template selection and
                    // consumes no Rng draw here.
                    var text = f.Raw ?? Phrase(w, f.Key, f.Slots);
                    if (!string.IsNullOrEmpty(text))
                    {
                        p.Add(text);
                    }
                }
                var closing = Closing(w);
                if (!string.IsNullOrEmpty(closing))
                {
                    paragraphs[paragraphs.Count - 1].Add(closing);
                }
            }

            if (tone == (int)DiaryTone.Terse)
            {
                // Terse tone puts each sentence on its own line, with no paragraph gaps.
                return string.Join("\n", paragraphs.SelectMany(p => p).Where(s => !string.IsNullOrEmpty(s)));
            }
            // Other tones join sentences with spaces and paragraphs with a blank line, dropping
            // empty paragraphs.
            return string.Join("\n\n", paragraphs.Where(p => p.Count > 0).Select(p => string.Join(" ", p)));
        }

        // ------------------------------------------------------------ collection

        private static List<Fact> Collect(Ctx w)
        {
            // Reads the day's tallies through Of, Get and Sum and its events through Events in a
            // fixed order. Thresholds keep trivial activity out. The kill block may remove facts
            // added before it.
            var facts = new List<Fact>();
            var d = w.Day;
            var L = w.Lang;
            // Returns the new fact so callers can set a slot in the same statement.
            Fact Add(string key, int score, int order)
            {
                var f = new Fact { Key = key, Score = score, Order = order };
                facts.Add(f);
                return f;
            }

            // company
            var names = d.Of("with").Where(kv => kv.Value >= 120).OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
            // Only companions with a tally of at least 120 count, ordered by that value. At most
            // five names are listed, with an overflow flag when there are more.
            if (names.Count == 1)
            {
                Add("with.one", 70, 10).Slots["name"] = names[0];
            }
            else if (names.Count > 1)
            {
                var f = Add("with.many", 72, 10);
                f.Slots["names"] = DiaryNouns.List(L, names.Take(5).ToList(), names.Count > 5);
                f.Slots["withme"] = DiaryNouns.WithMe(L, names.Take(5).ToList());
            }

            // travel
            var newb = d.Of("newb").Keys.ToList();
            // Both newbiome scores exceed 80, so a new biome is always mentioned.
            if (newb.Count == 1)
            {
                var f = Add("newbiome", 82, 20);
                f.Slots["biome_acc"] = DiaryNouns.Biome(L, newb[0], DiaryNouns.BiomeForm.Acc);
                f.Slots["biome_nom"] = DiaryNouns.Biome(L, newb[0], DiaryNouns.BiomeForm.Nom);
            }
            else if (newb.Count > 1)
            {
                var f = Add("newbiome.many", 84, 20);
                f.Slots["biomes_acc"] = DiaryNouns.List(L, newb.Select(b => DiaryNouns.Biome(L, b, DiaryNouns.BiomeForm.Acc)).ToList());
                f.Slots["biomes_nom"] = DiaryNouns.List(L, newb.Select(b => DiaryNouns.Biome(L, b, DiaryNouns.BiomeForm.Nom)).ToList());
            }

            // Biomes need a value of at least 90, and keys ending in _none are ignored.
            var biomes = d.Of("biome").Where(kv => kv.Value >= 90 && !kv.Key.EndsWith("_none", StringComparison.Ordinal)).Select(kv => kv.Key).ToList();
            var land = biomes.Where(b => !DiaryNouns.IsOcean(b)).ToList();
            var sailed = d.Get("stat", "DistanceSail");
            // Meadows plus Ocean with a DistanceSail of 300 gives travel.many. With 800, the else
            // branch runs instead and the sail fact is added.
            if (land.Count >= 2 || (land.Count == 1 && biomes.Count >= 2 && sailed < 500))
            {
                Add("travel.many", 45, 25).Slots["route"] = DiaryNouns.Route(L, biomes);
            }
            else if (land.Count == 1 && d.Of("newb").Count == 0)
            {
                // travel.one is suppressed when a newbiome fact already names the place.
                Add("travel.one", 25, 25).Slots["biome_in"] = DiaryNouns.Biome(L, land[0], DiaryNouns.BiomeForm.In);
            }

            if (sailed >= 500)
            {
                Add("sail", 45, 26).Slots["km"] = DiaryNouns.Km(L, sailed);
            }
            // Walking and running are summed: 1800 + 1500 = 3300 passes the 3000 threshold.
            var walked = d.Get("stat", "DistanceWalk") + d.Get("stat", "DistanceRun");
            if (walked >= 3000)
            {
                Add("travel.far", 30, 28).Slots["km"] = DiaryNouns.Km(L, walked);
            }
            var portals = (int)d.Get("stat", "PortalsUsed");
            if (portals > 0)
            {
                Add("portal", 30, 27).Slots["times"] = DiaryNouns.Times(L, portals);
            }
            // Counts as a dungeon day after an inside.dungeon tally of 60 or more, or any
            // PortalDungeonIn.
            if (d.Get("inside", "dungeon") >= 60 || d.Get("stat", "PortalDungeonIn") > 0)
            {
                Add("dungeon", 45, 30);
            }

            // places
            foreach (var loc in d.Of("loc").Keys.Take(1))
            {
                // Only the first location key is used.
                Add("location", 50, 32).Slots["place"] = DiaryNouns.Quote(L, L.Localize(loc));
            }

            // gather
            var trees = (int)d.Get("stat", "Tree");
            if (trees >= 3)
            {
                Add("gather.trees", 30, 40).Slots["trees"] = DiaryNouns.Common(L, "tree", trees, DiaryNouns.Case.Acc);
            }
            var mines = (int)d.Get("stat", "Mines");
            if (mines >= 3)
            {
                Add("gather.rocks", 30, 41).Slots["rocks"] = DiaryNouns.Common(L, "rock", mines, DiaryNouns.Case.Acc);
            }
            // Items that were also crafted, cooked or bought that day are excluded, so they are
            // not reported as gathered. The threshold of 20 applies to the sum of all remaining
            // pickups, while only the top three are named; matsn adds their counts.
            var picks = d.Of("pick").Where(kv => d.Get("craft", kv.Key) == 0 && d.Get("cook", kv.Key) == 0 && d.Get("buy", kv.Key) == 0).ToList();
            var pickTop = picks.OrderByDescending(kv => kv.Value).Take(3).ToList();
            if (pickTop.Count > 0 && picks.Sum(kv => kv.Value) >= 20)
            {
                var f = Add("gather.mats", 30, 42);
                f.Slots["mats"] = DiaryNouns.List(L, pickTop.Select(kv => DiaryNouns.Label(L, kv.Key)).ToList());
                f.Slots["matsn"] = DiaryNouns.List(L, pickTop.Select(kv => DiaryNouns.Label(L, kv.Key) + " (" + ((int)kv.Value).ToString(CultureInfo.InvariantCulture) + ")").ToList());
            }
            var harv = d.Of("harv").OrderByDescending(kv => kv.Value).Take(3).ToList();
            if (harv.Count > 0 && d.Sum("harv") >= 3)
            {
                // The overflow flag is set when more than three crop kinds were harvested.
                Add("gather.harvest", 35, 43).Slots["crops"] = DiaryNouns.List(L, harv.Select(kv => DiaryNouns.Label(L, kv.Key)).ToList(), d.Of("harv").Count > 3);
            }

            // building
            var built = (int)d.Sum("build");
            if (built >= 3)
            {
                // 20 pieces gives build.big with score 55; 3 to 14 pieces gives build.small with
                // score 35.
                var f = Add(built >= 15 ? "build.big" : "build.small", built >= 15 ? 55 : 35, 50);
                f.Slots["what"] = DiaryNouns.BuildWhat(L, d);
                f.Slots["pieces"] = DiaryNouns.Common(L, "piece", built, DiaryNouns.Case.Acc);
            }

            // memory
            var marks = d.Of("mark").Keys.Select(k => DiaryNouns.Label(L, k)).Distinct().Take(4).ToList();
            if (marks.Count > 0)
            {
                // Up to four distinct labels; keys that map to the same label are merged.
                Add("landmark", 55, 52).Slots["marks"] = DiaryNouns.List(L, marks);
            }

            // Crafting and cooking share AddItems and get a bonus that grows with the number of
            // distinct items.
            AddItems(w, facts, "craft", "craft", 40, 55);
            AddItems(w, facts, "cook", "cook", 35, 56);
            var foods = d.Of("eat").OrderByDescending(kv => kv.Value).Select(kv => DiaryNouns.Label(L, kv.Key)).Distinct().ToList();
            // Needs at least three distinct foods; the score of 15 means it usually loses to the
            // cap.
            if (foods.Count >= 3)
            {
                Add("eat", 15, 57).Slots["foods"] = DiaryNouns.List(L, foods.Take(3).ToList());
            }

            // The most frequent trader, possibly null, names the trader in both buy and sell
            // facts.
            var trader = d.Of("trader").OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
            foreach (var (cat, key) in new[] { ("trade.buy", "buy"), ("trade.sell", "sell") })
            {
                var traded = d.Of(key).OrderByDescending(kv => kv.Value).Select(kv => DiaryNouns.Label(L, kv.Key)).Distinct().ToList();
                if (traded.Count == 0)
                {
                    continue;
                }
                var f = Add(cat, 50, 60);
                f.Slots["items"] = DiaryNouns.List(L, traded.Take(3).ToList(), traded.Count > 3);
                f.Slots["trader_nom"] = DiaryNouns.Trader(L, trader, DiaryNouns.Case.Nom);
                f.Slots["trader_acc"] = DiaryNouns.Trader(L, trader, DiaryNouns.Case.Acc);
                f.Slots["trader_dat"] = DiaryNouns.Trader(L, trader, DiaryNouns.Case.Dat);
            }

            // creatures
            var tame = d.Of("tame").OrderByDescending(kv => kv.Value).ToList();
            if (tame.Count > 0)
            {
                // Tamed creatures carry their counts; the list shows at most three kinds.
                Add("tame", 58, 62).Slots["beasts"] = DiaryNouns.CreatureList(L, tame.Select(kv => (kv.Key, (int)kv.Value)).ToList(), DiaryNouns.Case.Acc, 3);
            }
            var fish = (int)d.Get("stat", "FishCaught");
            if (fish > 0)
            {
                Add("fish", 45, 64).Slots["fish"] = DiaryNouns.Common(L, "fish", fish, DiaryNouns.Case.Acc);
            }
            var killed = d.Of("kill").Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).Select(kv => (kv.Key, (int)kv.Value)).ToList();
            var totalKills = killed.Sum(k => k.Item2);
            if (totalKills > 0)
            {
                // 1 kill gives kills.one (38), 2–6 give kills.few (48), 7 or more give kills.many
                // (62). For example, 5 kills gives kills.few and lists up to four kinds.
                var key = totalKills == 1 ? "kills.one" : (totalKills <= 6 ? "kills.few" : "kills.many");
                var f = Add(key, totalKills == 1 ? 38 : (totalKills <= 6 ? 48 : 62), 70);
                var cap = key == "kills.many" ? 3 : 4;
                f.Slots["kills"] = DiaryNouns.CreatureList(L, killed, DiaryNouns.Case.Acc, cap);
                f.Slots["kills_nom"] = DiaryNouns.CreatureList(L, killed, DiaryNouns.Case.Nom, cap);
                f.Slots["n"] = DiaryNouns.Number(L, totalKills);
            }
            // Each first-time kill counts once, regardless of its tally.
            var firsts = d.Of("first").Keys.Select(k => (k, 1)).ToList();
            if (firsts.Count > 0)
            {
                var f = Add("firstkill", 66, 69);
                f.Slots["beasts"] = DiaryNouns.CreatureList(L, firsts, DiaryNouns.Case.Acc, 3);
                f.Slots["beasts_nom"] = DiaryNouns.CreatureList(L, firsts, DiaryNouns.Case.Nom, 3);
                // Only the counts are compared: two kills that are both firsts removes the kills
                // fact added just above.
                if (totalKills == firsts.Count)
                {
                    // every kill today was somebody's first; skip the generic count
                    facts.RemoveAll(x => x.Key.StartsWith("kills.", StringComparison.Ordinal));
                }
            }

            // shared-world events
            var pvp = d.Events.Where(e => e.Cat == "pvp").Select(e => e.F(0)).Distinct().ToList();
            // Victim names come from field 0 of pvp events, without duplicates.
            if (pvp.Count > 0)
            {
                Add("pvp", 75, 72).Slots["victims"] = DiaryNouns.List(L, pvp);
            }
            foreach (var e in d.Events.Where(e => e.Cat == "raid").Take(2))
            {
                // At most two raids, each scoring 90 so always kept. A third field of "0" selects
                // raid.dead, and the localised message is ended with punctuation and quoted.
                Add(e.F(2) == "0" ? "raid.dead" : "raid.ok", 90, 75).Slots["msg"] = DiaryNouns.Quote(L, Sentence(L.Localize(e.F(1))));
            }
            foreach (var e in d.Events.Where(e => e.Cat == "boss"))
            {
                // Field 2 holds pipe-separated companion names. The fight counts as solo when
                // field 1 is "1" or no names remain. Each boss event adds its own fact scoring
                // 100.
                var others = e.F(2).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                var solo = e.F(1) == "1" || others.Length == 0;
                var f = Add(solo ? "boss.solo" : "boss.group", 100, 80);
                f.Slots["boss"] = DiaryNouns.Boss(L, e.F(0), DiaryNouns.Case.Acc);
                f.Slots["boss_nom"] = DiaryNouns.Boss(L, e.F(0), DiaryNouns.Case.Nom);
                if (!solo)
                {
                    f.Slots["names"] = DiaryNouns.List(L, others.ToList());
                    f.Slots["withme"] = DiaryNouns.WithMe(L, others.ToList());
                }
            }
            var fallenNames = d.Events.Where(e => e.Cat == "fdeath").Select(e => e.F(0)).Distinct().ToList();
            // Distinct names from fdeath events choose the one or many form.
            if (fallenNames.Count == 1)
            {
                Add("fdeath.one", 75, 85).Slots["name"] = fallenNames[0];
            }
            else if (fallenNames.Count > 1)
            {
                Add("fdeath.many", 76, 85).Slots["names"] = DiaryNouns.List(L, fallenNames);
            }

            // death
            DeathFact(w, facts);

            // improvement
            if ((int)(d.Get("stat", "TreasureBuriedFound") + d.Get("stat", "TreasureDungeonFound") + d.Get("stat", "TreasureLocationFound")) > 0)
            {
                // Order 45 places treasure in the gathering group even though it is collected
                // here.
                Add("treasure", 60, 45);
            }
            var newitems = d.Of("newi").OrderBy(kv => kv.Value).Select(kv => DiaryNouns.Label(L, kv.Key)).Distinct().ToList();
            if (newitems.Count > 0)
            {
                // Score is 40 plus 5 per distinct item, capped at +20: two items give 50, four or
                // more give 60. Items are listed by ascending tally, four at most.
                Add("newitems", 40 + Math.Min(20, newitems.Count * 5), 90).Slots["items"] = DiaryNouns.List(L, newitems.Take(4).ToList(), newitems.Count > 4);
            }
            foreach (var p in d.Of("power").Keys.Take(1))
            {
                // Only the first power key is mentioned.
                Add("power", 60, 92).Slots["power"] = DiaryNouns.Quote(L, L.Localize(p));
            }
            var achs = d.Of("ach").Keys.Select(a => DiaryNouns.Quote(L, L.Localize(a))).ToList();
            if (achs.Count > 0)
            {
                // Score 85 keeps achievements always; three are named, with an overflow flag
                // beyond that.
                Add("ach", 85, 94).Slots["ach"] = DiaryNouns.List(L, achs.Take(3).ToList(), achs.Count > 3);
            }
            // Only levels that are multiples of 5 and at least 5 count, after truncation to int:
            // 15 or 15.4 qualifies, 17 does not.
            var skills = d.Of("skill").Where(kv => (int)kv.Value % 5 == 0 && kv.Value >= 5).OrderByDescending(kv => kv.Value).ToList();
            if (skills.Count == 1)
            {
                var f = Add("skill.one", 40, 96);
                f.Slots["skill"] = DiaryNouns.Quote(L, DiaryNouns.SkillName(L, skills[0].Key));
                f.Slots["level"] = ((int)skills[0].Value).ToString(CultureInfo.InvariantCulture);
            }
            else if (skills.Count > 1)
            {
                Add("skill.many", 45, 96).Slots["skills"] = DiaryNouns.List(L, skills.Take(3).Select(kv => DiaryNouns.SkillName(L, kv.Key) + " " + ((int)kv.Value).ToString(CultureInfo.InvariantCulture)).ToList());
            }
            return facts;
        }

        /// <summary>
        /// Score grows by 3 per distinct item, capped at +15: four crafted items give 40 + 12 = 52.
        /// items names the top three; itemsn names the top four and adds a count when it exceeds 1.
        /// </summary>
        private static void AddItems(Ctx w, List<Fact> facts, string key, string cat, int score, int order)
        {
            var items = w.Day.Of(cat).OrderByDescending(kv => kv.Value).ToList();
            if (items.Count == 0)
            {
                return;
            }
            var f = new Fact { Key = key, Score = score + Math.Min(15, items.Count * 3), Order = order };
            f.Slots["items"] = DiaryNouns.List(w.Lang, items.Take(3).Select(kv => DiaryNouns.Label(w.Lang, kv.Key)).ToList(), items.Count > 3);
            f.Slots["itemsn"] = DiaryNouns.List(w.Lang, items.Take(4).Select(kv => DiaryNouns.Label(w.Lang, kv.Key) + (kv.Value > 1 ? " (" + ((int)kv.Value).ToString(CultureInfo.InvariantCulture) + ")" : "")).ToList(), items.Count > 4);
            facts.Add(f);
        }

        /// <summary>
        /// Builds one Raw fact for all deaths of the day, scoring 95 so it is always kept, at order
        /// 88. Only the first death event is described in detail.
        /// </summary>
        private static void DeathFact(Ctx w, List<Fact> facts)
        {
            var deaths = w.Day.Events.Where(e => e.Cat == "death").ToList();
            if (deaths.Count == 0)
            {
                return;
            }
            var terse = w.Tone == (int)DiaryTone.Terse;
            var first = deaths[0];
            var what = DeathClause(w, first);
            var text = new StringBuilder();
            if (deaths.Count == 1)
            {
                text.Append(what);
                var causeKey = "death.comment." + first.F(0);
                // A cause-specific comment is used with 70% chance when one exists for this tone,
                // otherwise the generic one. NextDouble is drawn only when Has succeeds, which
                // affects later random picks.
                var extra = DiaryPhrases.Has(causeKey, w.Tone) && w.Rng.NextDouble() < 0.7 ? Phrase(w, causeKey, null) : Phrase(w, "death.comment", null);
                if (!string.IsNullOrEmpty(extra))
                {
                    text.Append(' ').Append(extra);
                }
            }
            else
            {
                var slots = new Dictionary<string, string> { ["times"] = DiaryNouns.Times(w.Lang, deaths.Count), ["n"] = DiaryNouns.Number(w.Lang, deaths.Count) };
                text.Append(Phrase(w, "death.many", slots));
                // Several deaths read as a count, then death.first and the first clause; terse
                // tone breaks the line between them.
                text.Append(terse ? "\n" : " ").Append(Phrase(w, "death.first", null)).Append(' ').Append(what);
            }
            facts.Add(new Fact { Key = "death", Score = 95, Order = 88, Raw = text.ToString() });
        }

        /// <summary>
        /// Field 0 is the cause and field 1 the killer name. A third field of "p" passes the name
        /// through unchanged; otherwise it is formatted as a creature in nominative and dative.
        /// </summary>
        private static string DeathClause(Ctx w, DiaryEvent e)
        {
            var byPlayer = e.F(2) == "p";
            var p = DiaryPhrases.Death(e.F(0), byPlayer);
            var terse = w.Tone == (int)DiaryTone.Terse;
            string line;
            if (w.De)
            {
                // German has three variants: Item5 for tone 4, Item4 for tones 1 and 3, Item3 for
                // the rest. English uses Item2 for tone 4 and Item1 for the rest.
                line = terse ? p.Item5 : (w.Tone == 1 || w.Tone == 3 ? p.Item4 : p.Item3);
            }
            else
            {
                line = terse ? p.Item2 : p.Item1;
            }
            var slots = new Dictionary<string, string>();
            var name = e.F(1);
            if (byPlayer)
            {
                slots["killer"] = name;
            }
            else if (!string.IsNullOrEmpty(name) || e.F(0) != "EnemyHit")
            {
                slots["killer_nom"] = DiaryNouns.Creature(w.Lang, name, 1, DiaryNouns.Case.Nom);
                slots["killer_dat"] = DiaryNouns.Creature(w.Lang, name, 1, DiaryNouns.Case.Dat);
            }
            else
            {
                // With no killer name and cause EnemyHit, a fixed sentence replaces the table
                // line, so no empty killer slot is printed.
                line = w.De ? (terse ? "Im Kampf gefallen." : (w.Tone == 1 || w.Tone == 3 ? "Ich fiel im Kampf." : "Ich bin im Kampf gefallen.")) : (terse ? "Fell in battle." : "I fell in battle.");
            }
            return Fill(line, slots, w);
        }

        /// <summary>
        /// Precedence is boss, then death, then sleep, then plain day; terse tone has no closing.
        /// </summary>
        private static string Closing(Ctx w)
        {
            if (w.Tone == (int)DiaryTone.Terse)
            {
                return null;
            }
            var d = w.Day;
            var key = d.Events.Any(e => e.Cat == "boss") ? "close.boss"
                : (d.Events.Any(e => e.Cat == "death") ? "close.died" : (d.Get("stat", "Sleep") > 0 ? "close.slept" : "close.day"));
            return Phrase(w, key, null);
        }

        public static string WeatherOf(DiaryDay d)
        {
            // Uses the most frequent wx key, lowercased; no key gives clear. Checks run in order,
            // so snowstorm becomes blizzard before the storm and snow tests are reached.
            var w = (d.Of("wx").OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault() ?? "").ToLowerInvariant();
            if (w.Contains("snowstorm") || (w.Contains("snow") && w.Contains("storm")))
            {
                return "blizzard";
            }
            if (w.Contains("ash"))
            {
                return "ash";
            }
            if (w.Contains("thunder") || w.Contains("storm"))
            {
                return "storm";
            }
            if (w.Contains("snow"))
            {
                return "snow";
            }
            if (w.Contains("rain"))
            {
                return "rain";
            }
            if (w.Contains("mist") || w.Contains("fog"))
            {
                return "fog";
            }
            if (w.Contains("dark") || w.Contains("crypt") || w.Contains("caves"))
            {
                return "dark";
            }
            return "clear";
        }

        // --------------------------------------------------------------- phrases

        private static string Phrase(Ctx w, string key, Dictionary<string, string> slots)
        {
            // Returns null when no template exists for this key and tone. Item1 of a pair is
            // English and Item2 is German.
            var list = DiaryPhrases.Get(key, w.Tone);
            if (list.Count == 0)
            {
                return null;
            }
            var pair = list[w.Rng.Next(list.Count)];
            return Fill(w.De ? pair.Item2 : pair.Item1, slots, w);
        }

        /// <summary>
        /// Replaces {name} placeholders. An uppercase first letter capitalises the value and is
        /// lowered for lookup, so {Name} reads slot name. {me} becomes the player name, or ich/I
        /// without one. A missing slot becomes empty, and a '{' with no closing '}' is copied
        /// literally.
        /// </summary>
        private static string Fill(string template, Dictionary<string, string> slots, Ctx w)
        {
            var sb = new StringBuilder(template.Length + 32);
            int i = 0;
            while (i < template.Length)
            {
                var c = template[i];
                if (c == '{')
                {
                    var end = template.IndexOf('}', i + 1);
                    if (end > i)
                    {
                        var name = template.Substring(i + 1, end - i - 1);
                        var cap = name.Length > 0 && char.IsUpper(name[0]);
                        var key = cap ? char.ToLowerInvariant(name[0]) + name.Substring(1) : name;
                        string value;
                        if (key == "me")
                        {
                            value = string.IsNullOrEmpty(w.Lang.PlayerName) ? (w.De ? "ich" : "I") : w.Lang.PlayerName;
                        }
                        else if (slots == null || !slots.TryGetValue(key, out value))
                        {
                            value = "";
                        }
                        if (cap)
                        {
                            value = Cap(value);
                        }
                        sb.Append(value);
                        i = end + 1;
                        continue;
                    }
                }
                sb.Append(c);
                i++;
            }
            // Trims edges left by empty slots and capitalises the sentence start.
            return Cap(sb.ToString().Trim());
        }

        /// <summary>
        /// Skips leading straight and typographic quotes, then uppercases the first lowercase
        /// letter: „ruins“ becomes „Ruins“.
        /// </summary>
        internal static string Cap(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            int i = 0;
            while (i < s.Length && (s[i] == '"' || s[i] == '\'' || s[i] == '\u201e' || s[i] == '\u201c'))
            {
                i++;
            }
            if (i < s.Length && char.IsLower(s[i]))
            {
                return s.Substring(0, i) + char.ToUpper(s[i], CultureInfo.InvariantCulture) + s.Substring(i + 1);
            }
            return s;
        }

        private static string Sentence(string s)
        {
            // Null becomes empty. Text gets a trailing period unless it already ends in . ! ? or
            // an ellipsis.
            s = (s ?? "").Trim();
            if (s.Length == 0)
            {
                return s;
            }
            var last = s[s.Length - 1];
            return last == '.' || last == '!' || last == '?' || last == '…' ? s : s + ".";
        }
    }
}
