// Stand-in for the game's web server: the MO/DataBase/*.php answers and the state they keep in
// memory (accounts, owned songs with their best results, favourites, finished study pieces,
// play counts), plus the test-only hooks for purchases and coupons.
namespace MO.Server
{
    public partial class GameServer
    {
        class Account
        {
            public string Id, Pw, Key, Name, Logo, Device;
            public int FreePassCount, Ruby;
        }

        // One account's data for one instrument.
        class Book
        {
            public Dictionary<string, int[][]> Songs = new Dictionary<string, int[][]>(); // id -> score, grade, combo, rate (11 each)
            public string Favorites;
            public List<string> Finished = new List<string>();
        }

        record Coupon(int Instrument, int Day, int Overlap, string From, string To);

        static readonly string[] Kinds = { "score", "grade", "combo", "rate" };

        readonly List<Account> accounts = new List<Account>();
        readonly Dictionary<string, Book> books = new Dictionary<string, Book>();   // "<instrument>/<accountkey>"
        readonly Dictionary<string, int> playCounts = new Dictionary<string, int>();
        readonly HashSet<string> purchases = new HashSet<string>();                // "<instrument>/<accountkey>"
        readonly Dictionary<string, Coupon> coupons = new Dictionary<string, Coupon>();

        public void RecordPurchase(string accountKey, string instrument)
        {
            lock (gate) purchases.Add(instrument + "/" + accountKey);
        }

        public void AddCoupon(string coupon, int instrument, int day, int overlap, string from, string to)
        {
            lock (gate) coupons[coupon] = new Coupon(instrument, day, overlap, from, to);
        }

        public int PlayCount(string musicId)
        {
            lock (gate) return playCounts.GetValueOrDefault(musicId);
        }

        static string Lines(IEnumerable<string> lines) => string.Join("\n", lines) + "\n";
        static string Lines(params string[] lines) => Lines((IEnumerable<string>)lines);

        Book GetBook(string instrument, string key, bool create)
        {
            string k = instrument + "/" + key;
            if (!books.TryGetValue(k, out Book book) && create) books[k] = book = new Book();
            return book;
        }

        static int Int(Dictionary<string, string> form, string name) =>
            int.TryParse(form.GetValueOrDefault(name), out int v) ? v : 0;

        // name is the path under MO/DataBase/ without ".php"; null means not found.
        string Answer(string name, Dictionary<string, string> form)
        {
            string Get(string field) => form.GetValueOrDefault(field, "");
            string key = Get("accountkey");
            Account acc = key.Length == 0 ? null : accounts.Find(a => a.Key == key);
            string inst = name.StartsWith("Drum/") ? "drum" : name.StartsWith("Piano/") ? "piano"
                : Get("instrument") == "drum" ? "drum" : "piano";
            Book book = GetBook(inst, key, false);

            switch (name)
            {
                case "moIni":
                    return Ini.TryGetValue(Get("instrument"), out string[] ini) ? Lines(ini) : Lines("success", "Ini fail");

                case "Piano/pianoLanguage":
                case "Drum/drumLanguage":
                {
                    string[] text = DbLines("lang_" + Get("type") + ".txt");
                    return text == null ? Lines("success", "no language") : Lines(new[] { "success", "Succesfully language!" }.Concat(text));
                }

                case "Piano/moTip":
                {
                    string[] tips = DbLines("tips_" + Get("type") + ".txt");
                    return tips == null ? "success|Tip fail" : "success|Succesfully Tip!|" + string.Concat(tips.Select(t => t + "="));
                }

                case "login":
                {
                    Account a = accounts.Find(x => x.Id == Get("id"));
                    if (a == null) return "success|member";
                    if (a.Pw != Get("pw")) return "success|password";
                    a.Device = Get("device");
                    return "success|Correct Login!|" + a.Key;
                }

                case "autoLogin":
                case "deviceChk":
                    if (acc == null) return "success|no account";
                    if (!string.IsNullOrEmpty(acc.Device) && acc.Device != Get("device")) return "success|device fail";
                    acc.Device = Get("device");
                    return name == "autoLogin" ? "success|Correct Login!" : "success|Confirm Device!";

                case "membership":
                    if (accounts.Exists(x => x.Id == Get("id"))) return "success|member";
                    if (accounts.Exists(x => x.Name == Get("username"))) return "success|nickname";
                    accounts.Add(new Account { Id = Get("id"), Pw = Get("pw"), Key = key, Name = Get("username"), Logo = Get("logo") });
                    return "success|Succesfully Created User!";

                case "logout":
                    if (acc == null) return "success|no account";
                    acc.Device = null;
                    return "success|Succesfully Logout!";

                case "AccountInApp":
                    if (acc == null || !purchases.Remove(inst + "/" + key)) return "success|Error : InApp";
                    acc.FreePassCount += Int(form, "day") * 1440;
                    return "success|Succesfully AccountInApp Update!|" + acc.FreePassCount;

                case "AccountCoupon":
                {
                    if (!coupons.TryGetValue(Get("coupon"), out Coupon c) || c.Instrument.ToString() != Get("instrument"))
                        return "success|no Coupon";
                    return $"success|Succesfully Coupon!|{c.Day}|{c.Overlap}|{c.From}|{c.To}";
                }

                case "AccountCouponUpdate":
                {
                    if (acc == null) return "success|no account";
                    if (!coupons.TryGetValue(Get("coupon"), out Coupon c) || c.Instrument != (inst == "piano" ? 0 : 1))
                        return "success|Error : Coupon";
                    acc.FreePassCount += c.Day * 1440;
                    return "success|Succesfully AccountCoupon Update!|" + acc.FreePassCount;
                }

                case "favorites":
                    if (acc == null) return "success|no favorites";
                    if (Get("favorites").Length == 0) return "success|favorites fail";
                    GetBook(inst, key, true).Favorites = Get("favorites");
                    return "success|Success favorites!";

                case "favoritesRead":
                    return book?.Favorites == null ? "success|no Favorite" : "success|Succesfully Favorite!|" + book.Favorites;

                case "favoritesSave":
                    GetBook(inst, key, true).Favorites = Get("favorites");
                    return "success|Succesfully FavoritesSave!";

                // Finished study pieces (type=2).
                case "Piano/pianoFavoriteRead":
                case "Drum/drumFavoriteRead":
                    if (book == null || book.Finished.Count == 0) return "success|no Favorite";
                    return "success|Succesfully Favorite!|" + string.Concat(book.Finished.Select(id => id + "|"));

                case "Piano/pianoFavoriteAdd":
                case "Drum/drumFavoriteAdd":
                {
                    Book b = GetBook(inst, key, true);
                    if (!b.Finished.Contains(Get("musicid"))) b.Finished.Add(Get("musicid"));
                    return "success|Succesfully FavoritesAdd!";
                }

                case "Piano/pianoMusicChordRead":
                case "Drum/drumMusicRead":
                    return Lines(new[] { "success", "Succesfully Music List!" }.Concat(MusicRows(inst).Select(r => string.Join("|", r))));

                case "Piano/pianoAccountMusicChordRead":
                case "Drum/drumAccountMusicRead":
                    if (acc == null || book == null || book.Songs.Count == 0) return Lines("success", "no AccountMusic");
                    return Lines(new[] { "success", "Succesfully AccountMusic!" }
                        .Concat(book.Songs.Select(s => s.Key + "|" + string.Join("|", s.Value.SelectMany(v => v)))));

                case "Piano/pianoAccountMusicBasicAdd":
                case "Drum/drumAccountMusicBasicAdd":
                {
                    if (acc == null) return Lines("success", "no account");
                    string p = inst == "piano" ? "P" : "D";
                    string[] basic = { p + "0000", p + "0001" };
                    Book b = GetBook(inst, key, true);
                    if (basic.All(b.Songs.ContainsKey)) return Lines("success", "AccountMusicBasic Chk!");
                    foreach (string id in basic) b.Songs.TryAdd(id, NewResults());
                    return Lines("success", "Succesfully Created AccountMusicBasicList!");
                }

                case "Piano/pianoAccountMusicAdd":
                case "Drum/drumAccountMusicAdd":
                {
                    if (acc == null) return Lines("success", "no account");
                    string[] row = MusicRows(inst).FirstOrDefault(r => r[0] == Get("musicid"));
                    if (row == null) return Lines("success", "no Music");
                    Book b = GetBook(inst, key, true);
                    if (b.Songs.ContainsKey(row[0])) return Lines("success", "AccountMusic Chk!");
                    int price = int.Parse(row[17]);
                    if (acc.Ruby < price) return Lines("success", "no Ruby");
                    acc.Ruby -= price;
                    b.Songs[row[0]] = NewResults();
                    return Lines("success", "Succesfully Created AccountMusicList!");
                }

                // Fields are named <kind>_<noteDifficulty>, e.g. score_3 is the score at difficulty 3.
                case "Piano/pianoAccountMusicUpdate":
                case "Drum/drumAccountMusicUpdate":
                case "Piano/pianoAccountMusicResultAdd":
                case "Drum/drumAccountMusicResultAdd":
                {
                    if (acc == null || book == null || !book.Songs.TryGetValue(Get("musicid"), out int[][] results))
                        return Lines("success", "no accountMusic");
                    for (int k = 0; k < Kinds.Length; k++)
                    {
                        string field = Get(Kinds[k] + "Field");
                        if (int.TryParse(field.Substring(field.LastIndexOf('_') + 1), out int d) && d >= 1 && d <= 11)
                            results[k][d - 1] = Int(form, Kinds[k]);
                    }
                    return Lines("success", name.EndsWith("Update") ? "Succesfully AccountMusic Update!" : "Succesfully Created AccountMusicResultAddList!");
                }

                case "Piano/pianoMusicResultCount":
                case "Drum/drumMusicResultCount":
                    playCounts[Get("musicid")] = playCounts.GetValueOrDefault(Get("musicid")) + 1;
                    return Lines("success");

                case "moShopItem":
                case "moShopItemDrum":
                    return Lines(new[] { "success", "Succesfully Shop Item!" }
                        .Concat(DbLines(name == "moShopItem" ? "shop_piano.txt" : "shop_drum.txt") ?? Array.Empty<string>()));
            }
            return null;
        }

        static int[][] NewResults() => Kinds.Select(_ => new int[11]).ToArray();
    }
}
