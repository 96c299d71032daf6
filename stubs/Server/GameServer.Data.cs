// Stand-in for the game's web server: the data folder. data/db holds the server's tables
// (init lines, song lists, shop items, language texts, tips); data/MO is served as is; the
// repetitive bundle contents (language packs, song, study, lesson and pre-listening bundles) are built
// in memory at start from data/templates and the song lists, and served as if they were files.
namespace MO.Server
{
    public partial class GameServer
    {
        // moIni.php answer lines per instrument ("piano", "drum"), from data/db/ini_<instrument>.txt.
        // Line indexes: 2 scene_ver, 3 language_ver, 4 update_ver, 5 study versions, 6 system,
        // 7 wipe prefs and cache (1), 8 notice count, 9 tutorial, 10 urgent, 11 data_type,
        // 12 sprite_type, 13 ticket, 14 lessonAvailableNo, 15 homePage.
        public Dictionary<string, string[]> Ini { get; } = new Dictionary<string, string[]>();
        public const int IniUpdateVer = 4, IniWipe = 7, IniNotices = 8, IniTutorial = 9, IniUrgent = 10;

        public void SetIni(string instrument, int line, string value)
        {
            lock (gate) Ini[instrument][line] = value;
        }

        static readonly string[] Instruments = { "piano", "drum" };
        static readonly string[] PianoDiffs = { "el", "er", "e", "n", "h", "o", "c_el", "c_er", "c_e", "c_n", "c_h" };
        static readonly string[] DrumDiffs = { "e", "n", "h", "o" };
        static readonly string[] LanguageImages =
        {
            "Logo_S", "Voice_On", "Voice_Off", "Metronome_On", "Metronome_Off", "ALBUM",
            "Difficulty_Easy_L_On", "Difficulty_Easy_R_On", "Difficulty_Easy_On", "Difficulty_Normal_On",
            "Difficulty_Hard_On", "Difficulty_Original_On", "Difficulty_Easy_L_Chord_On", "Difficulty_Easy_R_Chord_On",
            "Difficulty_Easy_Chord_On", "Difficulty_Normal_Chord_On", "Difficulty_Hard_Chord_On",
            "Result_Lesson", "Result_Thompson", "Result_Beyer", "Result_Czerny", "Result_DrumClass",
        };
        // Study bundles and the pieces they hold; RM.BtnGameNext names the next piece "P" or "D" and
        // the next number.
        static readonly (string instrument, string name, string[] ids)[] StudyBundles =
        {
            ("piano", "thompson1", new[] { "P1", "P2", "P3" }),
            ("drum", "drumclass1", new[] { "D1", "D2", "D3" }),
        };

        readonly Dictionary<string, byte[]> generated = new Dictionary<string, byte[]>();

        static string Cap(string instrument) => instrument == "piano" ? "Piano" : "Drum";

        string DbFile(string name) => Path.Combine(dataDir, "db", name);

        // Non-empty lines of a data/db file, or null when it does not exist.
        string[] DbLines(string name)
        {
            string path = DbFile(name);
            return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToArray() : null;
        }

        string[][] MusicRows(string instrument) =>
            (DbLines("music_" + instrument + ".txt") ?? Array.Empty<string>()).Select(l => l.Split('|')).ToArray();

        void LoadIni()
        {
            foreach (string inst in Instruments)
                Ini[inst] = File.ReadAllLines(DbFile("ini_" + inst + ".txt")).Where(l => l.Length > 0).ToArray();
        }

        void Generate()
        {
            byte[] png = File.ReadAllBytes(Path.Combine(dataDir, "templates", "blank.png"));
            byte[] lyrics = File.ReadAllBytes(Path.Combine(dataDir, "templates", "lyrics.txt"));
            byte[] empty = Array.Empty<byte>();
            IEnumerable<string> languages = Directory.GetFiles(Path.Combine(dataDir, "db"), "lang_*.txt")
                .Select(f => Path.GetFileNameWithoutExtension(f).Substring(5));

            foreach (string inst in Instruments)
            {
                foreach (string lang in languages)
                {
                    string pack = $"MO/Language/{Cap(inst)}/language_pack_{inst}_{lang}_1.p/";
                    foreach (string image in LanguageImages)
                        generated[$"{pack}LanguageImage_{lang}/{image}.png"] = png;
                    generated[$"{pack}LanguageFont_{lang}.ttf"] = empty;
                }

                byte[] notes = File.ReadAllBytes(Path.Combine(dataDir, "templates", "notes_" + inst + ".txt"));
                foreach (string[] row in MusicRows(inst))
                {
                    string id = row[0];
                    AddSong($"MO/MusicData/{Cap(inst)}/{id.ToLower()}.{inst}.p/", id, inst, notes, lyrics, png);
                    generated[$"MO/PreListening/{Cap(inst)}/{id.ToLower()}.pre.p/{id}_p.ogg"] = empty;
                }
                foreach (var study in StudyBundles.Where(s => s.instrument == inst))
                    foreach (string id in study.ids)
                        AddSong($"MO/MusicData/{Cap(inst)}/Study/{study.name}.{inst}.p/", id, inst, notes, lyrics, png);
                // Lesson pieces, one bundle each, a few a language, numbered as RM.BtnGameNext counts them.
                foreach (string lang in languages)
                    for (int n = 1; n <= 3; n++)
                    {
                        string id = "L" + lang.ToUpper() + n.ToString("000");
                        AddSong($"MO/MusicData/{Cap(inst)}/Lesson/{id.ToLower()}.{inst}.p/", id, inst, notes, lyrics, png);
                    }
            }
        }

        // A song's entries: sound, voice, one note file and one sheet image a difficulty, lyrics.
        void AddSong(string bundle, string id, string instrument, byte[] notes, byte[] lyrics, byte[] png)
        {
            generated[bundle + id + ".ogg"] = Array.Empty<byte>();
            generated[bundle + id + "_v.ogg"] = Array.Empty<byte>();
            generated[bundle + id + "_ml.txt"] = lyrics;
            foreach (string d in instrument == "piano" ? PianoDiffs : DrumDiffs)
            {
                generated[$"{bundle}{id}_{d}.txt"] = notes;
                generated[$"{bundle}{id.ToLower()}_{d}/{id}_{d}_1.png"] = png;
            }
        }
    }
}
