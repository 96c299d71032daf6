/*
 * Wraps calls to the server's PHP endpoints as Unity coroutines and keeps the PlayerPrefs cache in
 * step with them. Each request method builds its address in the shared url builder from GM.Ins.url
 * and posts a WWWForm. It then splits the reply on '|' for account calls or on '\n' for list
 * calls. The first part must contain "success", and the second part picks a short result code for
 * the callback. GM.Ins.app selects piano or drum for both endpoint paths and instrument fields.
 * Login stores the account key that most later calls read back, and the list readers fill GM.Ins
 * collections that the JSON save and load methods persist per instrument.
 */
using System.Text;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;
using System;

namespace MO
{
    /// <summary>
    /// Keeps no state of its own except the url builder; everything else lives in GM.Ins and
    /// PlayerPrefs. The IE methods return IEnumerator and yield on SendWebRequest, so they only do
    /// work when driven as coroutines.
    /// </summary>
    public class DB
    {
        #region Method - Login
        /// <summary>
        /// Shared by every request method. Each method clears it, fills it and calls ToString for
        /// the post before its first yield. Coroutines only interleave at yields on Unity's main
        /// thread, so two requests in flight never mix their addresses.
        /// </summary>
        StringBuilder url = new StringBuilder();

        /// <summary>
        /// Posts the id and plain password together with the instrument and device id. It maps the
        /// reply to a code: e4 for a network or HTTP failure, e0 or p0 for the two rejection
        /// messages, Success after storing the account, e2 for an unknown message, and e3 when the
        /// reply cannot be read.
        /// </summary>
        public IEnumerator IEServerMOLogin(string id, string pw, UnityAction<string> action)
        {
            // Clearing is required because the builder still holds the previous request's address.
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);
            url.Append("MO/DataBase/login.php");

            WWWForm form = new WWWForm();

            form.AddField("id", id);
            form.AddField("pw", pw);
            // Instrument is sent as text here; true in GM.Ins.app means "piano", anything else
            // means "drum".
            form.AddField("instrument", GM.Ins.app ? "piano" : "drum");
            // The device identifier lets the server tie the login to this device, which the
            // auto-login and device-check calls later compare against.
            form.AddField("device", SystemInfo.deviceUniqueIdentifier);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                // With chunked transfer off, the form body is sent with a fixed Content-Length
                // instead of chunked encoding.
                www.chunkedTransfer = false;
                // Execution resumes here only after the request has finished or failed.
                yield return www.SendWebRequest();

                // A transport failure or an HTTP error status skips parsing entirely.
                if (www.isNetworkError || www.isHttpError)
                {
                    action("e4");
                }
                else
                {
                    try
                    {
                        // For a reply "success|Correct Login!|K123", words becomes ["success",
                        // "Correct Login!", "K123"]. A reply without '|' gives a single element,
                        // so the words[1] read below throws and ends in e3.
                        string[] words = www.downloadHandler.text.Split('|');

                        // When the first part lacks "success", no branch runs and the callback is
                        // not invoked at all.
                        if (words[0].Contains("success"))
                        {
                            // The Contains checks run in order and the first match wins, so a
                            // message holding several of these phrases is decided by the earliest
                            // check.
                            if (words[1].Contains("member"))
                            {
                                action("e0");
                            }
                            else if (words[1].Contains("password"))
                            {
                                action("p0");
                            }
                            else if (words[1].Contains("Correct Login!"))
                            {
                                #region AccountKey
                                // Trim removes surrounding whitespace or line breaks from the key,
                                // which the later calls send back as accountkey.
                                PlayerPrefs.SetString("ACCOUNT_Key", words[2].Trim());
                                PlayerPrefs.SetString("ACCOUNT_ID", id);
                                // Stores a digest rather than the password. For id "user1" and pw
                                // "abc" the hashed text is "user1|abc", and the 32-byte SHA-256
                                // result is saved as Base64.
                                PlayerPrefs.SetString("ACCOUNT_PW", Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(id + "|" + pw))));
                                // Remembers which instrument this login was made for, using the
                                // same piano or drum rule as the form field.
                                PlayerPrefs.SetString("ACCOUNT_Instrument", GM.Ins.app ? "piano" : "drum");
                                #endregion

                                // The callback runs only after all four PlayerPrefs entries are
                                // written, so the handler can already read them.
                                action("Success");
                            }
                            else if (words[1].Contains("Error : Updatelast logintime"))
                            {
                                action("Error Update logintime");
                            }
                            else if (words[1].Contains("Error : Confirm Last Login Time"))
                            {
                                action("Error Confirm Last");
                            }
                            else if (words[1].Contains("Error : Confirm Login Count"))
                            {
                                action("Error Confirm Count");
                            }
                            else
                            {
                                action("e2");
                            }
                        }
                    }
                    catch
                    {
                        // Besides malformed replies, any exception thrown by the callback inside
                        // the try also ends here, and the callback is then invoked a second time
                        // with e3.
                        action("e3");
                    }
                }
            }
        }

        /// <summary>
        /// Logs in again with the stored account key instead of an id and password. If no key was
        /// ever stored, PlayerPrefs.GetString returns an empty string, and that empty value is
        /// posted. Unlike the login call, a network failure reports e5, and a successful reply does
        /// not rewrite PlayerPrefs.
        /// </summary>
        public IEnumerator IEServerMOAutoLogin(UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);
            url.Append("MO/DataBase/autoLogin.php");

            WWWForm form = new WWWForm();

            // The key comes from the ACCOUNT_Key entry written by a successful login.
            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            form.AddField("instrument", GM.Ins.app ? "piano" : "drum");
            form.AddField("device", SystemInfo.deviceUniqueIdentifier);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("e5");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('|');

                        if (words[0].Contains("success"))
                        {
                            // Codes match the login call where the messages overlap: e0 for an
                            // unknown account, e2 for an unrecognised message, e3 for an
                            // unreadable reply.
                            if (words[1].Contains("no account"))
                            {
                                action("e0");
                            }
                            else if (words[1].Contains("Correct Login!"))
                            {
                                action("Success");
                            }
                            else if (words[1].Contains("device fail"))
                            {
                                action("Device fail");
                            }
                            else if (words[1].Contains("Error : Confirm Last Login Time"))
                            {
                                action("Error Confirm Last");
                            }
                            else if (words[1].Contains("Error : Confirm Login Count"))
                            {
                                action("Error Confirm Count");
                            }
                            else
                            {
                                action("e2");
                            }
                        }
                    }
                    catch
                    {
                        action("e3");
                    }
                }
            }
        }

        /// <summary>
        /// Asks the server whether the stored key is bound to this device. It reports Device
        /// Confirm, Device fail or e0, and uses the same e5, e2 and e3 fallbacks as auto-login.
        /// </summary>
        public IEnumerator IEServerMODeviceChk(UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);
            url.Append("MO/DataBase/deviceChk.php");

            WWWForm form = new WWWForm();

            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            form.AddField("instrument", GM.Ins.app ? "piano" : "drum");
            form.AddField("device", SystemInfo.deviceUniqueIdentifier);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("e5");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('|');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("no account"))
                            {
                                action("e0");
                            }
                            else if (words[1].Contains("Confirm Device!"))
                            {
                                action("Device Confirm");
                            }
                            else if (words[1].Contains("device fail"))
                            {
                                action("Device fail");
                            }
                            else
                            {
                                action("e2");
                            }
                        }
                    }
                    catch
                    {
                        action("e3");
                    }
                }
            }
        }

        /// <summary>
        /// Reports a purchase of the given number of days. On success it replaces the local
        /// free-pass count with the count the server returns.
        /// </summary>
        public IEnumerator IEServerMOInAppUpdate(int day, UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);
            url.Append("MO/DataBase/AccountInApp.php");

            WWWForm form = new WWWForm();

            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            form.AddField("instrument", GM.Ins.app ? "piano" : "drum");
            form.AddField("device", SystemInfo.deviceUniqueIdentifier);
            // This AddField overload takes an int and posts its decimal text.
            form.AddField("day", day);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("e5");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('|');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("no account"))
                            {
                                action("e0");
                            }
                            else if (words[1].Contains("Succesfully AccountInApp Update!"))
                            {
                                // The count is read from the third part. If that part is empty the
                                // count becomes 0. A part holding only whitespace passes the empty
                                // check, then fails int.Parse and ends in e3.
                                GM.Ins.account.freePassCount = !string.IsNullOrEmpty(words[2]) ? int.Parse(words[2].Trim()) : 0;
                                action("InApp Update");
                            }
                            else if (words[1].Contains("Error : InApp"))
                            {
                                action("Error Update");
                            }
                            else
                            {
                                action("e2");
                            }
                        }
                    }
                    catch
                    {
                        action("e3");
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a coupon without any account data and passes its details back to the callback
        /// as one '|'-joined string.
        /// </summary>
        public IEnumerator IEServerMOCouponSearch(string coupon, UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);
            url.Append("MO/DataBase/AccountCoupon.php");

            WWWForm form = new WWWForm();

            form.AddField("coupon", coupon);
            // This endpoint gets the instrument as a number: 0 when GM.Ins.app is true, 1
            // otherwise.
            form.AddField("instrument", GM.Ins.app ? 0 : 1);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("e5");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('|');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("no Coupon"))
                            {
                                action("e0");
                            }
                            else if (words[1].Contains("Succesfully Coupon!"))
                            {
                                // Rebuilds a string for the caller. For reply parts [success, msg,
                                // A, B, C, D] and coupon "X", the result is "Coupon|A|X|B|C|D".
                                // Fewer than six parts throws and reports e3.
                                action("Coupon|" + words[2] + "|" + coupon + "|" + words[3] + "|" + words[4] + "|" + words[5]);
                            }
                            else
                            {
                                action("e2");
                            }
                        }
                    }
                    catch
                    {
                        action("e3");
                    }
                }
            }
        }

        /// <summary>
        /// Redeems a coupon for the account, posting the days and the overlap value. On success it
        /// updates both the free-pass count and the local overlap.
        /// </summary>
        public IEnumerator IEServerMOCouponUpdate(string coupon ,int day, int overlap, UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);
            url.Append("MO/DataBase/AccountCouponUpdate.php");

            WWWForm form = new WWWForm();

            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            form.AddField("instrument", GM.Ins.app ? "piano" : "drum");
            form.AddField("device", SystemInfo.deviceUniqueIdentifier);
            form.AddField("coupon", coupon);
            form.AddField("day", day);
            form.AddField("overlap", overlap);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("e5");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('|');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("no account"))
                            {
                                action("e0");
                            }
                            else if (words[1].Contains("Succesfully AccountCoupon Update!"))
                            {
                                // Parsed exactly as in the in-app update: an empty third part
                                // gives 0.
                                GM.Ins.account.freePassCount = !string.IsNullOrEmpty(words[2]) ? int.Parse(words[2].Trim()) : 0;
                                // The overlap stored locally is the value the caller sent, not one
                                // read from the reply, and it is written only after the server
                                // confirms.
                                GM.Ins.account.couponOverlap = overlap;
                                action("Coupon Update");
                            }
                            else if (words[1].Contains("Error : Coupon"))
                            {
                                action("Error Coupon Update");
                            }
                            else
                            {
                                action("e2");
                            }
                        }
                    }
                    catch
                    {
                        action("e3");
                    }
                }
            }
        }

        /// <summary>
        /// Sends the favorites string for the stored account and instrument. Unlike most account
        /// calls, it posts no device identifier.
        /// </summary>
        public IEnumerator IEServerFavoritesSave(string favorites, UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);
            url.Append("MO/DataBase/favorites.php");

            WWWForm form = new WWWForm();

            // A missing stored key is posted as an empty string, the same as in the other
            // key-based calls.
            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            form.AddField("instrument", GM.Ins.app ? "piano" : "drum");
            form.AddField("favorites", favorites);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("e5");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('|');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("no favorites"))
                            {
                                action("e0");
                            }
                            else if (words[1].Contains("Success favorites!"))
                            {
                                action("Success favorites");
                            }
                            else if (words[1].Contains("favorites fail"))
                            {
                                action("favorites fail");
                            }
                            else
                            {
                                action("e2");
                            }
                        }
                    }
                    catch
                    {
                        action("e3");
                    }
                }
            }
        }

        /// <summary>
        /// Posts the given key to the logout endpoint and gives no feedback. The reply and any
        /// error are ignored, so callers cannot tell whether it worked.
        /// </summary>
        public IEnumerator IEServerMOLogout(string key)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);
            url.Append("MO/DataBase/logout.php");

            WWWForm form = new WWWForm();

            form.AddField("accountkey", key);
            form.AddField("instrument", GM.Ins.app ? "piano" : "drum");

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    
                }
                else
                {
                }
            }
        }
        #endregion

        #region Method - Membership
        /// <summary>
        /// Registers a new account with a key generated on this device. Its error codes are shifted
        /// against login: e1 means an unrecognised message and e2 means an unreadable reply. e4 and
        /// e0 keep the login meanings, and n0 marks the nickname message.
        /// </summary>
        public IEnumerator IEServerMembership(string id, string pw, string userName, string logo, UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);
            url.Append("MO/DataBase/membership.php");

            WWWForm form = new WWWForm();

            form.AddField("id", id);
            form.AddField("pw", pw);
            // A fresh key is generated for every call, so a retried signup posts a different key.
            form.AddField("accountkey", AccountKeyMake());
            form.AddField("username", userName);
            form.AddField("logo", logo);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("e4");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('|');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("member"))
                            {
                                action("e0");
                            }
                            else if (words[1].Contains("nickname"))
                            {
                                action("n0");
                            }
                            else if (words[1].Contains("Succesfully Created User!"))
                            {
                                action("Succesfully");
                            }
                            else
                            {
                                // e1 here plays the role e2 plays in the login family.
                                action("e1");
                            }
                        }
                    }
                    catch
                    {
                        action("e2");
                    }
                }
            }
        }

        // 계정키 생성
        string AccountKeyMake()
        {
            // Builds a 16-character key: one capital letter followed by 15 digits, all taken from
            // a cryptographic random source.
            StringBuilder keyMake = new StringBuilder();

            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                // The upper bound is exclusive, so this yields codes 65 to 89, which are the
                // letters 'A' to 'Y'.
                keyMake.Append((char)SecureNext(random, 65, 90));

                // Each pass appends one digit from 1 to 8, since 9 is exclusive. Zero never
                // appears.
                for (int index = 0; index < 15; index++)
                {
                    // The int is appended as decimal text, so each call adds exactly one
                    // character.
                    keyMake.Append(SecureNext(random, 1, 9));
                }
            }

            return keyMake.ToString();
        }

        /// <summary>
        /// Returns a value from minValue up to but not including maxValue. It reads four random
        /// bytes as an unsigned int and reduces it modulo the range width.
        /// </summary>
        int SecureNext(RandomNumberGenerator random, int minValue, int maxValue)
        {
            byte[] buffer = new byte[4];
            random.GetBytes(buffer);
            uint value = BitConverter.ToUInt32(buffer, 0);
            // For minValue 65 and maxValue 90 the width is 25. A random value of 103 gives 65 +
            // 103 % 25 = 65 + 3 = 68, the letter 'D'.
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }
        #endregion

        #region Method
        /// <summary>
        /// Downloads the account's per-song records for the current instrument and rebuilds
        /// GM.Ins.listAccountMusic from them. The callback is used only for problems: NetError, e0
        /// for an unknown message, e1 for a parse failure. The "no AccountMusic" reply and a
        /// successful load both return without calling it.
        /// </summary>
        public IEnumerator IEServerMOAccountMusicList(UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);

            // 악기 확인
            if (GM.Ins.app) url.Append("MO/DataBase/Piano/pianoAccountMusicChordRead.php");
            else url.Append("MO/DataBase/Drum/drumAccountMusicRead.php");

            WWWForm form = new WWWForm();
            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("NetError");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('\n');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("no AccountMusic"))
                            {
                            }
                            else if (words[1].Contains("Succesfully AccountMusic!"))
                            {
                                // If the list is null it cannot be cleared, and the first Add
                                // below throws, which ends in e1.
                                if (GM.Ins.listAccountMusic != null)
                                    GM.Ins.listAccountMusic.Clear();

                                int lastMusic = words.Length - 1;
                                for (int i = 2; i < lastMusic; i++)
                                {
                                    string[] field = words[i].Split('|');

                                    // Each record needs at least 45 '|'-separated fields: an id in
                                    // field 0, then four groups of 11 integers in fields 1–11,
                                    // 12–22, 23–33 and 34–44. If a line fails to parse, the
                                    // records before it stay in the list and the catch reports e1.
                                    GM.Ins.listAccountMusic.Add(new AccountMusic(
                                        field[0],
                                        new int[] { int.Parse(field[1].Trim()), int.Parse(field[2].Trim()), int.Parse(field[3].Trim()), int.Parse(field[4].Trim()), int.Parse(field[5].Trim()), int.Parse(field[6].Trim()), int.Parse(field[7].Trim()), int.Parse(field[8].Trim()), int.Parse(field[9].Trim()), int.Parse(field[10].Trim()), int.Parse(field[11].Trim()) },
                                        new int[] { int.Parse(field[12].Trim()), int.Parse(field[13].Trim()), int.Parse(field[14].Trim()), int.Parse(field[15].Trim()), int.Parse(field[16].Trim()), int.Parse(field[17].Trim()), int.Parse(field[18].Trim()), int.Parse(field[19].Trim()), int.Parse(field[20].Trim()), int.Parse(field[21].Trim()), int.Parse(field[22].Trim()) },
                                        new int[] { int.Parse(field[23].Trim()), int.Parse(field[24].Trim()), int.Parse(field[25].Trim()), int.Parse(field[26].Trim()), int.Parse(field[27].Trim()), int.Parse(field[28].Trim()), int.Parse(field[29].Trim()), int.Parse(field[30].Trim()), int.Parse(field[31].Trim()), int.Parse(field[32].Trim()), int.Parse(field[33].Trim()) },
                                        new int[] { int.Parse(field[34].Trim()), int.Parse(field[35].Trim()), int.Parse(field[36].Trim()), int.Parse(field[37].Trim()), int.Parse(field[38].Trim()), int.Parse(field[39].Trim()), int.Parse(field[40].Trim()), int.Parse(field[41].Trim()), int.Parse(field[42].Trim()), int.Parse(field[43].Trim()), int.Parse(field[44].Trim()) }));
                                }
                            }
                            else
                            {
                                action("e0");
                            }
                        }
                    }
                    catch
                    {
                        action("e1");
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the shop items for the current instrument and appends them to GM.Ins.listShopID.
        /// It takes no callback, and it ignores network errors, unknown messages and parse
        /// failures.
        /// </summary>
        public IEnumerator IEServerMOShopItemList()
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);
            if (GM.Ins.app)
                url.Append("MO/DataBase/moShopItem.php");
            else
                url.Append("MO/DataBase/moShopItemDrum.php");

            WWWForm form = new WWWForm();

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('\n');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("no Item"))
                            {
                            }
                            else if (words[1].Contains("Succesfully Shop Item!"))
                            {
                                int lastMusic = words.Length - 1;
                                for (int i = 2; i < lastMusic; i++)
                                {
                                    string[] field = words[i].Split('|');

                                    // Fields 1 and 4 become true for any text other than exactly
                                    // "0". Fields 2 and 3 are parsed without Trim, so surrounding
                                    // whitespace makes int.Parse throw and stops the loop, keeping
                                    // the items already added.
                                    GM.Ins.listShopID.Add(new ShopID(
                                        field[0],
                                        field[1] != "0",
                                        int.Parse(field[2]),
                                        int.Parse(field[3]),
                                        field[4] != "0"));
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        #endregion

        #region Method
        /// <summary>
        /// Downloads the song catalogue for the current instrument and rebuilds
        /// GM.Ins.listMusicInfo. After a successful rebuild it deletes every file in the Album
        /// folder under persistentDataPath. The callback gets NetError, m0, e0 or e1, and nothing
        /// on success.
        /// </summary>
        public IEnumerator IEServerMOMusicList(UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);

            // 악기 확인
            if (GM.Ins.app) url.Append("MO/DataBase/Piano/pianoMusicChordRead.php");
            else url.Append("MO/DataBase/Drum/drumMusicRead.php");

            WWWForm form = new WWWForm();

            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            // The mbField value depends on the platform. The macOS editor, the Windows editor and
            // the Windows player all send P_MB. Any other platform posts no mbField at all.
            if (Application.platform == RuntimePlatform.Android)
                form.AddField("mbField", "A_MB");
            if (Application.platform == RuntimePlatform.IPhonePlayer)
                form.AddField("mbField", "I_MB");
            if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
                form.AddField("mbField", "P_MB");

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("NetError");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('\n');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("no Music List"))
                            {
                                action("m0");
                            }
                            else if (words[1].Contains("Succesfully Music List!"))
                            {
                                if (GM.Ins.listMusicInfo != null)
                                    GM.Ins.listMusicInfo.Clear();

                                int lastMusic = words.Length - 1;
                                for (int i = 2; i < lastMusic; i++)
                                {
                                    string[] field = words[i].Split('|');

                                    // Field 18 is a date written as year/month/day, for example
                                    // "2020/1/5". Each part is trimmed and parsed into a DateTime
                                    // at midnight.
                                    string[] today = field[18].Split('/');
                                    // Because DateTime.Now includes the time of day, a date 39
                                    // days ago plus some hours still gives Days = 39.
                                    TimeSpan addDay = DateTime.Now - new DateTime(int.Parse(today[0].Trim()), int.Parse(today[1].Trim()), int.Parse(today[2].Trim()));

                                    // Arguments are not in field order: fields 24 and 25 are
                                    // passed before field 21. Field 22 becomes true only when it
                                    // parses to 1; empty text or any other number gives false. The
                                    // date flag is true while fewer than 40 whole days have
                                    // passed, so exactly 40 gives false. A record needs at least
                                    // 26 fields.
                                    GM.Ins.listMusicInfo.Add(new MusicInfo(
                                        field[0],
                                        field[1],
                                        field[2],
                                        new int[] { int.Parse(field[3].Trim()), int.Parse(field[4].Trim()), int.Parse(field[5].Trim()), int.Parse(field[6].Trim()), int.Parse(field[7].Trim()), int.Parse(field[8].Trim()), int.Parse(field[9].Trim()), int.Parse(field[10].Trim()), int.Parse(field[11].Trim()), int.Parse(field[12].Trim()), int.Parse(field[13].Trim()) },
                                        int.Parse(field[14].Trim()), int.Parse(field[15].Trim()), int.Parse(field[16].Trim()), int.Parse(field[17].Trim()), 
                                        field[18].Trim(),
                                        byte.Parse(field[19].Trim()),
                                        byte.Parse(field[20].Trim()),
                                        byte.Parse(field[24].Trim()),
                                        byte.Parse(field[25]),
                                        field[21],
                                        int.Parse(!string.IsNullOrEmpty(field[22].Trim()) ? int.Parse(field[22].Trim()) == 1 ? "1" : "0" : "0").Equals(1),
                                        addDay.Days >= 40 ? false : true,
                                        field[23]));
                                }

                                // Reached only when every record parsed. A parse failure jumps to
                                // the catch first, so the album files are kept in that case.
                                DirectoryInfo directory = new DirectoryInfo(Application.persistentDataPath + "/Album/");

                                if (directory.Exists)
                                {
                                    // Only files directly inside the folder are removed;
                                    // subfolders and the folder itself remain.
                                    FileInfo[] filesInfo = directory.GetFiles("*.*");

                                    for (int i = 0, end = filesInfo.Length; i < end; i++)
                                    {
                                        filesInfo[i].Delete();
                                    }
                                }
                            }
                            else
                            {
                                action("e0");
                            }
                        }
                    }
                    catch
                    {
                        action("e1");
                    }
                }
            }
        }
        #endregion

        #region Method
        /// <summary>
        /// Asks the server to create the starter song entries for the account. On success it
        /// replaces the local account list with two empty records instead of re-reading them, and
        /// reports nothing to the callback. m2 means the server already has them.
        /// </summary>
        public IEnumerator IEServerMOAccountMusicBasicAdd(UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);

            // 악기 확인
            if (GM.Ins.app) url.Append("MO/DataBase/Piano/pianoAccountMusicBasicAdd.php");
            else url.Append("MO/DataBase/Drum/drumAccountMusicBasicAdd.php");

            WWWForm form = new WWWForm();

            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("e4");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('\n');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("AccountMusicBasic Chk!"))
                            {
                                action("m2");
                            }
                            else if (words[1].Contains("Succesfully Created AccountMusicBasicList!"))
                            {
                                if (GM.Ins.listAccountMusic != null)
                                    GM.Ins.listAccountMusic.Clear();

                                // Seeds ids "P0000" and "P0001" for piano or "D0000" and "D0001"
                                // for drum. Each record gets four zeroed arrays of 11, the same
                                // shape the account list reader builds.
                                for (int i = 0; i < 2; i++)
                                {
                                    if (GM.Ins.app) GM.Ins.listAccountMusic.Add(new AccountMusic("P000" + i, new int[11], new int[11], new int[11], new int[11]));
                                    else GM.Ins.listAccountMusic.Add(new AccountMusic("D000" + i, new int[11], new int[11], new int[11], new int[11]));
                                }
                            }
                            else
                            {
                                action("e0");
                            }
                        }
                    }
                    catch
                    {
                        action("e1");
                    }
                }
            }
        }
        #endregion

        #region Method
        /// <summary>
        /// Reports one play of the selected song to the result counter. It takes no callback, logs
        /// a line only on network or HTTP failure, and discards every reply.
        /// </summary>
        public IEnumerator IEServerMOMusicResultCount(string title)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);

            // 악기 확인
            if (GM.Ins.app) url.Append("MO/DataBase/Piano/pianoMusicResultCount.php");
            else url.Append("MO/DataBase/Drum/drumMusicResultCount.php");

            WWWForm form = new WWWForm();
            if (GM.Ins.app) form.AddField("mo", "Piano");
            else form.AddField("mo", "Drum");
            form.AddField("musictitle", title);
            // Song id and difficulty are read from GM.Ins.playMusicSelect when the coroutine first
            // runs. The selection must therefore be set before this starts, and it must not be
            // null.
            form.AddField("musicid", GM.Ins.playMusicSelect.musicInfo.musicID);
            form.AddField("musicdiff", GM.Ins.playMusicSelect.noteDifficulty);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    Debug.Log("Error");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('\n');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("Error : ResultCount Insert"))
                            {
                                
                            }
                            else if (words[1].Contains("Error : ResultCount Update"))
                            {
                                
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Asks the server to add a song to the account. The callback gets a fixed Korean message
        /// for the "already owned" and "not enough ruby" replies, and AccountMusic Succesfully on
        /// success. Failures are reported as Error4, error or Error2. The local account list is not
        /// changed here.
        /// </summary>
        public IEnumerator IEServerMOAccountMusicAdd(string musicId, UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);

            // 악기 확인
            if (GM.Ins.app) url.Append("MO/DataBase/Piano/pianoAccountMusicAdd.php");
            else url.Append("MO/DataBase/Drum/drumAccountMusicAdd.php");

            WWWForm form = new WWWForm();

            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            form.AddField("musicid", musicId);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("Error4");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('\n');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("AccountMusic Chk!"))
                            {
                                // The Korean text itself is passed to the callback, so a caller
                                // comparing strings must use these exact literals.
                                action("계정에 뮤직 리스트가 있습니다..");
                            }
                            else if (words[1].Contains("no Ruby"))
                            {
                                action("루비가 부족합니다..");
                            }
                            else if (words[1].Contains("Succesfully Created AccountMusicList!"))
                            {
                                action("AccountMusic Succesfully");
                            }
                            else
                            {
                                action("error");
                            }
                        }
                    }
                    catch
                    {
                        action("Error2");
                    }
                }
            }
        }

        /// <summary>
        /// Sends a score update for one song. Column names come from field and values from score,
        /// index by index: score, grade, combo, rate. Both arrays need at least four elements.
        /// Otherwise the index error is thrown when the coroutine first runs, outside the try, and
        /// no request is sent.
        /// </summary>
        public IEnumerator IEServerMOAccountMusicUpdate(string musicId, string[] field, int[] score, UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);

            // 악기 확인
            if (GM.Ins.app) url.Append("MO/DataBase/Piano/pianoAccountMusicUpdate.php");
            else url.Append("MO/DataBase/Drum/drumAccountMusicUpdate.php");

            WWWForm form = new WWWForm();

            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            form.AddField("musicid", musicId);
            // The server receives the names of the columns to write alongside the values, so
            // field[0] pairs with score[0], and so on.
            form.AddField("scoreField", field[0]);
            form.AddField("gradeField", field[1]);
            form.AddField("comboField", field[2]);
            form.AddField("rateField", field[3]);
            form.AddField("score", score[0]);
            form.AddField("grade", score[1]);
            form.AddField("combo", score[2]);
            form.AddField("rate", score[3]);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("Error4");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('\n');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("no accountMusic"))
                            {
                                action("계정에 뮤직 리스트가 없습니다..");
                            }
                            else if (words[1].Contains("Error : insert"))
                            {
                                // This branch and the one above send fixed Korean messages as
                                // callback values, like the add call.
                                action("오류");
                            }
                            else if (words[1].Contains("Succesfully AccountMusic Update!"))
                            {
                                action("AccountMusic Update Succesfully");
                            }
                            else
                            {
                                action("error");
                            }
                        }
                    }
                    catch
                    {
                        action("Error2");
                    }
                }
            }
        }

        /// <summary>
        /// Same form as the array-based update but posted to the result-add endpoint. It has its
        /// own success message, so callers can tell the two apart by the callback value.
        /// </summary>
        public IEnumerator IEServerMOAccountMusicResultAdd(string musicId, string[] field, int[] score, UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);

            // 악기 확인
            if (GM.Ins.app) url.Append("MO/DataBase/Piano/pianoAccountMusicResultAdd.php");
            else url.Append("MO/DataBase/Drum/drumAccountMusicResultAdd.php");

            WWWForm form = new WWWForm();

            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            form.AddField("musicid", musicId);
            form.AddField("scoreField", field[0]);
            form.AddField("gradeField", field[1]);
            form.AddField("comboField", field[2]);
            form.AddField("rateField", field[3]);
            form.AddField("score", score[0]);
            form.AddField("grade", score[1]);
            form.AddField("combo", score[2]);
            form.AddField("rate", score[3]);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("Error4");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('\n');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("no accountMusic"))
                            {
                                action("계정에 뮤직 리스트가 없습니다..");
                            }
                            else if (words[1].Contains("Error : insert"))
                            {
                                action("오류");
                            }
                            else if (words[1].Contains("Succesfully Created AccountMusicResultAddList!"))
                            {
                                action("AccountMusic ResultAdd Succesfully");
                            }
                            else
                            {
                                action("error");
                            }
                        }
                    }
                    catch
                    {
                        action("Error2");
                    }
                }
            }
        }

        /// <summary>
        /// Posts to the same update endpoint as the array overload but takes each column name and
        /// value separately. Its callback codes differ: error4 for network failure, error1 for an
        /// unknown message, and a different Korean message when the song is not registered.
        /// </summary>
        public IEnumerator IEServerMOAccountMusicUpdate(string musicId, string scoreField, string gradeField, string comboField, string rateField, int score, int grade, int combo, int rate, UnityAction<string> action)
        {
            url.Clear();
            url.Append("http://");
            url.Append(GM.Ins.url);

            // 악기 확인
            if (GM.Ins.app) url.Append("MO/DataBase/Piano/pianoAccountMusicUpdate.php");
            else url.Append("MO/DataBase/Drum/drumAccountMusicUpdate.php");

            WWWForm form = new WWWForm();

            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            form.AddField("musicid", musicId);
            form.AddField("scoreField", scoreField);
            form.AddField("gradeField", gradeField);
            form.AddField("comboField", comboField);
            form.AddField("rateField", rateField);
            form.AddField("score", score);
            form.AddField("grade", grade);
            form.AddField("combo", combo);
            form.AddField("rate", rate);

            using (UnityWebRequest www = UnityWebRequest.Post(url.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    action("error4");
                }
                else
                {
                    try
                    {
                        string[] words = www.downloadHandler.text.Split('\n');

                        if (words[0].Contains("success"))
                        {
                            if (words[1].Contains("no accountMusic"))
                            {
                                action("뮤직이 등록되어 있지 않습니다.");
                            }
                            else if (words[1].Contains("Succesfully AccountMusic Update!"))
                            {
                                action("AccountMusic Update Succesfully");
                            }
                            else
                            {
                                action("error1");
                            }
                        }
                    }
                    catch
                    {
                        action("Error2");
                    }
                }
            }
        }
        #endregion
        #region Method - MusicList Json String
        /// <summary>
        /// Writes the account, the song catalogue, the account song records and the version values
        /// to PlayerPrefs. The three per-instrument entries use PIANO or DRUM keys chosen by
        /// GM.Ins.app, so each instrument keeps its own cache.
        /// </summary>
        public void AccountMusicListJsonSave()
        {
            // The pretty-print flag only adds whitespace; the load method reads either form.
            PlayerPrefs.SetString("ACCOUNT_SAVE", JsonUtility.ToJson(GM.Ins.account, true));

            // The list is placed in a wrapper object before serialising; it is not passed to
            // JsonUtility directly.
            JsonMusicList musicList = new JsonMusicList();
            musicList.MusicInfoList = GM.Ins.listMusicInfo;

            if (GM.Ins.app) PlayerPrefs.SetString("MUSICLIST_PIANO_SAVE", JsonUtility.ToJson(musicList, true));
            else PlayerPrefs.SetString("MUSICLIST_DRUM_SAVE", JsonUtility.ToJson(musicList, true));

            JsonAccountMusicList accountMusicList = new JsonAccountMusicList();
            accountMusicList.AccountMusicList = GM.Ins.listAccountMusic;

            if (GM.Ins.app) PlayerPrefs.SetString("ACCOUNTMUSICLIST_PIANO_SAVE", JsonUtility.ToJson(accountMusicList, true));
            else PlayerPrefs.SetString("ACCOUNTMUSICLIST_DRUM_SAVE", JsonUtility.ToJson(accountMusicList, true));

            // Builds 22 '|'-separated values: scene_ver, update_ver, study_ver[0] to [18], and
            // system last. The loop reads exactly 19 study entries, so study_ver must hold at
            // least 19.
            StringBuilder versionString = new StringBuilder();
            versionString.Append(GM.Ins.init.scene_ver + "|" + GM.Ins.init.update_ver + "|");
            for (int i = 0; i < 19; i++)
            {
                versionString.Append(GM.Ins.init.study_ver[i] + "|");
            }
            versionString.Append(GM.Ins.init.system);

            if (GM.Ins.app) PlayerPrefs.SetString("INIT_PIANO_SAVE", versionString.ToString());
            else PlayerPrefs.SetString("INIT_DRUM_SAVE", versionString.ToString());
        }

        /// <summary>
        /// Saves only the account song records, the part that changes after a play, and leaves the
        /// other cached entries untouched.
        /// </summary>
        public void ResultJsonSave()
        {
            JsonAccountMusicList accountMusicList = new JsonAccountMusicList();
            accountMusicList.AccountMusicList = GM.Ins.listAccountMusic;

            if (GM.Ins.app) PlayerPrefs.SetString("ACCOUNTMUSICLIST_PIANO_SAVE", JsonUtility.ToJson(accountMusicList, true));
            else PlayerPrefs.SetString("ACCOUNTMUSICLIST_DRUM_SAVE", JsonUtility.ToJson(accountMusicList, true));
        }

        /// <summary>
        /// Restores what the save method wrote, for the current instrument. Each section replaces
        /// the GM.Ins value only when its PlayerPrefs entry is non-empty; otherwise the current
        /// value is kept.
        /// </summary>
        public void AccountMusicListJsonLoad()
        {
            string jsonString_ACCOUNT = PlayerPrefs.GetString("ACCOUNT_SAVE");
            if (!string.IsNullOrEmpty(jsonString_ACCOUNT))
            {
                // FromJson creates a new Account, so references held elsewhere to the previous
                // object no longer match GM.Ins.account.
                GM.Ins.account = JsonUtility.FromJson<Account>(jsonString_ACCOUNT);
            }

            string jsonString_MUSIC = null;
            if (GM.Ins.app) jsonString_MUSIC = PlayerPrefs.GetString("MUSICLIST_PIANO_SAVE");
            else jsonString_MUSIC = PlayerPrefs.GetString("MUSICLIST_DRUM_SAVE");
            if (!string.IsNullOrEmpty(jsonString_MUSIC))
            {
                JsonMusicList musicList = new JsonMusicList();
                // The empty wrapper made on the line before is discarded and replaced by the one
                // FromJson returns.
                musicList = JsonUtility.FromJson<JsonMusicList>(jsonString_MUSIC);

                GM.Ins.listMusicInfo = musicList.MusicInfoList;
            }

            string jsonString_ACCOUNTMUSIC = null;
            if (GM.Ins.app) jsonString_ACCOUNTMUSIC = PlayerPrefs.GetString("ACCOUNTMUSICLIST_PIANO_SAVE");
            else jsonString_ACCOUNTMUSIC = PlayerPrefs.GetString("ACCOUNTMUSICLIST_DRUM_SAVE");
            if (!string.IsNullOrEmpty(jsonString_ACCOUNTMUSIC))
            {
                JsonAccountMusicList accountMusicList = new JsonAccountMusicList();
                accountMusicList = JsonUtility.FromJson<JsonAccountMusicList>(jsonString_ACCOUNTMUSIC);

                // This replaces the list object itself, so a list cleared and refilled by the
                // download calls is now this deserialised one.
                GM.Ins.listAccountMusic = accountMusicList.AccountMusicList;
            }

            string jsonString_INIT = null;
            if (GM.Ins.app)
                jsonString_INIT = PlayerPrefs.GetString("INIT_PIANO_SAVE");
            else
                jsonString_INIT = PlayerPrefs.GetString("INIT_DRUM_SAVE");

            // Nothing saved yet: the init values stay as they are.
            if (string.IsNullOrEmpty(jsonString_INIT)) return;
            // Split positions follow the save order. For "3|1|0|...|0|2", index 0 is scene_ver, 1
            // is update_ver, 2 to 20 are study_ver[0] to [18], and 21 is system.
            string[] init_ver = jsonString_INIT.Split('|');

            // byte.Parse accepts only 0 to 255, and no exception is caught here. A value that is
            // out of range or missing therefore stops the load, with the earlier fields already
            // assigned.
            GM.Ins.init.scene_ver = byte.Parse(init_ver[0]);
            GM.Ins.init.update_ver = byte.Parse(init_ver[1]);
            for (int i = 0; i < 19; i++)
            {
                GM.Ins.init.study_ver[i] = byte.Parse(init_ver[i + 2]);
            }
            // Index 21 is the 22nd value, the last one the save method appends.
            GM.Ins.init.system = byte.Parse(init_ver[21]);
        }
        #endregion
    }
}
