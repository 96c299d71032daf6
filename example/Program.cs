/*
 * Drives the game from a script instead of a player. Main registers the scene builders, loads
 * Splash, and then steps Host.Frame in real time while a background thread queues standard input
 * lines. Between frames the loop takes at most one line and hands it to Command. It then holds off
 * further lines for the seconds Command returns, while frames keep running. Command finds objects
 * by name, Play stages a selection on GM and starts loading, and Show prints the visible texts.
 * Any error is printed and the script goes on.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using MO;

namespace MO.Example
{
    /// <summary>
    /// The start: loads the Splash scene, runs the frames in real time and passes on the commands
    /// read from standard input (see README.md), until the input ends.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Invariant culture makes float.Parse and double.Parse read a dot as the decimal point
            // on any machine, for new threads and for this one.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Every run is piano except one whose first argument is exactly "drum".
            Scenes.Piano = args.Length == 0 || args[0] != "drum";
            Scenes.Register();
            Host.LoadScene("Splash");

            // The reader thread only adds and the frame loop only takes without blocking, so idle
            // input never stalls frames.
            BlockingCollection<string> lines = new BlockingCollection<string>();
            // Background, so a ReadLine still waiting does not keep the process alive after Main
            // returns.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    lines.Add(line);
                // Marks the end of input, so the loop can return once the queue is also empty.
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            Stopwatch clock = Stopwatch.StartNew();
            double last = 0, waitUntil = 0;
            while (true)
            {
                double now = clock.Elapsed.TotalSeconds;
                // Each frame gets the real seconds since the previous one; the first gets the time
                // since the stopwatch started.
                Host.Frame((float)(now - last));
                last = now;
                Thread.Sleep(16);
                // Frames run on during a wait. For example, "wait 2.5" read at 10.0 s holds back
                // lines until the first frame at or after 12.5 s.
                if (now < waitUntil)
                    continue;
                string command;
                // At most one line per frame, so blank and comment lines also cost a frame; an
                // empty queue after the end of input returns 0.
                if (lines.TryTake(out command))
                    waitUntil = now + Command(command.Trim());
                else if (lines.IsCompleted)
                    return 0;
            }
        }

        /// <summary>
        /// Runs one command and gives the seconds to wait before the next one.
        /// </summary>
        static double Command(string line)
        {
            // Runs of spaces count as one separator.
            string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # do nothing and are not echoed.
            if (word.Length == 0 || word[0].StartsWith("#"))
                return 0;
            // The echo shows which command each following message belongs to.
            Console.WriteLine("> " + line);
            try
            {
                // A missing word throws IndexOutOfRangeException and a bad number throws
                // FormatException, including in wait; the catch prints either and the command
                // gives 0.
                switch (word[0])
                {
                    case "click":
                        // click object method [argument…]: SendMessage calls the method on the
                        // object's components with the rest of the line as one string, or null
                        // when there is none.
                        Find(word[1]).SendMessage(word[2], word.Length > 3 ? string.Join(" ", word, 3, word.Length - 3) : null);
                        break;
                    case "type":
                        // type object text…: sets the InputField's text directly; with no text it
                        // clears the field.
                        Find(word[1]).GetComponent<InputField>().text = word.Length > 2 ? string.Join(" ", word, 2, word.Length - 2) : "";
                        break;
                    case "touch":
                        // touch x y phase [finger]: the phase name is matched ignoring case, and
                        // the finger id defaults to 0.
                        TouchPhase phase = (TouchPhase)Enum.Parse(typeof(TouchPhase), word[3], true);
                        Host.Touch(word.Length > 4 ? int.Parse(word[4]) : 0, new Vector2(float.Parse(word[1]), float.Parse(word[2])), phase);
                        break;
                    case "wait":
                        // The only command with a non-zero result; its seconds become Main's wait.
                        return double.Parse(word[1]);
                    case "slide":
                        Find(word[1]).GetComponent<Slider>().value = float.Parse(word[2]);
                        break;
                    case "play":
                        // play id difficulty [mode] [book]: mode defaults to Arcade.
                        Play(word[1], int.Parse(word[2]), word.Length > 3 ? word[3] : "Arcade", word.Length > 4 ? word[4] : null);
                        break;
                    case "show":
                        Show();
                        break;
                    default:
                        Console.WriteLine("unknown command: " + word[0]);
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }
            return 0;
        }

        /// <summary>
        /// GameObject.Find sees only active objects, so a deactivated panel's parts can't be
        /// reached until it is shown.
        /// </summary>
        static GameObject Find(string name)
        {
            GameObject obj = GameObject.Find(name);
            if (obj == null)
                throw new ArgumentException("no active object named " + name);
            return obj;
        }

        /// <summary>
        /// What the Lobby's lists would do: picks an owned song at one of its difficulties, or a
        /// study or lesson piece of a book (by default the first study book, or the instrument's
        /// lessons), then loads it behind the loading screen, whose close button stops the download,
        /// and enters the game scene.
        /// </summary>
        public static void Play(string musicID, int difficulty, string mode, string book = null)
        {
            // Study, study practice and lesson pieces are book pages, so they skip the ownership
            // check below.
            GM.MusicListMode listMode = (GM.MusicListMode)Enum.Parse(typeof(GM.MusicListMode), mode, true);
            bool piece = listMode == GM.MusicListMode.Study || listMode == GM.MusicListMode.StudyPractice || listMode == GM.MusicListMode.Lesson;
            MusicInfo song = GM.Ins.listMusicInfo.Find(x => x.musicID == musicID);
            if (!piece && !GM.Ins.listAccountMusic.Exists(x => x.musicID == musicID))
                throw new ArgumentException("the account does not own " + musicID);
            // A piece must be 1 to 11 when app is set, else 3 to 6. A song's difficulty is a
            // 1-based index into level with a positive value there; for example, level {3, 0, 7}
            // allows 1 and 3 but not 2.
            if (piece ? difficulty < (GM.Ins.app ? 1 : 3) || difficulty > (GM.Ins.app ? 11 : 6)
                : difficulty < 1 || difficulty > song.level.Length || song.level[difficulty - 1] <= 0)
                throw new ArgumentException(musicID + " has no difficulty " + difficulty);
            if (piece)
            {
                // An explicit book wins; otherwise lessons take the instrument's lesson book and
                // study takes the first study book.
                GM.Ins.studyMode = book != null ? (GM.StudyMode)Enum.Parse(typeof(GM.StudyMode), book, true)
                    : listMode == GM.MusicListMode.Lesson ? (GM.Ins.app ? GM.StudyMode.PIANOLESSON : GM.StudyMode.DRUMLESSON)
                    : GM.Ins.app ? GM.StudyMode.THOMPSON1 : GM.StudyMode.DRUMCLASS1;
                // The number is the part of the id from its first digit; for example, "p12" gives
                // 12. An id with no digit, or with letters after the digits, throws and is
                // reported.
                GM.Ins.selectMusicNo = int.Parse(musicID.Substring(musicID.IndexOfAny("0123456789".ToCharArray())));
                song = new MusicInfo { musicID = musicID, title = GM.Ins.selectMusicNo.ToString() };
            }
            GM.Ins.playMusicSelect.musicInfo = song;
            GM.Ins.playMusicSelect.noteDifficulty = difficulty;
            GM.Ins.musicListMode = listMode;
            MusicAssetFileLoad load = new MusicAssetFileLoad(LoadingPopup.Ins);
            // The load starts only after the loading screen has faded in; the second callback
            // stops the download.
            LoadingPopup.Ins.FadeInOut(false, () => load.AssetFileLoadStart(result =>
            {
                Console.WriteLine("song data: " + result);
                // Any other result leaves the loading screen up and only prints the result.
                if (result == "MusicData Succesfully")
                    UnityEngine.SceneManagement.SceneManager.LoadScene(GM.Ins.app ? "PianoGamePlay" : "DrumGamePlay");
            }, LoadingPopup.Ins.Download, LoadingPopup.Ins.CloseButtonActive), () => load.MusicAssetStop(LoadingPopup.Ins.Download));
        }

        /// <summary>
        /// Prints the scene's name and every text on screen: on an active object, with no panel of
        /// it moved off screen.
        /// </summary>
        public static void Show()
        {
            Console.WriteLine("scene: " + Host.SceneName);
            // FindObjectsOfType returns only active objects, so inactive panels drop out before
            // OffScreen checks the parked ones.
            foreach (Text text in UnityEngine.Object.FindObjectsOfType<Text>())
            {
                if (string.IsNullOrEmpty(text.text) || OffScreen(text.transform))
                    continue;
                // Line breaks become " / " so each text stays on one output line.
                Console.WriteLine("  " + text.name + ": " + text.text.Replace("\n", " / "));
            }
        }

        static bool OffScreen(Transform transform)
        {
            // Walks from the text up through every ancestor. One RectTransform 1000 or more units
            // out in x or y hides everything beneath it, as with panels Scenes parks at 8000 or
            // 4000.
            for (; transform != null; transform = transform.parent)
            {
                RectTransform rect = transform as RectTransform;
                if (rect != null && (Mathf.Abs(rect.anchoredPosition.x) >= 1000 || Mathf.Abs(rect.anchoredPosition.y) >= 1000))
                    return true;
            }
            return false;
        }
    }
}
