/*
 * Holds a fixed bank of diary sentences in English and German and hands them out by key and tone.
 * The static constructor fills one dictionary exactly once, through T, which files each (English,
 * German) pair under its key in one of five tone slots. After that, nothing in the shown code
 * writes to the dictionary again. Get looks up a key and tone and returns the stored list, or a
 * shared empty list whenever the key, the tone or that tone's slot is missing; Has and Keys read
 * the same dictionary. Death is separate: it maps a death-cause name through a switch to five
 * fixed strings and never reads the table.
 */
using System.Collections.Generic;

namespace FeelGood.Diary.Core
{
    /// <summary>
    /// The phrase bank for the viking diary. Every thought the character records lives here, as
    /// (English, German) pairs, one table per tone. Placeholders in {braces} are filled in by the caller.
    /// </summary>
    public static class DiaryPhrases
    {
        /// <summary>Tones: how the diary speaks on a given day.</summary>
        private const int Fun = 0;        // lighthearted, funny metaphors
        /// <summary>
        /// These numbers are the indices into the five-slot array that every key gets, so a tone
        /// must lie between 0 and 4. The registration calls below pass the same values as bare
        /// literals, so a 0 there means the same tone as Fun and a 4 the same tone as Ter.
        /// </summary>
        private const int Ser = 1;        // earnest, plain
        private const int Glo = 2;        // gloomy, cynical
        private const int Her = 3;        // saga and war-song voice
        private const int Ter = 4;        // terse lines

        // One table per key: a list per tone, each of them full of (en, de) pairs. The keys are dotted by area:
        // open.* the weather and the opening of a day, gather.* the work, and so on. Word order differs between
        // the two halves of a pair, so the German version is written as its own sentence here, not a
        // translation of the English one.
        private static readonly Dictionary<string, List<(string en, string de)>[]> Table =
            new Dictionary<string, List<(string, string)>[]>();

        /// <summary>
        /// Get returns this one instance for every miss, so callers get a list with Count 0 rather
        /// than null and can loop over the result without a check. Nothing in the shown code adds
        /// to it, which keeps every miss empty.
        /// </summary>
        private static readonly List<(string en, string de)> Empty =
            new List<(string, string)>();

        /// <summary>A bank entry for a given key and tone, or nothing at all if the table has none.</summary>
        public static IReadOnlyList<(string en, string de)> Get(string key, int tone)
        {
            // The checks run left to right and stop at the first one that fails. TryGetValue must
            // succeed before byTone.Length can be read. The null test covers a key that has
            // entries for some tones but not this one: close.day has lists only for tones 0 to 3,
            // so Get("close.day", 4) passes the range test (4 < 5), finds byTone[4] null and
            // returns Empty. A negative or too-large tone also yields Empty here instead of
            // throwing. A null key is not caught: Dictionary.TryGetValue throws
            // ArgumentNullException for it.
            if (!Table.TryGetValue(key, out var byTone) || tone < 0 || tone >= byTone.Length
                || byTone[tone] == null)
                return Empty;
            // Returns the stored list itself, not a copy, typed as read-only. Its entries keep the
            // order in which the T calls added them. For example, open.clear tone 2 yields "The
            // sun shone…", then "A clear sky…", then "Fine weather…", even though the third was
            // registered further down than the first two.
            return byTone[tone];
        }

        /// <summary>
        /// True only when Get finds at least one pair. An unknown key, an out-of-range tone and an
        /// empty tone slot all give false. For instance, Has("death.comment.Tree", 1) is false
        /// because that key has a line only at tone 0.
        /// </summary>
        public static bool Has(string key, int tone) => Get(key, tone).Count > 0;

        /// <summary>The keys the bank ships.</summary>
        public static IEnumerable<string> Keys => Table.Keys;

        /// <summary>
        /// Adds one pair to the list for the given key and tone. It creates the five-slot array the
        /// first time a key is seen, and each tone's list the first time that tone is used for the
        /// key, so slots that are never registered stay null. The tone is used as an array index
        /// with no range check: a value outside 0 to 4 throws IndexOutOfRangeException. Because T
        /// runs inside the static constructor, such a throw would make the whole type fail to
        /// initialise. Registering the same pair twice stores it twice; nothing removes duplicates.
        /// </summary>
        private static void T(string key, int tone, string en, string de)
        {
            // The chained assignment sets both the dictionary entry and the local byTone in one
            // expression. That lets the next line index byTone whether the key was new or already
            // present.
            if (!Table.TryGetValue(key, out var byTone))
                Table[key] = byTone = new List<(string, string)>[5];
            (byTone[tone] ?? (byTone[tone] = new List<(string, string)>())).Add((en, de));
        }

        /// <summary>
        /// Runs once, before the first use of any static member of the class, including Death,
        /// which never reads the table. Each group method only calls T, so the call order decides
        /// nothing but the order of entries inside a key's tone list. Every key is registered by a
        /// single group, so reordering the groups would not reorder any list. If any call here
        /// throws, every later access to the class raises TypeInitializationException.
        /// </summary>
        static DiaryPhrases()
        {
            // The openings of a day are keyed by its weather; open.later is the opening of a second entry
            // written the same day.
            Openings();
            Company();
            Travel();
            Work();
            Fights();
            // Deaths fills only the follow-up remarks, the several-deaths lines and the
            // first-death lead-in. The sentences naming each cause come from the Death switch, not
            // from the table.
            Deaths();
            Milestones();
            Closings();
        }

        /// <summary>
        /// Registers one key per weather name plus open.later. Coverage is uneven. open.clear has
        /// three lines for each of tones 0 to 3. open.rain has three, two, three and two. The
        /// storm, fog and snow keys have two each. Blizzard, ash, dark and later have one each.
        /// Every key gets exactly one terse tone 4 line, a plain "Weather:" label, except
        /// open.later, whose tone 4 text is "Later:".
        /// </summary>
        private static void Openings()
        {
            // ---- the openings, one table per weather ----
            T("open.clear", 0,
                "The sun was out, the birds were singing, and for once nothing wanted to eat me before breakfast.",
                "Die Sonne schien, die Vögel sangen, und ausnahmsweise wollte mich vor dem Frühstück niemand fressen.");
            // A second tone 0 line for the same key, appended after the first. The tone 0 line
            // further down becomes the third entry, so lines of one tone need not sit together in
            // the source to end up in the same list.
            T("open.clear", 0,
                "Blue sky all day. Odin must have misplaced his rain bucket.",
                "Den ganzen Tag blauer Himmel. Odin hat wohl seinen Regeneimer verlegt.");
            T("open.clear", 1,
                "Clear skies and a mild wind. A good day to get things done.",
                "Klarer Himmel und milder Wind. Ein guter Tag, um etwas zu schaffen.");
            T("open.clear", 1, "The day began bright and calm.", "Der Tag begann hell und ruhig.");
            T("open.clear", 2,
                "The sun shone. It did not help.",
                "Die Sonne hat geschienen. Geholfen hat es nicht.");
            T("open.clear", 2,
                "A clear sky, as if the world wanted to mock me.",
                "Ein klarer Himmel, als wollte die Welt mich verhöhnen.");
            // {me} appears only in this tone of open.clear. Whatever fills the placeholders must
            // therefore be able to supply it whenever a tone 3 line is picked.
            T("open.clear", 3,
                "Sól drove her chariot high, and {me} rose to meet the day.",
                "Sól lenkte ihren Wagen hoch über den Himmel, und {me} erhob sich, dem Tag zu begegnen.");
            T("open.clear", 3,
                "Under a clear sky the land lay open before me, waiting for deeds.",
                "Unter klarem Himmel lag das Land vor mir und wartete auf Taten.");
            T("open.clear", 0,
                "Sunshine! I checked the sky three times for a trick. There was none.",
                "Sonnenschein! Ich habe dreimal nach einem Haken am Himmel gesucht. Es gab keinen.");
            T("open.clear", 1, "A fair day, dry and bright.", "Ein schöner Tag, trocken und hell.");
            T("open.clear", 2,
                "Fine weather. Somebody else's luck, surely.",
                "Schönes Wetter. Bestimmt das Glück von jemand anderem.");
            T("open.clear", 3,
                "The sun stood high, as if to watch what I would do.",
                "Die Sonne stand hoch, als wollte sie sehen, was ich tue.");
            // The terse tone has one entry per weather, so there is no choice at tone 4:
            // Get("open.clear", 4) returns a one-item list.
            T("open.clear", 4, "Weather: clear.", "Wetter: klar.");

            T("open.rain", 0,
                "It rained. Of course it rained. My boots are now more pond than boot.",
                "Es hat geregnet. Natürlich hat es geregnet. Meine Stiefel sind jetzt mehr Teich als Stiefel.");
            T("open.rain", 0,
                "Rain from morning till night. I have stopped pretending my cloak is waterproof.",
                "Regen von früh bis spät. Ich tue nicht mehr so, als wäre mein Umhang wasserdicht.");
            T("open.rain", 1,
                "Steady rain all day; the paths turned to mud.",
                "Den ganzen Tag gleichmäßiger Regen; die Wege wurden zu Schlamm.");
            T("open.rain", 1,
                "The rain set in early and did not let up.",
                "Der Regen setzte früh ein und ließ nicht nach.");
            T("open.rain", 2, "Rain again. It suits my mood.", "Wieder Regen. Er passt zu meiner Stimmung.");
            T("open.rain", 2,
                "Grey rain on grey land. Nothing ever dries here.",
                "Grauer Regen auf grauem Land. Hier trocknet nie etwas.");
            T("open.rain", 3,
                "Rain lashed the land, yet no rain washes away a warrior's resolve.",
                "Regen peitschte das Land, doch kein Regen wäscht den Willen eines Kriegers fort.");
            T("open.rain", 3, "The sky wept. I did not.", "Der Himmel weinte. Ich nicht.");
            T("open.rain", 0,
                "Rain. Lots of it. I am now at least forty percent puddle.",
                "Regen. Viel Regen. Ich bestehe jetzt zu mindestens vierzig Prozent aus Pfütze.");
            T("open.rain", 2,
                "It rained all day. The fire would not catch, and neither would my spirits.",
                "Es hat den ganzen Tag geregnet. Das Feuer wollte nicht brennen, meine Laune auch nicht.");
            T("open.rain", 4, "Weather: rain.", "Wetter: Regen.");

            T("open.storm", 0,
                "Thunder all day. Thor was either angry or bowling again.",
                "Den ganzen Tag Donner. Entweder war Thor wütend, oder er hat wieder gekegelt.");
            T("open.storm", 0,
                "A storm rattled every plank in sight. Mine rattled loudest.",
                "Ein Sturm hat an jeder Planke gerüttelt. An meinen am lautesten.");
            T("open.storm", 1,
                "A thunderstorm passed over; I kept to shelter where I could.",
                "Ein Gewitter zog vorüber; wo ich konnte, suchte ich Schutz.");
            T("open.storm", 1,
                "Heavy wind and thunder. Not a day to be careless.",
                "Starker Wind und Donner. Kein Tag für Leichtsinn.");
            T("open.storm", 2,
                "Thunder rolled all day, and every bolt seemed meant for me.",
                "Den ganzen Tag hat es gedonnert, und jeder Blitz schien mir zu gelten.");
            T("open.storm", 2,
                "Storm. Wind in my face, whichever way I turned.",
                "Sturm. Wind im Gesicht, wohin ich mich auch gedreht habe.");
            T("open.storm", 3,
                "Thor's hammer split the sky, and I took it as a call to battle.",
                "Thors Hammer spaltete den Himmel, und ich nahm es als Ruf zum Kampf.");
            T("open.storm", 3, "The storm roared, and I roared louder.", "Der Sturm brüllte, und ich brüllte lauter.");
            T("open.storm", 4, "Weather: thunderstorm.", "Wetter: Gewitter.");

            T("open.fog", 0,
                "Fog so thick I said good morning to a tree. It did not answer.",
                "Nebel so dicht, dass ich einem Baum guten Morgen gewünscht habe. Er hat nicht geantwortet.");
            T("open.fog", 0,
                "Grey mist everywhere. Perfect weather for walking into things.",
                "Überall grauer Dunst. Bestes Wetter, um gegen Dinge zu laufen.");
            T("open.fog", 1,
                "Thick fog; I could hardly see a few paces ahead.",
                "Dichter Nebel; ich sah kaum ein paar Schritte weit.");
            T("open.fog", 1,
                "Mist lay over the land and made every sound seem closer.",
                "Nebel lag über dem Land und ließ jedes Geräusch näher klingen.");
            T("open.fog", 2,
                "Fog. I could not see where I was going, which is nothing new.",
                "Nebel. Ich habe nicht gesehen, wohin ich gehe, aber das ist ja nichts Neues.");
            T("open.fog", 2,
                "The mist swallowed everything, even my hope.",
                "Der Nebel hat alles verschluckt, sogar meine Hoffnung.");
            T("open.fog", 3,
                "Mist rose like the breath of giants, yet my path lay clear before me.",
                "Nebel stieg auf wie der Atem von Riesen, doch mein Weg lag klar vor mir.");
            T("open.fog", 3,
                "The fog hid the world from every eye but mine.",
                "Der Nebel verbarg die Welt vor jedem Auge, nur nicht vor meinem.");
            T("open.fog", 4, "Weather: fog.", "Wetter: Nebel.");

            T("open.snow", 0,
                "Snow. My beard has frozen into a rather handsome icicle.",
                "Schnee. Mein Bart ist zu einem recht ansehnlichen Eiszapfen gefroren.");
            T("open.snow", 0,
                "Everything white and soft and cold. Mostly cold.",
                "Alles weiß, weich und kalt. Vor allem kalt.");
            T("open.snow", 1,
                "Snow fell, and the cold bit hard.",
                "Es fiel Schnee, und die Kälte biss hart zu.");
            T("open.snow", 1,
                "Cold and snow. I kept moving to stay warm.",
                "Kälte und Schnee. Ich blieb in Bewegung, um warm zu bleiben.");
            T("open.snow", 2,
                "Snow and cold. My fingers no longer feel like mine.",
                "Schnee und Kälte. Meine Finger fühlen sich nicht mehr wie meine an.");
            T("open.snow", 2,
                "Everything is white and silent, like a burial.",
                "Alles ist weiß und still, wie bei einem Begräbnis.");
            T("open.snow", 3,
                "Snow covered the land like a white shield, and I strode across it.",
                "Schnee bedeckte das Land wie ein weißer Schild, und ich schritt darüber hinweg.");
            T("open.snow", 3,
                "Frost gripped the world. Frost has never gripped me.",
                "Frost hielt die Welt gepackt. Mich hat noch kein Frost gepackt.");
            T("open.snow", 4, "Weather: snow.", "Wetter: Schnee.");

            // Blizzard, ash and dark each have a single line per tone, so whatever picks among a
            // tone's lines has only one option for these weathers.
            T("open.blizzard", 0,
                "A blizzard howled all day. I howled back, but it was louder.",
                "Ein Schneesturm hat den ganzen Tag geheult. Ich habe zurückgeheult, aber er war lauter.");
            T("open.blizzard", 1,
                "A blizzard raged; I could barely see my own hands.",
                "Ein Schneesturm tobte; ich sah kaum die eigenen Hände.");
            T("open.blizzard", 2, "A blizzard. Of course.", "Ein Schneesturm. Natürlich.");
            T("open.blizzard", 3,
                "The blizzard howled like Fenrir himself, and I walked straight into its jaws.",
                "Der Schneesturm heulte wie Fenrir selbst, und ich ging ihm mitten in den Rachen.");
            T("open.blizzard", 4, "Weather: blizzard.", "Wetter: Schneesturm.");

            T("open.ash", 0,
                "Ash fell from the sky like grey snow, only less festive.",
                "Asche fiel vom Himmel wie grauer Schnee, nur weniger festlich.");
            T("open.ash", 1,
                "Ash rain darkened the sky over the burning land.",
                "Ascheregen verdunkelte den Himmel über dem brennenden Land.");
            T("open.ash", 2,
                "Ash falls as if the world itself were burning down. Perhaps it is.",
                "Asche fällt, als würde die Welt selbst niederbrennen. Vielleicht tut sie das.");
            T("open.ash", 3,
                "Ash fell from a burning sky, as in the songs of Ragnarök.",
                "Asche fiel von einem brennenden Himmel, wie in den Liedern von Ragnarök.");
            T("open.ash", 4, "Weather: ash rain.", "Wetter: Ascheregen.");

            T("open.dark", 0,
                "So gloomy today that even my torch looked worried.",
                "So düster heute, dass sogar meine Fackel besorgt aussah.");
            T("open.dark", 1, "The day hardly grew light.", "Der Tag wurde kaum hell.");
            T("open.dark", 2,
                "Dark all day. I am starting to forget what light looks like.",
                "Den ganzen Tag dunkel. Ich vergesse langsam, wie Licht aussieht.");
            T("open.dark", 3,
                "Darkness lay heavy on the land. Good: the dark hides fear, not courage.",
                "Finsternis lag schwer auf dem Land. Gut so: Die Dunkelheit verbirgt die Furcht, nicht den Mut.");
            T("open.dark", 4, "Weather: gloomy.", "Wetter: düster.");

            // Like the weather keys, open.later has a single line in each of the five tones. Its
            // tone 4 text is only a label ending in a colon.
            T("open.later", 0,
                "Later the same day, because one entry was clearly not enough.",
                "Später am selben Tag, weil ein Eintrag offenbar nicht gereicht hat.");
            T("open.later", 1, "Later the same day.", "Später am selben Tag.");
            T("open.later", 2,
                "Later. Somehow it is still the same day.",
                "Später. Irgendwie ist es immer noch derselbe Tag.");
            T("open.later", 3, "Yet the day was not done with me.", "Doch der Tag war noch nicht fertig mit mir.");
            T("open.later", 4, "Later:", "Später:");
        }

        // ------------------------------------------------------------------
        // meeting and travelling, killing and dying, winning and surviving
        // ------------------------------------------------------------------

        private static void Company()
        {
            // Company registers the companion, companion-death and duel keys. The .one keys use
            // {name}, while the .many keys use {names}, {withme} or both across their lines.
            T("with.one", 0,
                "{name} tagged along today, mainly to laugh at me, I suspect.",
                "{name} war heute dabei, vermutlich vor allem, um über mich zu lachen.");
            T("with.one", 0,
                "I spent the day with {name}. Good company, terrible singing voice.",
                "Ich habe den Tag mit {name} verbracht. Gute Gesellschaft, furchtbare Singstimme.");
            T("with.one", 1, "{name} was at my side for much of the day.", "{name} war einen Großteil des Tages an meiner Seite.");
            T("with.one", 1,
                "I travelled with {name}; two pairs of eyes see more than one.",
                "Ich war mit {name} unterwegs; zwei Paar Augen sehen mehr als eines.");
            T("with.one", 2,
                "{name} was there. At least I did not have to suffer alone.",
                "{name} war da. Wenigstens musste ich nicht allein leiden.");
            T("with.one", 2,
                "{name} kept me company, though I was poor company myself.",
                "{name} hat mir Gesellschaft geleistet, auch wenn ich selbst keine gute Gesellschaft war.");
            T("with.one", 3,
                "{name} stood beside me, a blade worthy of the songs.",
                "{name} stand mir zur Seite, eine Klinge, würdig der Lieder.");
            T("with.one", 3,
                "Together with {name} I went forth; few would dare to face the two of us.",
                "Gemeinsam mit {name} zog ich aus; nur wenige würden es wagen, sich uns beiden zu stellen.");
            T("with.one", 4, "Travelled with {name}.", "Mit {name} unterwegs.");

            // Within tone 0 of with.many, this line takes {withme} and the next one takes {names}.
            // The filler must have both values ready whichever entry is chosen. They are different
            // placeholder names, and the bank gives no rule linking them.
            T("with.many", 0,
                "Today we were a proper little warband: {withme}. Well, if you squint.",
                "Heute waren wir eine richtige kleine Kriegerschar: {withme}. Na ja, wenn man die Augen zukneift.");
            T("with.many", 0,
                "{names} were with me. We agreed on nothing and got there anyway.",
                "{names} waren dabei. Wir waren uns über nichts einig und sind trotzdem angekommen.");
            T("with.many", 1, "I was not alone: {names} were with me.", "Ich war nicht allein: {names} waren bei mir.");
            T("with.many", 1, "We were a group today: {withme}.", "Heute waren wir eine Gruppe: {withme}.");
            T("with.many", 2,
                "{names} were around. Their laughter only made me quieter.",
                "{names} waren in der Nähe. Ihr Lachen hat mich nur stiller gemacht.");
            T("with.many", 3,
                "{withme} rode out as one warband, and the land trembled.",
                "{withme} zogen aus wie eine einzige Kriegerschar, und das Land erbebte.");
            T("with.many", 3,
                "With {names} at my side, no foe seemed too great.",
                "Mit {names} an meiner Seite schien kein Feind zu groß.");
            T("with.many", 4, "Travelled with {names}.", "Mit {names} unterwegs.");

            // {name} occurs twice in this sentence, in both halves of the pair. Every occurrence
            // has to be replaced, not just the first.
            T("fdeath.one", 0,
                "{name} died right next to me. I will never let {name} forget it.",
                "{name} ist direkt neben mir gestorben. Das werde ich {name} ewig vorhalten.");
            T("fdeath.one", 1, "{name} fell today; I could not prevent it.", "{name} fiel heute; ich konnte es nicht verhindern.");
            T("fdeath.one", 2, "{name} died beside me. I should have done more.", "{name} ist neben mir gestorben. Ich hätte mehr tun müssen.");
            T("fdeath.one", 3, "{name} fell today. The Valkyries will have been watching.", "{name} fiel heute. Die Walküren werden zugesehen haben.");
            T("fdeath.one", 4, "{name} died.", "{name} gestorben.");
            // fdeath.one and fdeath.many each hold exactly one line per tone, five pairs per key.
            // The plural key takes {names} instead of {name}.
            T("fdeath.many", 0,
                "{names} all died near me. Clearly I am the lucky one.",
                "{names} sind alle in meiner Nähe gestorben. Ich bin wohl der Glückspilz hier.");
            T("fdeath.many", 1, "{names} fell today.", "{names} fielen heute.");
            T("fdeath.many", 2, "{names} died around me. I could only watch.", "{names} sind um mich herum gestorben. Ich konnte nur zusehen.");
            T("fdeath.many", 3,
                "{names} fell today, and rose again, as heroes do.",
                "{names} fielen heute und standen wieder auf, wie Helden es tun.");
            T("fdeath.many", 4, "Died: {names}.", "Gestorben: {names}.");

            // Every pvp line, in both languages, uses only {victims}.
            T("pvp", 0,
                "{victims} and I had a little disagreement. I won the argument.",
                "{victims} und ich hatten eine kleine Meinungsverschiedenheit. Ich habe gewonnen.");
            T("pvp", 1, "I fought {victims} and won.", "Ich kämpfte gegen {victims} und gewann.");
            T("pvp", 2, "I struck down {victims}. I am not proud of it.", "Ich habe {victims} niedergestreckt. Stolz bin ich nicht darauf.");
            T("pvp", 3, "In single combat I bested {victims}.", "Im Zweikampf bezwang ich {victims}.");
            T("pvp", 4, "Won a duel against {victims}.", "Im Zweikampf besiegt: {victims}.");
        }

        /// <summary>
        /// Registers the travel, sailing, portal, underground, new-land and location keys. The
        /// distance keys use {km} inside a sentence and {Km} where it opens one, and portal does
        /// the same with {times} and {Times}. Both spellings occur in the stored text, so both must
        /// be filled.
        /// </summary>
        private static void Travel()
        {
            // travel.one ends up with three tone 0 lines, because a third is added further down
            // after a tone 3 entry. Tones 1 to 3 get two each, and tone 4 gets one. The sentences
            // put {biome_in} straight after a verb with no preposition of their own, in both
            // languages.
            T("travel.one", 0,
                "I spent the day {biome_in}, getting to know every stone personally.",
                "Ich habe den Tag {biome_in} verbracht und dabei jeden Stein persönlich kennengelernt.");
            T("travel.one", 0,
                "Most of the day I was {biome_in}. Lovely place, if you ignore everything that wants to kill you.",
                "Den größten Teil des Tages war ich {biome_in}. Schöne Gegend, wenn man alles ignoriert, was einen umbringen will.");
            T("travel.one", 1, "I spent most of the day {biome_in}.", "Den größten Teil des Tages verbrachte ich {biome_in}.");
            T("travel.one", 1, "My path kept me {biome_in} today.", "Mein Weg hielt mich heute {biome_in}.");
            T("travel.one", 2, "Another day {biome_in}. They all look the same.", "Wieder ein Tag {biome_in}. Sie gleichen sich alle.");
            T("travel.one", 2, "I stayed {biome_in}. There was no reason to go anywhere else.",
                "Ich bin {biome_in} geblieben. Es gab keinen Grund, woandershin zu gehen.");
            T("travel.one", 3, "I walked {biome_in} as if it were my own hall.", "Ich schritt {biome_in} umher, als wäre es meine eigene Halle.");
            T("travel.one", 0, "I did not leave {biome_in} all day. Some would call that lazy. I call it local knowledge.",
                "Ich habe den ganzen Tag {biome_in} nicht verlassen. Manche nennen das faul. Ich nenne es Ortskenntnis.");
            // {Biome_in} is the capitalised spelling of {biome_in}. It is used here because the
            // placeholder opens the sentence in both halves.
            T("travel.one", 3,
                "{Biome_in} I held my ground, and the land learned to fear my step.",
                "{Biome_in} hielt ich die Stellung, und das Land lernte, meinen Schritt zu fürchten.");
            T("travel.one", 4, "Mostly {biome_in}.", "Meist {biome_in}.");

            // {route} is also placed with no preposition around it ("My way led {route}."), so the
            // value supplied has to read as a complete phrase in that spot.
            T("travel.many", 0,
                "My feet carried me {route}. My feet now have opinions about that.",
                "Meine Füße haben mich {route} getragen. Meine Füße haben dazu jetzt eine Meinung.");
            T("travel.many", 0,
                "Quite a walk today: {route}. More world than my boots wanted to see.",
                "Ganz schön was gelaufen heute: {route}. Mehr Welt, als meine Stiefel sehen wollten.");
            T("travel.many", 1, "My way led {route}.", "Mein Weg führte {route}.");
            T("travel.many", 1, "I covered a lot of ground today, {route}.", "Ich legte heute einen weiten Weg zurück, {route}.");
            T("travel.many", 2,
                "I wandered {route}, and nowhere felt like home.",
                "Ich bin {route} gewandert, und nirgends hat es sich nach Zuhause angefühlt.");
            T("travel.many", 3,
                "I strode {route}, and every land bowed beneath my boots.",
                "Ich schritt {route}, und jedes Land beugte sich unter meinen Stiefeln.");
            T("travel.many", 3,
                "From land to land I went, {route}, like the wanderers of old.",
                "Von Land zu Land zog ich, {route}, wie die Wanderer alter Zeit.");
            T("travel.many", 4, "Went {route}.", "Unterwegs {route}.");

            T("travel.far", 0,
                "By my count I walked {km} today. My legs will never forgive me.",
                "Nach meiner Rechnung bin ich heute {km} gelaufen. Meine Beine werden mir das nie verzeihen.");
            T("travel.far", 1, "All in all, some {km} on foot.", "Alles in allem gut {km} zu Fuß.");
            // travel.far has one line per tone. In the English, tones 0 and 1 keep {km} inside the
            // sentence, while tones 2 to 4 open with {Km}. The German halves follow the same split
            // except tone 3, where the German sentence moves the value to the middle and uses
            // {km}.
            T("travel.far", 2, "{Km} on foot, and for what?", "{Km} zu Fuß, und wofür?");
            T("travel.far", 3,
                "{Km} lay behind me by nightfall, and still I hungered for more road.",
                "Bei Einbruch der Nacht lagen {km} hinter mir, und noch immer verlangte es mich nach mehr Weg.");
            T("travel.far", 4, "{Km} on foot.", "{Km} zu Fuß.");

            T("sail", 0,
                "I sailed {km}. Nobody threw up. Well, almost nobody.",
                "Ich bin {km} gesegelt. Niemand hat sich übergeben. Na ja, fast niemand.");
            T("sail", 0, "{Km} at sea. The waves and I are on speaking terms now.",
                "{Km} auf See. Die Wellen und ich reden jetzt miteinander.");
            T("sail", 1, "I was at sea and covered some {km} under sail.", "Ich war auf See und legte unter Segel etwa {km} zurück.");
            T("sail", 2, "{Km} at sea, the water grey and endless.", "{Km} auf See, das Wasser grau und endlos.");
            T("sail", 3, "My sea-steed carried me {km} over the whale-road.",
                "Mein Meerross trug mich {km} weit über die Walstraße.");
            T("sail", 4, "Sailed {km}.", "{Km} gesegelt.");

            // portal has one line per tone. Tones 2 and 3 open with {Times}, and the other tones
            // keep {times} inside the sentence.
            T("portal", 0,
                "I went through a portal {times}. My stomach is still somewhere in between.",
                "Ich bin {times} durch ein Portal gegangen. Mein Magen hängt noch irgendwo dazwischen.");
            T("portal", 1, "I used the portals {times}.", "Ich nutzte {times} die Portale.");
            T("portal", 2,
                "{Times} through the portal. Every place is the same misery, only faster.",
                "{Times} durchs Portal. Überall dasselbe Elend, nur schneller.");
            T("portal", 3,
                "{Times} I stepped through the shimmering gate, as gods walk between worlds.",
                "{Times} trat ich durch das schimmernde Tor, wie Götter zwischen den Welten wandeln.");
            T("portal", 4, "Portal: {times}.", "Portal: {times}.");

            // dungeon is the only key in this group whose lines carry no placeholder, so its text
            // can be written out exactly as stored.
            T("dungeon", 0,
                "I crawled into a dark hole in the ground. It smelled exactly as you would expect.",
                "Ich bin in ein dunkles Loch im Boden gekrochen. Es roch genau so, wie man es erwartet.");
            T("dungeon", 1, "I went below ground and searched the dark passages.", "Ich stieg unter die Erde und durchsuchte die dunklen Gänge.");
            T("dungeon", 2,
                "I went down into the dark. Part of me wanted to stay there.",
                "Ich bin hinab in die Dunkelheit gestiegen. Ein Teil von mir wollte dort bleiben.");
            T("dungeon", 3,
                "I descended into the halls of the dead, and the dead learned my name.",
                "Ich stieg hinab in die Hallen der Toten, und die Toten lernten meinen Namen.");
            T("dungeon", 4, "Underground.", "Unter Tage.");

            // newbiome mixes {biome_acc} and {biome_nom} within a tone. Tones 0 and 3 each have
            // one line of each kind, tones 1 and 2 use only {biome_acc}, and tone 4 uses only
            // {biome_nom}.
            T("newbiome", 0,
                "For the first time I set foot in {biome_acc}. Regretted it at once, loved it at once.",
                "Zum ersten Mal habe ich {biome_acc} betreten. Sofort bereut, sofort verliebt.");
            T("newbiome", 0,
                "New land: {biome_nom}! I have no idea what lives here, and that is exactly the problem.",
                "Neues Land: {biome_nom}! Ich habe keine Ahnung, was hier lebt, und genau das ist das Problem.");
            T("newbiome", 1,
                "For the first time I entered {biome_acc}. I will have to be careful here.",
                "Zum ersten Mal betrat ich {biome_acc}. Hier werde ich vorsichtig sein müssen.");
            T("newbiome", 1,
                "Today I reached {biome_acc}, a land I had never seen before.",
                "Heute erreichte ich {biome_acc}, ein Land, das ich nie zuvor gesehen hatte.");
            T("newbiome", 2,
                "I found {biome_acc}. New land, new ways to die.",
                "Ich habe {biome_acc} gefunden. Neues Land, neue Arten zu sterben.");
            T("newbiome", 3,
                "I set foot in {biome_acc}, and may the skalds remember it.",
                "Ich setzte den Fuß in {biome_acc}, und die Skalden mögen es festhalten.");
            T("newbiome", 3,
                "Before me: {biome_nom}, unconquered. Not for long.",
                "Vor mir: {biome_nom}, unbezwungen. Nicht mehr lange.");
            T("newbiome", 4, "New land: {biome_nom}.", "Neues Land: {biome_nom}.");
            // The plural key takes {biomes_nom} and {biomes_acc}, which are separate names from
            // the singular placeholders. It has one line per tone.
            T("newbiome.many", 0,
                "New lands, plural: {biomes_nom}. My map is finally getting interesting.",
                "Neue Länder, Mehrzahl: {biomes_nom}. Meine Karte wird endlich interessant.");
            T("newbiome.many", 1, "For the first time I entered {biomes_acc}.", "Zum ersten Mal betrat ich {biomes_acc}.");
            T("newbiome.many", 2,
                "I found {biomes_acc}. More new land, more new ways to die.",
                "Ich habe {biomes_acc} gefunden. Mehr neues Land, mehr neue Arten zu sterben.");
            T("newbiome.many", 3,
                "In a single day I set foot in {biomes_acc}. Let the skalds keep up.",
                "An einem einzigen Tag setzte ich den Fuß in {biomes_acc}. Die Skalden mögen Schritt halten.");
            T("newbiome.many", 4, "New lands: {biomes_nom}.", "Neue Länder: {biomes_nom}.");

            // location has one line per tone, each with {place} as its only placeholder.
            T("location", 0,
                "I stumbled upon a place called {place}. Stumbled being the right word.",
                "Ich bin über einen Ort namens {place} gestolpert. Wörtlich.");
            T("location", 1, "I came upon a place known as {place}.", "Ich stieß auf einen Ort, den man {place} nennt.");
            T("location", 2,
                "I found {place}. It did not seem happy to see me either.",
                "Ich habe {place} gefunden. Der Ort schien sich auch nicht über mich zu freuen.");
            T("location", 3,
                "I uncovered {place}, hidden from lesser eyes.",
                "Ich entdeckte {place}, verborgen vor geringeren Augen.");
            T("location", 4, "Found: {place}.", "Gefunden: {place}.");
        }

        /// <summary>
        /// Registers gathering, building, crafting, cooking, eating, trading, taming and fishing
        /// lines. In several keys the terse tone uses a different placeholder from the other four.
        /// gather.mats tone 4 takes {matsn} instead of {mats*}, and craft and cook tone 4 take
        /// {itemsn} instead of {items}. Those values must be supplied as well whenever tone 4 is
        /// picked.
        /// </summary>
        private static void Work()
        {
            T("gather.trees", 0,
                "I felled {trees}. The forest will be telling stories about me.",
                "Ich habe {trees} gefällt. Der Wald wird sich Geschichten über mich erzählen.");
            T("gather.trees", 0,
                "{Trees} went down under my axe today. Sorry, trees.",
                "{Trees} sind heute unter meiner Axt gefallen. Tut mir leid, Bäume.");
            T("gather.trees", 1, "I felled {trees} and stacked the wood.", "Ich fällte {trees} und stapelte das Holz.");
            T("gather.trees", 2, "I cut down {trees}. They never did anything to me.",
                "Ich habe {trees} gefällt. Sie hatten mir nie etwas getan.");
            T("gather.trees", 3,
                "{Trees} fell before my axe like foes on the field.",
                "{Trees} fielen vor meiner Axt wie Feinde auf dem Feld.");
            // The English half uses {trees} mid-sentence and the German half uses {Trees} at its
            // start. A single pair can therefore need both spellings of one placeholder.
            T("gather.trees", 4, "Felled {trees}.", "{Trees} gefällt.");

            T("gather.rocks", 0,
                "I smashed {rocks} to pieces. The mountain is a bit smaller now, and so is my patience.",
                "Ich habe {rocks} zertrümmert. Der Berg ist jetzt etwas kleiner, meine Geduld auch.");
            T("gather.rocks", 1, "I broke {rocks} and took what was inside.", "Ich brach {rocks} auf und nahm mit, was darin steckte.");
            T("gather.rocks", 2,
                "{Rocks} broken. My arms ache, and the pick is blunt.",
                "{Rocks} zerschlagen. Meine Arme schmerzen, und die Hacke ist stumpf.");
            T("gather.rocks", 3,
                "Stone itself gave way: {rocks} burst beneath my pick.",
                "Selbst Stein wich vor mir: {rocks} barsten unter meiner Hacke.");
            T("gather.rocks", 4, "Mined {rocks}.", "{Rocks} abgebaut.");

            // gather.mats collects three tone 0 lines and two each for tones 1 to 3, because a
            // second batch for tones 0, 2 and 3 is appended further down. Tone 4 has one line.
            T("gather.mats", 0,
                "In my pack: {mats}. It clinks when I walk.",
                "In meinem Beutel: {mats}. Er klirrt beim Gehen.");
            T("gather.mats", 0,
                "Today's loot: {mats}. I am basically a very slow cart now.",
                "Beute des Tages: {mats}. Ich bin jetzt im Grunde ein sehr langsamer Karren.");
            T("gather.mats", 1, "I gathered what I could: {mats}.", "Ich sammelte, was ich konnte: {mats}.");
            T("gather.mats", 1, "A good haul: {mats}.", "Eine gute Ausbeute: {mats}.");
            T("gather.mats", 2,
                "Hauled around all day: {mats}. My back has given up.",
                "Den ganzen Tag geschleppt: {mats}. Mein Rücken hat aufgegeben.");
            T("gather.mats", 3,
                "The land yielded its riches to me: {mats}.",
                "Das Land gab mir seine Schätze: {mats}.");
            T("gather.mats", 0,
                "Collected: {mats}. My back has filed a complaint.",
                "Gesammelt: {mats}. Mein Rücken hat Beschwerde eingereicht.");
            T("gather.mats", 2,
                "Gathered: {mats}. It will all be gone again soon.",
                "Gesammelt: {mats}. Bald ist alles wieder weg.");
            T("gather.mats", 3,
                "I came home laden like a longship after a raid: {mats}.",
                "Ich kam heim, beladen wie ein Langschiff nach einem Raubzug: {mats}.");
            // This terse line is the only one in gather.mats that uses {matsn}.
            T("gather.mats", 4, "Gathered: {matsn}.", "Gesammelt: {matsn}.");

            T("gather.harvest", 0,
                "Harvest of the day: {crops}. Some of it even made it into the basket instead of my mouth.",
                "Ernte des Tages: {crops}. Ein Teil davon ist sogar im Korb gelandet statt in meinem Mund.");
            T("gather.harvest", 1, "I brought in the harvest: {crops}.", "Ich brachte die Ernte ein: {crops}.");
            T("gather.harvest", 2,
                "I picked what the land would give: {crops}. It never feels like enough.",
                "Ich habe gepflückt, was das Land hergab: {crops}. Es fühlt sich nie nach genug an.");
            T("gather.harvest", 3, "Freyr's gifts filled my hands: {crops}.", "Freyrs Gaben füllten meine Hände: {crops}.");
            T("gather.harvest", 4, "Harvested: {crops}.", "Geerntet: {crops}.");

            T("build.small", 0,
                "I built {what}. Nothing fell down, which I count as a triumph.",
                "Ich habe {what} gebaut. Nichts ist eingestürzt, das zähle ich als Triumph.");
            T("build.small", 1, "I built {what}.", "Ich baute {what}.");
            T("build.small", 1, "I spent some time with the hammer: {what}.",
                "Ich verbrachte etwas Zeit mit dem Hammer: {what}.");
            T("build.small", 2,
                "I built {what}. It will probably all fall apart anyway.",
                "Ich habe {what} gebaut. Wahrscheinlich fällt sowieso alles wieder auseinander.");
            T("build.small", 3, "With hammer and will I raised {what}.", "Mit Hammer und Willen errichtete ich {what}.");
            T("build.small", 0,
                "Hammer time: {what}. I hit my thumb only twice.",
                "Hammerzeit: {what}. Nur zweimal auf den Daumen.");
            T("build.small", 2,
                "I put up {what}. Somewhere to hide, at least.",
                "Ich habe {what} aufgestellt. Wenigstens ein Ort zum Verkriechen.");
            T("build.small", 4, "Built: {what}.", "Gebaut: {what}.");

            // build.big lines carry both {pieces} and {what}, except the tone 2 line, which has
            // only {Pieces}. Not every entry of a key uses every value the key can take. In the
            // tone 4 pair, the English has {pieces} mid-sentence while the German opens with
            // {Pieces}.
            T("build.big", 0,
                "A real building day: {pieces}, among them {what}. The hammer and I are practically married.",
                "Ein echter Bautag: {pieces}, darunter {what}. Der Hammer und ich sind praktisch verheiratet.");
            T("build.big", 0,
                "I hammered away until my thumb begged for mercy: {pieces} in all, mostly {what}.",
                "Ich habe gehämmert, bis mein Daumen um Gnade gefleht hat: {pieces} insgesamt, vor allem {what}.");
            T("build.big", 1,
                "A long day of building: {pieces} in all, mostly {what}.",
                "Ein langer Bautag: insgesamt {pieces}, vor allem {what}.");
            T("build.big", 2,
                "{Pieces} placed, one after another. My hands are raw.",
                "{Pieces} gesetzt, eins nach dem anderen. Meine Hände sind wund.");
            T("build.big", 3,
                "{Pieces} I raised in a single day, {what} among them, a work the gods will envy.",
                "{Pieces} errichtete ich an einem einzigen Tag, darunter {what}, ein Werk, um das mich die Götter beneiden werden.");
            T("build.big", 4, "Built {pieces}: {what}.", "{Pieces} gebaut: {what}.");

            // landmark has one line per tone, each with only {marks}.
            T("landmark", 0,
                "New in camp: {marks}. Very proud. Will show everyone.",
                "Neu im Lager: {marks}. Sehr stolz. Werde es allen zeigen.");
            T("landmark", 1, "New in the camp: {marks}.", "Neu im Lager: {marks}.");
            T("landmark", 2, "At least there is this now: {marks}.", "Immerhin steht jetzt das hier: {marks}.");
            T("landmark", 3, "By my hand there now stands: {marks}.", "Durch meine Hand steht nun: {marks}.");
            T("landmark", 4, "Set up: {marks}.", "Aufgestellt: {marks}.");

            T("craft", 0, "Workshop report: {items}. All fingers still attached.",
                "Werkstattbericht: {items}. Alle Finger noch dran.");
            T("craft", 0, "I made things! To be precise: {items}.", "Ich habe Dinge hergestellt! Genauer gesagt: {items}.");
            T("craft", 1, "I worked a while with my tools and made: {items}.",
                "Ich arbeitete eine Weile mit meinem Werkzeug und fertigte: {items}.");
            T("craft", 2, "I made a few things: {items}. None of it will save me.",
                "Ich habe ein paar Dinge gemacht: {items}. Nichts davon wird mich retten.");
            T("craft", 3, "My own hands made: {items}, fit for a warrior's hall.",
                "Meine eigenen Hände schufen: {items}, würdig einer Kriegerhalle.");
            T("craft", 4, "Crafted: {itemsn}.", "Hergestellt: {itemsn}.");

            // cook has one line per tone. As in craft, tones 0 to 3 use {items} and tone 4 uses
            // {itemsn}.
            T("cook", 0, "Cooked: {items}. Nobody died, so I am calling it cuisine.",
                "Gekocht: {items}. Niemand ist gestorben, also nenne ich es Kochkunst.");
            T("cook", 1, "At the fire I prepared: {items}.", "Am Feuer bereitete ich zu: {items}.");
            T("cook", 2, "I cooked: {items}. It all tastes of ash.", "Ich habe gekocht: {items}. Alles schmeckt nach Asche.");
            T("cook", 3, "A meal fit for Valhalla came from my fire: {items}.",
                "Ein Mahl, würdig Walhalls, kam aus meinem Feuer: {items}.");
            T("cook", 4, "Cooked: {itemsn}.", "Gekocht: {itemsn}.");

            T("eat", 0, "Eaten: {foods}. Possibly all at once.", "Gegessen: {foods}. Möglicherweise alles auf einmal.");
            T("eat", 1, "I ate well: {foods}.", "Ich aß gut: {foods}.");
            T("eat", 2, "I ate without hunger: {foods}.", "Ich habe ohne Hunger gegessen: {foods}.");
            T("eat", 3, "I feasted like a jarl: {foods}.", "Ich speiste wie ein Jarl: {foods}.");
            T("eat", 4, "Ate: {foods}.", "Gegessen: {foods}.");

            // The trader placeholder comes in several names: {Trader_nom} opening a sentence,
            // {trader_dat} in trade.buy tones 1, 3 and 4, and {trader_acc} in trade.sell tones 1
            // and 4. Each name is separate and must be supplied on its own.
            T("trade.buy", 0,
                "{Trader_nom} took my coins with a far too wide smile. In return I got: {items}.",
                "{Trader_nom} hat meine Münzen mit einem viel zu breiten Lächeln genommen. Dafür bekam ich: {items}.");
            T("trade.buy", 1, "I traded with {trader_dat} and bought: {items}.", "Ich handelte mit {trader_dat} und kaufte: {items}.");
            T("trade.buy", 2,
                "{Trader_nom} got my coins, and I got: {items}. I think I lost.",
                "{Trader_nom} hat meine Münzen bekommen, und ich bekam: {items}. Ich glaube, ich habe verloren.");
            T("trade.buy", 3,
                "Even heroes need wares. From {trader_dat} I acquired: {items}.",
                "Auch Helden brauchen Waren. Bei {trader_dat} erwarb ich: {items}.");
            T("trade.buy", 4, "Bought from {trader_dat}: {items}.", "Gekauft bei {trader_dat}: {items}.");

            T("trade.sell", 0,
                "{Trader_nom} bought some of my treasures: {items}. I am rich! Sort of.",
                "{Trader_nom} hat mir Schätze abgekauft: {items}. Ich bin reich! So ungefähr.");
            T("trade.sell", 1, "I sold to {trader_acc}: {items}.", "Ich verkaufte an {trader_acc}: {items}.");
            T("trade.sell", 2, "I sold off: {items}. The coins do not feel like much.",
                "Ich habe verkauft: {items}. Die Münzen fühlen sich nach wenig an.");
            T("trade.sell", 3, "{Trader_nom} paid well for my spoils: {items}.",
                "{Trader_nom} zahlte gut für meine Beute: {items}.");
            T("trade.sell", 4, "Sold to {trader_acc}: {items}.", "Verkauft an {trader_acc}: {items}.");

            // tame has one line per tone. The terse pair again splits the spelling: {beasts} in
            // the English, {Beasts} opening the German.
            T("tame", 0,
                "I tamed {beasts}. We are best friends now. This is not up for debate.",
                "Ich habe {beasts} gezähmt. Wir sind jetzt beste Freunde. Darüber wird nicht diskutiert.");
            T("tame", 1, "I tamed {beasts}. Patience paid off.", "Ich zähmte {beasts}. Die Geduld zahlte sich aus.");
            T("tame", 2, "I tamed {beasts}. At least something here likes me.",
                "Ich habe {beasts} gezähmt. Wenigstens irgendwer mag mich hier.");
            T("tame", 3, "Even wild beasts bow to me: I tamed {beasts}.", "Selbst wilde Tiere beugen sich mir: Ich zähmte {beasts}.");
            T("tame", 4, "Tamed {beasts}.", "{Beasts} gezähmt.");

            T("fish", 0, "I caught {fish}. The ones that got away were bigger, obviously.",
                "Ich habe {fish} gefangen. Die, die entkommen sind, waren natürlich größer.");
            T("fish", 1, "I went fishing and landed {fish}.", "Ich angelte und fing {fish}.");
            T("fish", 2, "I sat by the water and caught {fish}. The water did most of the talking.",
                "Ich habe am Wasser gesessen und {fish} gefangen. Das Wasser hat das meiste geredet.");
            T("fish", 3, "From Ægir's halls I pulled {fish}.", "Aus Ägirs Hallen zog ich {fish}.");
            T("fish", 4, "Caught {fish}.", "{Fish} gefangen.");
        }

        /// <summary>
        /// Registers kill, first-kill, raid and boss keys. The kill lines are split into kills.one,
        /// kills.few and kills.many. Only kills.many carries a count placeholder, {n} or {N}, next
        /// to {kills_nom}. Nothing here decides which of the three keys a given number of kills
        /// should use.
        /// </summary>
        private static void Fights()
        {
            // ---- fights, deaths, raids ----
            T("kills.one", 0, "I fought {kills} and won. Mostly by hitting it until it stopped.",
                "Ich habe gegen {kills} gekämpft und gewonnen. Hauptsächlich, indem ich draufgehauen habe, bis Ruhe war.");
            // kills.one mixes {kills} and {Kills_nom} within tone 0 and within tone 2, and tone 4
            // uses {kills_nom}. Both the plain value and the _nom value must be ready for this
            // key.
            T("kills.one", 0, "{Kills_nom} crossed my path and regretted it.",
                "{Kills_nom} ist mir in die Quere gekommen und hat es bereut.");
            T("kills.one", 1, "I slew {kills}; it was a hard fight.", "Ich erschlug {kills}; es war ein harter Kampf.");
            T("kills.one", 1, "I had to kill {kills}.", "Ich musste {kills} töten.");
            T("kills.one", 2, "I killed {kills}. It felt like nothing at all.", "Ich habe {kills} getötet. Es hat sich nach gar nichts angefühlt.");
            T("kills.one", 3, "{Kills_nom} dared to stand against me, and fell.",
                "{Kills_nom} wagte es, sich mir entgegenzustellen, und fiel.");
            T("kills.one", 0, "One fight today, against {kills}. I won, in case anyone was wondering.",
                "Ein Kampf heute, gegen {kills}. Ich habe gewonnen, falls sich das jemand fragt.");
            T("kills.one", 2, "{Kills_nom} came at me. Now it lies still.", "{Kills_nom} ging auf mich los. Jetzt rührt sich dort nichts mehr.");
            T("kills.one", 4, "Slain: {kills_nom}.", "Erschlagen: {kills_nom}.");

            // kills.few ends up with three tone 0 lines, two each for tones 1 to 3, and one for
            // tone 4, because a second batch for tones 0 and 2 is appended after the tone 3 lines.
            T("kills.few", 0, "{Kills_nom} got to know my weapon. In that order: surprised, annoyed, dead.",
                "{Kills_nom} haben meine Waffe kennengelernt. Der Reihe nach: überrascht, verärgert, tot.");
            T("kills.few", 0, "A busy day of hitting things: {kills_nom}.", "Ein arbeitsreicher Tag voller Hauerei: {kills_nom}.");
            T("kills.few", 1, "I fought several times today and killed {kills}.",
                "Ich kämpfte heute mehrmals und tötete {kills}.");
            T("kills.few", 1, "No quiet day: I killed {kills}.", "Kein ruhiger Tag: Ich tötete {kills}.");
            T("kills.few", 2, "I killed {kills}. More will come; they always do.",
                "Ich habe {kills} getötet. Es werden mehr kommen; es kommen immer mehr.");
            T("kills.few", 3, "My blade sang today, and {kills_nom} fell silent forever.",
                "Meine Klinge sang heute, und {kills_nom} verstummten für immer.");
            T("kills.few", 3, "{Kills_nom} fell by my hand. Let the skalds count them.",
                "{Kills_nom} fielen durch meine Hand. Sollen die Skalden sie zählen.");
            T("kills.few", 0, "Things that tried to eat me today and failed: {kills_nom}.",
                "Dinge, die mich heute fressen wollten und es nicht geschafft haben: {kills_nom}.");
            T("kills.few", 2, "I had to kill {kills}. There is always something that wants me dead.",
                "Ich musste {kills} töten. Irgendetwas will mich immer tot sehen.");
            T("kills.few", 4, "Slain: {kills_nom}.", "Erschlagen: {kills_nom}.");

            // {n} mid-sentence and {N} at a sentence start stand for the same count. Tone 4 puts
            // the names in parentheses after the number, so with {n} as 7 it reads "Slain: 7
            // (…).", with the {kills_nom} text inside the brackets.
            T("kills.many", 0,
                "Body count of the day: {n}. Among them {kills_nom}. I am starting to feel like the monster here.",
                "Strecke des Tages: {n}. Darunter {kills_nom}. Langsam fühle ich mich hier wie das Ungeheuer.");
            T("kills.many", 0, "{N} foes, among them {kills_nom}. My weapon needs a holiday.",
                "{N} Gegner, darunter {kills_nom}. Meine Waffe braucht Urlaub.");
            T("kills.many", 1, "A day of fighting: {n} foes fell, among them {kills_nom}.",
                "Ein Tag voller Kämpfe: {n} Gegner fielen, darunter {kills_nom}.");
            T("kills.many", 2,
                "{N} dead by my hand today, among them {kills_nom}. At some point I stopped counting.",
                "{N} Tote durch meine Hand heute, darunter {kills_nom}. Irgendwann habe ich aufgehört zu zählen.");
            T("kills.many", 3,
                "{N} foes I sent to Hel today, {kills_nom} among them, and my arm never tired.",
                "{N} Feinde schickte ich heute zu Hel, darunter {kills_nom}, und mein Arm wurde nicht müde.");
            T("kills.many", 4, "Slain: {n} ({kills_nom}).", "Erschlagen: {n} ({kills_nom}).");

            // firstkill uses {beasts} in tones 0 to 3 and {beasts_nom} only in tone 4.
            T("firstkill", 0,
                "First time ever I got the better of {beasts}. I am having that memory framed.",
                "Zum allerersten Mal habe ich {beasts} erledigt. Diese Erinnerung lasse ich mir einrahmen.");
            T("firstkill", 1, "For the first time I brought down {beasts}.", "Zum ersten Mal überhaupt erlegte ich {beasts}.");
            T("firstkill", 2,
                "My first time against {beasts}. It will not be the last, I fear.",
                "Zum ersten Mal gegen {beasts}. Es wird nicht das letzte Mal sein, fürchte ich.");
            T("firstkill", 3,
                "Something new for the sagas: for the first time I slew {beasts}.",
                "Neues für die Sagas: Zum ersten Mal erschlug ich {beasts}.");
            T("firstkill", 4, "First kill: {beasts_nom}.", "Erstmals erlegt: {beasts_nom}.");

            // Neither half puts punctuation after {msg}; the next sentence follows after a single
            // space. The value therefore stands as a sentence of its own between the two fixed
            // parts.
            T("raid.ok", 0,
                "Then the alarm: {msg} Everyone panicked, especially me. I survived anyway.",
                "Dann der Alarm: {msg} Alle sind in Panik geraten, ich besonders. Überlebt habe ich trotzdem.");
            T("raid.ok", 1, "An attack came: {msg} I held my ground until it was over.",
                "Ein Angriff kam: {msg} Ich hielt stand, bis es vorüber war.");
            T("raid.ok", 2, "They came: {msg} I survived. This time.", "Sie kamen: {msg} Ich habe überlebt. Diesmal.");
            T("raid.ok", 3,
                "The enemy came in force: {msg} They broke upon me like waves upon a rock.",
                "Der Feind kam mit aller Macht: {msg} Er brach an mir wie Wellen am Fels.");
            T("raid.ok", 4, "Raid: {msg} Survived.", "Überfall: {msg} Überlebt.");

            // raid.dead takes the same {msg} as raid.ok, with one line per tone. Only the fixed
            // text around the message differs between the two keys.
            T("raid.dead", 0, "An attack: {msg} It went about as well as you would think.",
                "Ein Angriff: {msg} Es lief ungefähr so gut, wie man denkt.");
            T("raid.dead", 1, "An attack came: {msg} It cost me dearly.", "Ein Angriff kam: {msg} Er kam mich teuer zu stehen.");
            T("raid.dead", 2, "They came: {msg} And they won.", "Sie kamen: {msg} Und sie haben gewonnen.");
            T("raid.dead", 3, "The enemy fell upon us: {msg} Even heroes bleed.",
                "Der Feind fiel über uns her: {msg} Auch Helden bluten.");
            T("raid.dead", 4, "Raid: {msg} Did not end well.", "Überfall: {msg} Ging schlecht aus.");

            // ---- bosses ----
            T("boss.solo", 0, "I defeated {boss}! Alone! Someone write a song about it, preferably a catchy one.",
                "Ich habe {boss} besiegt! Allein! Jemand sollte ein Lied darüber schreiben, am besten eins mit Ohrwurm.");
            // boss.solo has two lines each for tones 0, 1 and 3 and one each for tones 2 and 4.
            // Within tones 0, 1 and 3, one line uses {boss} inside the sentence and the other uses
            // a _nom form ({Boss_nom} or {boss_nom}).
            T("boss.solo", 0, "{Boss_nom} is no more. I may have screamed a little during the fight. Heroically.",
                "{Boss_nom} ist nicht mehr. Ich habe während des Kampfes vielleicht ein bisschen geschrien. Heldenhaft.");
            T("boss.solo", 1, "Today I fought {boss} and won. A great weight is off my shoulders.",
                "Heute kämpfte ich gegen {boss} und siegte. Eine große Last ist von mir genommen.");
            T("boss.solo", 1, "{Boss_nom} has fallen. The world feels a little safer tonight.",
                "{Boss_nom} ist gefallen. Die Welt fühlt sich heute Nacht ein wenig sicherer an.");
            T("boss.solo", 2, "I killed {boss}. I thought I would feel more.", "Ich habe {boss} getötet. Ich dachte, ich würde mehr dabei empfinden.");
            // {me} appears twice in this sentence, in both halves of the pair. It is the only boss
            // line that names the writer instead of saying "I".
            T("boss.solo", 3,
                "Hear it, all halls: {boss_nom} fell before {me}, and before {me} alone!",
                "Hört es, alle Hallen: {boss_nom} fiel vor {me}, und vor {me} allein!");
            T("boss.solo", 3,
                "Alone I fought {boss}, and only one of us walked away.",
                "Allein kämpfte ich gegen {boss}, und nur einer von uns ging davon.");
            T("boss.solo", 4, "Defeated {boss}, alone.", "{Boss} besiegt, allein.");

            // boss.group has one line per tone. Tone 0 lists companions through {withme}, while
            // tones 1 to 4 use {names}.
            T("boss.group", 0,
                "{withme} took down {boss}. I would love to say I did most of the work. I would love to.",
                "{withme} haben {boss} erledigt. Ich würde gern sagen, dass ich die meiste Arbeit gemacht habe. Würde ich gern.");
            T("boss.group", 1, "Together with {names} I defeated {boss}.", "Gemeinsam mit {names} besiegte ich {boss}.");
            T("boss.group", 2,
                "{Boss_nom} is dead. If I am honest, most of it came from {names}.",
                "{Boss_nom} ist tot. Ehrlich gesagt kam das meiste von {names}.");
            T("boss.group", 3,
                "Shoulder to shoulder with {names} I brought down {boss}. Valhalla itself will drink to us.",
                "Schulter an Schulter mit {names} brachte ich {boss} zu Fall. Walhall selbst wird auf uns anstoßen.");
            T("boss.group", 4, "Defeated {boss} with {names}.", "{Boss} mit {names} besiegt.");
        }

        /// <summary>
        /// death.comment has lines for tones 0 to 3 and none for tone 4, so Get("death.comment", 4)
        /// returns the empty list.
        /// </summary>
        private static void Deaths()
        {
            T("death.comment", 0, "My walk back to the grave tomorrow will be glorious.",
                "Der Weg zu meinem Grab wird glorreich.");
            T("death.comment", 0, "Odin probably laughed. I would have.", "Odin hat bestimmt gelacht. Ich hätte es.");
            T("death.comment", 0, "Note to self: do not do that again.", "Notiz an mich: Das nicht noch mal machen.");
            T("death.comment", 1, "I will have to be more careful.", "Ich muss vorsichtiger sein.");
            T("death.comment", 1, "A hard lesson.", "Eine harte Lehre.");
            T("death.comment", 2, "Of course. Why would today be any different?", "Natürlich. Warum sollte heute anders sein?");
            T("death.comment", 2, "Sometimes I wonder why I bother getting up.", "Manchmal frage ich mich, wozu ich überhaupt aufstehe.");
            T("death.comment", 3, "Death is but a door, and I walked back through it.",
                "Der Tod ist nur eine Tür, und ich ging durch sie zurück.");
            T("death.comment", 3, "Even the mighty fall; the mighty also rise.", "Auch die Mächtigen fallen; die Mächtigen stehen auch wieder auf.");
            // These keys append a cause name to death.comment and exist only at tone 0. The
            // suffixes are spelled exactly like case labels in the Death switch, and the
            // dictionary's default string comparison is case-sensitive, so a key built from any
            // other spelling misses. Any other cause, or any other tone, gets the empty list from
            // Get; for example, Get("death.comment.Burning", 0) returns Empty.
            T("death.comment.Tree", 0, "Of all the ways to go: a tree.", "Von allen Arten zu sterben: ein Baum.");
            T("death.comment.Fall", 0, "Gravity: one. Me: nil.", "Schwerkraft: eins. Ich: null.");
            T("death.comment.Drowning", 0, "So I cannot breathe water. Noted.", "Wasser atmen kann ich also nicht. Notiert.");
            T("death.comment.Self", 0, "Do not ask.", "Fragt nicht.");
            T("death.comment.EdgeOfWorld", 0, "So the world is flat after all. Good to know.",
                "Die Welt ist also doch eine Scheibe. Gut zu wissen.");

            // Tones 0 to 3 use {times}, and tone 3 uses it twice in one sentence. Tone 4 uses {n}
            // instead, so the count must be available under both names.
            T("death.many", 0, "I died {times} today. A personal record, probably.",
                "Ich bin heute {times} gestorben. Vermutlich ein persönlicher Rekord.");
            T("death.many", 1, "I died {times} today.", "Ich starb heute {times}.");
            T("death.many", 2, "{Times} dead today. I have lost track of my graves.",
                "Heute {times} gestorben. Ich habe den Überblick über meine Gräber verloren.");
            T("death.many", 3,
                "{Times} the Valkyries came for me today, and {times} I sent them away.",
                "{Times} kamen heute die Walküren für mich, und {times} schickte ich sie fort.");
            T("death.many", 4, "Deaths: {n}.", "Tode: {n}.");

            // Every tone of death.first ends in a colon and has no placeholder, so the text that
            // follows has to come from elsewhere. Tones 0, 1 and 3 are identical pairs; tone 2
            // differs only in its German wording.
            T("death.first", 0, "The first time:", "Beim ersten Mal:");
            T("death.first", 1, "The first time:", "Beim ersten Mal:");
            T("death.first", 2, "The first time:", "Das erste Mal:");
            T("death.first", 3, "The first time:", "Beim ersten Mal:");
            T("death.first", 4, "First:", "Zuerst:");
        }

        /// <summary>
        /// The way a death is described, by Valheim's own cause names. byPlayer marks an enemy hit that came
        /// from another player rather than from a creature.
        /// </summary>
        public static (string en, string enTerse, string dePerfect, string dePast, string deTerse)
            Death(string cause, bool byPlayer)
        {
            // Matches cause against exact, case-sensitive string labels, and a null or unlisted
            // cause falls to default. Each branch returns five strings in the same order: a full
            // English sentence, a short English label, a German sentence in the perfect tense, a
            // German sentence in the simple past, and a short German label.
            switch (cause)
            {
                case "EnemyHit":
                    // Only EnemyHit reads byPlayer. When the flag is false, the strings use
                    // {Killer_nom} and {killer_nom}, and the last label uses {killer_dat}. When it
                    // is true, they use plain {killer} and match the PlayerHit strings word for
                    // word, so EnemyHit with byPlayer true yields the same tuple as PlayerHit.
                    if (!byPlayer)
                        return ("{Killer_nom} cut me down.", "Killed by {killer_nom}.",
                            "{Killer_nom} hat mich erwischt.", "{Killer_nom} streckte mich nieder.", "Getötet von {killer_dat}.");
                    return ("{killer} killed me.", "Killed by {killer}.",
                        "{killer} hat mich erschlagen.", "{killer} erschlug mich.", "Getötet von {killer}.");
                // byPlayer is not consulted here, so both values of the flag give the same tuple.
                case "PlayerHit":
                    return ("{killer} killed me.", "Killed by {killer}.",
                        "{killer} hat mich erschlagen.", "{killer} erschlug mich.", "Getötet von {killer}.");
                case "Fall":
                    return ("I fell to my death.", "Fell.",
                        "Ich bin in den Tod gestürzt.", "Ich stürzte in den Tod.", "Abgestürzt.");
                case "Drowning":
                    return ("I drowned.", "Drowned.",
                        "Ich bin ertrunken.", "Ich ertrank.", "Ertrunken.");
                // Burning and Incinerator end in the same short German label, "Verbrannt.", so
                // that label alone cannot tell them apart. Their other four strings differ.
                case "Burning":
                    return ("I burned to death.", "Burned.",
                        "Ich bin verbrannt.", "Ich verbrannte.", "Verbrannt.");
                case "Freezing":
                    return ("I froze to death.", "Froze.",
                        "Ich bin erfroren.", "Ich erfror.", "Erfroren.");
                case "Poisoned":
                    return ("Poison finished me off.", "Poisoned.",
                        "Das Gift hat mich umgebracht.", "Gift raffte mich dahin.", "Vergiftet.");
                case "Water":
                    return ("The water took me.", "Taken by the water.",
                        "Das Wasser hat mich geholt.", "Das Wasser holte mich.", "Vom Wasser geholt.");
                case "Smoke":
                    return ("Smoke choked the life out of me.", "Choked on smoke.",
                        "Der Rauch hat mich erstickt.", "Rauch erstickte mich.", "Im Rauch erstickt.");
                case "EdgeOfWorld":
                    return ("I fell off the edge of the world.", "Fell off the edge of the world.",
                        "Ich bin vom Rand der Welt gefallen. Ja, wirklich.", "Ich fiel vom Rand der Welt.",
                        "Vom Weltrand gefallen.");
                case "Impact":
                    return ("Something hit me hard enough to end me.", "Crushed.",
                        "Mich hat etwas mit voller Wucht getroffen.", "Ein gewaltiger Aufprall tötete mich.",
                        "Erschlagen.");
                case "Cart":
                    return ("A cart ran me over.", "Run over by a cart.",
                        "Ein Karren hat mich überrollt.", "Ein Karren überrollte mich.", "Vom Karren überrollt.");
                case "Tree":
                    return ("A tree fell on me.", "Hit by a falling tree.",
                        "Ein Baum ist auf mich gefallen.", "Ein stürzender Baum erschlug mich.",
                        "Vom Baum erschlagen.");
                case "Self":
                    return ("I managed to kill myself. By accident.", "Killed myself.",
                        "Ich habe mich aus Versehen selbst erledigt.", "Durch eigene Hand starb ich, aus Versehen.",
                        "Selbst verschuldet.");
                case "Structural":
                    return ("A building came down on me.", "Buried by a collapse.",
                        "Ein Bau ist über mir eingestürzt.", "Ein Bau stürzte über mir ein.",
                        "Vom Einsturz begraben.");
                case "Turret":
                    return ("A ballista skewered me.", "Shot by a ballista.",
                        "Eine Balliste hat mich durchbohrt.", "Eine Balliste durchbohrte mich.",
                        "Von einer Balliste getroffen.");
                case "Boat":
                    return ("A ship crushed me.", "Crushed by a ship.",
                        "Ein Schiff hat mich zerquetscht.", "Ein Schiff zerquetschte mich.", "Vom Schiff zerquetscht.");
                case "Stalagtite":
                    return ("A falling stalactite hit me.", "Hit by a stalactite.",
                        "Ein Tropfstein ist auf mich gestürzt.", "Ein herabstürzender Tropfstein traf mich.",
                        "Vom Tropfstein getroffen.");
                case "Catapult":
                    return ("A catapult shot hit me.", "Hit by a catapult.",
                        "Ein Katapultgeschoss hat mich getroffen.", "Ein Katapultgeschoss traf mich.",
                        "Vom Katapult getroffen.");
                case "CinderFire":
                    return ("Cinder fire burned me alive.", "Burned by cinders.",
                        "Glutfeuer hat mich verbrannt.", "Glutfeuer verbrannte mich.", "Von Glut verbrannt.");
                case "AshlandsOcean":
                    return ("The boiling sea scalded me.", "Scalded by the sea.",
                        "Das kochende Meer hat mich verbrüht.", "Das kochende Meer verbrühte mich.",
                        "Vom Meer verbrüht.");
                case "AshlandsLava":
                    return ("The lava swallowed me.", "Died in lava.",
                        "Die Lava hat mich verschlungen.", "Die Lava verschlang mich.", "In Lava gestorben.");
                case "Incinerator":
                    return ("The incinerator got me.", "Incinerated.",
                        "Der Verbrenner hat mich erwischt.", "Der Verbrenner erfasste mich.", "Verbrannt.");
                case "DrawBridge":
                    return ("A drawbridge crushed me.", "Crushed by a drawbridge.",
                        "Eine Zugbrücke hat mich erschlagen.", "Eine Zugbrücke erschlug mich.",
                        "Von der Zugbrücke erschlagen.");
                // Reached for every cause not listed above, including null and any differently
                // cased spelling such as "fall". The method therefore always returns a complete
                // tuple, here with no placeholder in any of its strings.
                default:
                    return ("I died, and I am not quite sure how.", "Died.",
                        "Ich bin gestorben. Wie genau, weiß ich selbst nicht.",
                        "Ich starb, ohne recht zu wissen, wie.", "Gestorben.");
            }
        }

        /// <summary>
        /// Things the character achieved or learned: powers, achievements, skill levels, new items and treasure.
        /// </summary>
        private static void Milestones()
        {
            // power, ach, skill.one, skill.many, newitems and treasure all have entries in every
            // tone from 0 to 4. treasure has no placeholder at all, so its text can be used as
            // stored.
            T("power", 0, "I picked up the gift {power}. Like shopping, but with gods.",
                "Ich habe mir die Gabe {power} geholt. Wie Einkaufen, nur eben bei Göttern.");
            T("power", 1, "At the sacrificial stones I took up the power {power}.",
                "An den Opfersteinen nahm ich die Kraft {power} an.");
            T("power", 2,
                "I took the power {power}. Maybe it will help. Probably not.",
                "Ich habe die Kraft {power} angenommen. Vielleicht hilft sie. Wahrscheinlich nicht.");
            T("power", 3, "The power {power} now flows through my veins.",
                "Die Kraft {power} fließt nun durch meine Adern.");
            T("power", 4, "Power: {power}.", "Kraft: {power}.");
            T("ach", 0,
                "Achievement unlocked: {ach}. Somewhere a raven is applauding.",
                "Errungenschaft freigeschaltet: {ach}. Irgendwo applaudiert ein Rabe.");
            T("ach", 1, "A deed worth remembering: {ach}.", "Eine Tat, die man sich merken sollte: {ach}.");
            T("ach", 2, "Apparently I achieved something: {ach}. It does not feel like it.",
                "Offenbar habe ich etwas erreicht: {ach}. Es fühlt sich nicht so an.");
            T("ach", 3, "The gods marked my deed: {ach}.", "Die Götter haben meine Tat vermerkt: {ach}.");
            T("ach", 4, "Achievement: {ach}.", "Errungenschaft: {ach}.");
            // skill.one needs two values, {skill} and {level}, in every line. skill.many takes
            // only {skills}, with no separate level placeholder.
            T("skill.one", 0, "My skill {skill} reached level {level}. Practice makes slightly less terrible.",
                "Meine Fertigkeit {skill} hat Stufe {level} erreicht. Übung macht weniger schlecht.");
            T("skill.one", 1, "My skill {skill} has grown to level {level}.",
                "Meine Fertigkeit {skill} ist auf Stufe {level} gestiegen.");
            T("skill.one", 2, "{skill}: level {level}. At least something is going up.",
                "{skill}: Stufe {level}. Wenigstens geht irgendetwas aufwärts.");
            T("skill.one", 3, "My mastery grows: {skill}, level {level}, and rising.",
                "Meine Meisterschaft wächst: {skill}, Stufe {level}, und weiter.");
            T("skill.one", 4, "{skill}: level {level}.", "{skill}: Stufe {level}.");
            T("skill.many", 0,
                "I got better at things! {skills}. Next stop: greatness. Or lunch.",
                "Ich bin besser geworden! {skills}. Nächster Halt: Größe. Oder Mittagessen.");
            T("skill.many", 1, "My skills grew: {skills}.", "Meine Fertigkeiten wuchsen: {skills}.");
            T("skill.many", 2, "Some progress, I suppose: {skills}.", "Ein paar Fortschritte, immerhin: {skills}.");
            T("skill.many", 3, "My strength grows with every deed: {skills}.",
                "Mit jeder Tat wächst meine Stärke: {skills}.");
            T("skill.many", 4, "Skills: {skills}.", "Fertigkeiten: {skills}.");
            // newitems has two lines each for tones 0 and 1 and one for each of tones 2 to 4, all
            // with {items} as the only placeholder.
            T("newitems", 0,
                "Things I had never seen before: {items}. I licked one of them. Do not ask which.",
                "Dinge, die ich nie zuvor gesehen habe: {items}. An einem davon habe ich geleckt. Fragt nicht, an welchem.");
            T("newitems", 0, "New treasures for my collection: {items}. My pockets are getting crowded.",
                "Neue Schätze für meine Sammlung: {items}. In meinen Taschen wird es eng.");
            T("newitems", 1, "New finds: {items}.", "Neue Funde: {items}.");
            T("newitems", 1, "I found things I did not know yet: {items}.",
                "Ich fand Dinge, die ich noch nicht kannte: {items}.");
            T("newitems", 2, "New things: {items}. More to carry.", "Neue Dinge: {items}. Noch mehr zu schleppen.");
            T("newitems", 3, "Treasures never seen before came into my hands: {items}.",
                "Nie gesehene Schätze fielen mir in die Hände: {items}.");
            T("newitems", 4, "First found: {items}.", "Erstmals gefunden: {items}.");
            T("treasure", 0,
                "I dug up treasure! Actual treasure! I may have danced a little.",
                "Ich habe einen Schatz gefunden! Einen echten! Vielleicht habe ich ein bisschen getanzt.");
            T("treasure", 1, "I found a hidden treasure.", "Ich fand einen verborgenen Schatz.");
            T("treasure", 2, "I found treasure. Gold does not keep you warm.",
                "Ich habe einen Schatz gefunden. Gold wärmt nicht.");
            T("treasure", 3, "Fortune favours the bold: I claimed a hidden hoard.",
                "Das Glück ist mit den Kühnen: Ich nahm einen verborgenen Hort an mich.");
            T("treasure", 4, "Treasure found.", "Schatz gefunden.");
        }

        /// <summary>
        /// close.boss, close.died and close.slept have one line for each of tones 0 to 3 and none
        /// at tone 4. close.day also has nothing at tone 4, so Has("close.day", 4) is false. quiet
        /// is the only closing key with all five tones.
        /// </summary>
        private static void Closings()
        {
            // The last line written on a day, keyed by what ended it, and the quiet-day lines.
            T("close.boss", 0, "Tonight I drink. Tomorrow I drink some more.",
                "Heute Abend wird getrunken. Morgen auch.");
            T("close.boss", 1, "Tonight I rest, knowing a great foe is gone.",
                "Heute Nacht ruhe ich in dem Wissen, dass ein großer Feind gefallen ist.");
            T("close.boss", 2, "A great victory, they say. I am just tired.",
                "Ein großer Sieg, sagen sie. Ich bin nur müde.");
            T("close.boss", 3, "Tonight the mead flows, and the skalds have their song.",
                "Heute Nacht fließt der Met, und die Skalden haben ihr Lied.");
            T("close.died", 0, "Tomorrow can only be better. Surely.", "Morgen kann es nur besser werden. Bestimmt.");
            T("close.died", 1, "I will rest and try again tomorrow.", "Ich werde ruhen und es morgen erneut versuchen.");
            T("close.died", 2, "I do not want to think about tomorrow.", "Ich will nicht an morgen denken.");
            T("close.died", 3, "I fell, yes. But no saga ends with a fall.",
                "Ich fiel, ja. Doch keine Saga endet mit einem Sturz.");
            T("close.slept", 0, "And now: bed. Glorious, glorious bed.", "Und jetzt: Bett. Herrliches, herrliches Bett.");
            T("close.slept", 1, "I ended the day in bed, tired but content.",
                "Ich beendete den Tag im Bett, müde, aber zufrieden.");
            T("close.slept", 2, "I lay down, but sleep came late.", "Ich habe mich hingelegt, aber der Schlaf kam spät.");
            T("close.slept", 3, "Only for the night did I lay down my weapons. Tomorrow, more glory.",
                "Nur für die Nacht legte ich die Waffen nieder. Morgen wartet neuer Ruhm.");
            // close.day gets three lines each for tones 0, 1 and 2 and two for tone 3, because a
            // second round of lines is appended after the first. {me} appears only in the first
            // tone 3 line.
            T("close.day", 0, "All in all, not bad for someone who is technically dead.",
                "Alles in allem nicht schlecht für jemanden, der eigentlich schon tot ist.");
            T("close.day", 0,
                "That is it. I am going to sit by the fire and pretend all of this was the plan.",
                "Das war's. Ich setze mich ans Feuer und tue so, als wäre das alles geplant gewesen.");
            T("close.day", 1, "A day's work done. Tomorrow brings its own.", "Das Tagwerk ist getan. Der morgige Tag bringt sein eigenes.");
            T("close.day", 1, "Enough for today.", "Genug für heute.");
            T("close.day", 2, "Another day survived. That has to count for something.",
                "Wieder einen Tag überlebt. Das muss doch etwas zählen.");
            T("close.day", 2, "Tomorrow will probably be much the same.", "Morgen wird es wohl ähnlich.");
            T("close.day", 0, "Off to bed, or at least to something bed-shaped.", "Ab ins Bett, oder wenigstens in etwas Bettähnliches.");
            T("close.day", 1, "I will see what tomorrow brings.", "Ich werde sehen, was der morgige Tag bringt.");
            T("close.day", 2, "The night is coming. It always does.", "Die Nacht kommt. Sie kommt immer.");
            T("close.day", 3, "So ends another day in the saga of {me}.", "So endet ein weiterer Tag in der Saga von {me}.");
            T("close.day", 3, "The day is won. The night belongs to the mead.", "Der Tag ist gewonnen. Die Nacht gehört dem Met.");

            // No quiet line carries a placeholder, so any of them can be used as stored. Tones 0
            // and 1 have two lines each, and tones 2 to 4 have one each.
            T("quiet", 0, "Nothing happened today. I checked twice.", "Heute ist nichts passiert. Ich habe zweimal nachgesehen.");
            T("quiet", 0, "A quiet day. I talked to a rock for a while. Good listener.",
                "Ein ruhiger Tag. Ich habe mich eine Weile mit einem Stein unterhalten. Guter Zuhörer.");
            T("quiet", 1, "A quiet day; little worth writing down.", "Ein ruhiger Tag; kaum etwas, das sich aufzuschreiben lohnt.");
            T("quiet", 1, "Nothing of note happened today. Sometimes that is a gift.",
                "Heute geschah nichts Bemerkenswertes. Manchmal ist das ein Geschenk.");
            T("quiet", 2,
                "Nothing happened. Nothing ever happens. And yet I am exhausted.",
                "Nichts ist passiert. Es passiert nie etwas. Und trotzdem bin ich erschöpft.");
            T("quiet", 3,
                "Even heroes have quiet days. The storm is gathering its strength.",
                "Auch Helden haben ruhige Tage. Der Sturm sammelt seine Kraft.");
            T("quiet", 4, "Nothing to report.", "Nichts zu berichten.");
        }
    }
}
