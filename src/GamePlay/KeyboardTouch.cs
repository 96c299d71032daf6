/*
 * Turns screen touches into key presses on an on-screen piano or, when GM.Ins.app is false, on a
 * drum kit. Each frame on Android or in the Windows editor, Update reads every touch and works out
 * its offset from where that finger first landed. It then raises the begin, move or end event for
 * that finger id, and Start hooks all thirty events to onTouch. onTouch casts a 2D ray at the
 * touch point, reads the name of the collider it hits and calls KeyDown or KeyUp. Those light the
 * key display and pass the note to PM.ins.gamePlay unless play is paused. Htouch records which key
 * each finger holds, so that slides and lifts release the right key.
 */
namespace MO.GamePlay
{
    //===============================================
    // 키보드 터치 관련 (BETA)
    //===============================================
    using UnityEngine;

    public class KeyboardTouch : MonoBehaviour 
    {
        /// <summary>
        /// Singleton reference set in Awake, which runs before any Start.
        /// </summary>
        public static KeyboardTouch ins = null;

        /// <summary>
        /// Scratch values for the touch being handled in Update, passed on as the listener
        /// arguments.
        /// </summary>
        private float x = 0f, y = 0f;
        private float dx = 0f, dy = 0f;
        /// <summary>
        /// Reused by onTouch on every ray cast instead of being created per touch.
        /// </summary>
        private Vector2 touchPoint = Vector2.zero;
        private Vector2 worldPoint;
        private RaycastHit2D hit;

        //건반 눌림 확인용
        [HideInInspector]
        public bool bGunbanDown = false;         

        /// <summary>
        /// Per finger id, the 1-based number of the piano key that finger holds, or 0 for none;
        /// keys are passed on as they are, so 0 stays free as the "nothing held" marker.
        /// </summary>
        private int[] Htouch = new int[10];

        /// <summary>
        /// Set once a frame has touches, so that the pass which switches off every key display runs
        /// only on the first frame with none.
        /// </summary>
        private bool touch;

        /// <summary>
        /// Screen position where each finger id began, used as the base for dx and dy.
        /// </summary>
        Vector2[] delta = new Vector2[10];

        /// <summary>
        /// Signature shared by every per-finger event; type is "begin", "move" or "end".
        /// </summary>
        private delegate void listener(string type, int id, float x, float y, float dx, float dy);

        /// <summary>
        /// There is one event per finger id from 0 to 9 for each phase, and Update fires the one
        /// that matches the touch's fingerId.
        /// </summary>
        private event listener begin0;
        private event listener begin1;
        private event listener begin2;
        private event listener begin3;
        private event listener begin4;
        private event listener begin5;
        private event listener begin6;
        private event listener begin7;
        private event listener begin8;
        private event listener begin9;

        private event listener move0;
        private event listener move1;
        private event listener move2;
        private event listener move3;
        private event listener move4;
        private event listener move5;
        private event listener move6;
        private event listener move7;
        private event listener move8;
        private event listener move9;

        private event listener end0;
        private event listener end1;
        private event listener end2;
        private event listener end3;
        private event listener end4;
        private event listener end5;
        private event listener end6;
        private event listener end7;
        private event listener end8;
        private event listener end9;

        /// <summary>
        /// Every event gets the same handler, so the split by finger only decides which event
        /// fires, and onTouch tells fingers apart by the id argument.
        /// </summary>
        void Start() 
        {
            begin0 += onTouch;
            end0 += onTouch;
            move0 += onTouch;

            begin1 += onTouch;
            end1 += onTouch;
            move1 += onTouch;

            begin2 += onTouch;
            end2 += onTouch;
            move2 += onTouch;

            begin3 += onTouch;
            end3 += onTouch;
            move3 += onTouch;

            begin4 += onTouch;
            end4 += onTouch;
            move4 += onTouch;

            begin5 += onTouch;
            end5 += onTouch;
            move5 += onTouch;

            begin6 += onTouch;
            end6 += onTouch;
            move6 += onTouch;

            begin7 += onTouch;
            end7 += onTouch;
            move7 += onTouch;

            begin8 += onTouch;
            end8 += onTouch;
            move8 += onTouch;

            begin9 += onTouch;
            end9 += onTouch;
            move9 += onTouch;
        }

        void Update () 
        {
            // Touches are read only on Android and in the Windows editor; on any other platform
            // Update does nothing.
            if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.WindowsEditor)
            {
                int count  = Input.touchCount;

                // In piano mode, the first empty frame after touches switches all key displays off
                // once, and every empty frame skips the loop.
                if(GM.Ins.app)
                {
                    if(count == 0)
                    {
                        if(touch)
                        {
                            // Key numbers 1 to 88, the same numbers that KeyDown and KeyUp pass on.
                            for(int i = 1; i < 89; i++)
                            LoadingPopup.Ins.keyboard.KeyboardOnOff(i, false);
                            touch = false;
                        }
                        return;
                    }
                    else
                        touch = true;
                }
                else
                    touch = true;

                // Inside this loop, the Touch variable named touch hides the bool field of the
                // same name.
                for ( int i = 0; i < count ; i++) 
                {
                    Touch touch = Input.GetTouch(i);
                    int touchId = touch.fingerId;
                    Vector2 vec = touch.position;

                    // The start position is stored before dx and dy are worked out, so a Began
                    // touch is measured against itself.
                    if(touch.phase == TouchPhase.Began)
                        delta[touchId] = touch.position ;

                    x = vec.x;
                    y = vec.y;

                    if(touch.phase == TouchPhase.Began)
                        dx = dy = 0f;
                    else
                    {
                        dx = vec.x - delta[touchId].x ;
                        dy = vec.y - delta[touchId].y ;
                    }

                    // Stationary phases fire no event; a canceled touch ends as a lifted one does.
                    if(touch.phase == TouchPhase.Began)
                    {
                        switch(touchId)
                        {
                            case 0: if(begin0 != null) begin0("begin", touchId, x, y, dx, dy); break;
                            case 1: if(begin1 != null) begin1("begin", touchId, x, y, dx, dy); break;
                            case 2: if(begin2 != null) begin2("begin", touchId, x, y, dx, dy); break;
                            case 3: if(begin3 != null) begin3("begin", touchId, x, y, dx, dy); break;
                            case 4: if(begin4 != null) begin4("begin", touchId, x, y, dx, dy); break;
                            case 5: if(begin5 != null) begin5("begin", touchId, x, y, dx, dy); break;
                            case 6: if(begin6 != null) begin6("begin", touchId, x, y, dx, dy); break;
                            case 7: if(begin7 != null) begin7("begin", touchId, x, y, dx, dy); break;
                            case 8: if(begin8 != null) begin8("begin", touchId, x, y, dx, dy); break;
                            case 9: if(begin9 != null) begin9("begin", touchId, x, y, dx, dy); break;
                        }
                    }

                    else if(touch.phase == TouchPhase.Moved)
                    {
                        switch(touchId)
                        {
                            case 0: if(move0 != null) move0("move", touchId, x, y, dx, dy); break;
                            case 1: if(move1 != null) move1("move", touchId, x, y, dx, dy); break;
                            case 2: if(move2 != null) move2("move", touchId, x, y, dx, dy); break;
                            case 3: if(move3 != null) move3("move", touchId, x, y, dx, dy); break;
                            case 4: if(move4 != null) move4("move", touchId, x, y, dx, dy); break;
                            case 5: if(move5 != null) move5("move", touchId, x, y, dx, dy); break;
                            case 6: if(move6 != null) move6("move", touchId, x, y, dx, dy); break;
                            case 7: if(move7 != null) move7("move", touchId, x, y, dx, dy); break;
                            case 8: if(move8 != null) move8("move", touchId, x, y, dx, dy); break;
                            case 9: if(move9 != null) move9("move", touchId, x, y, dx, dy); break;
                        }
                    }
                    else if(touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
                    {
                        switch(touchId)
                        {
                            case 0: if(end0 != null) end0("end", touchId, x, y, dx, dy); break;
                            case 1: if(end1 != null) end1("end", touchId, x, y, dx, dy); break;
                            case 2: if(end2 != null) end2("end", touchId, x, y, dx, dy); break;
                            case 3: if(end3 != null) end3("end", touchId, x, y, dx, dy); break;
                            case 4: if(end4 != null) end4("end", touchId, x, y, dx, dy); break;
                            case 5: if(end5 != null) end5("end", touchId, x, y, dx, dy); break;
                            case 6: if(end6 != null) end6("end", touchId, x, y, dx, dy); break;
                            case 7: if(end7 != null) end7("end", touchId, x, y, dx, dy); break;
                            case 8: if(end8 != null) end8("end", touchId, x, y, dx, dy); break;
                            case 9: if(end9 != null) end9("end", touchId, x, y, dx, dy); break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the touch to world space and casts a ray with zero length, which returns
        /// whatever 2D collider lies under that point.
        /// </summary>
        void onTouch(string type, int id, float tx, float ty, float tdx, float tdy)
        {
            touchPoint.x = tx;
            touchPoint.y = ty;
            worldPoint = Camera.main.ScreenToWorldPoint(touchPoint);
            hit = Physics2D.Raycast(worldPoint, Vector2.zero);

            if(type == "begin")
            {
                if(GM.Ins.app)
                {
                    if(hit.collider != null)
                    {
                        // Key colliders are named with a six-character prefix followed by the key
                        // number, so "White_40" gives Substring(6) = "40" and key 40.
                        if( hit.collider.name.Contains("Black_") || hit.collider.name.Contains("White_") )
                        {
                            Htouch[id] = int.Parse(hit.collider.name.Substring(6, hit.collider.name.Length-6));
                            KeyDown(Htouch[id]);
                        }
                        else if(Htouch[id] != 0)
                        {
                            KeyUp(Htouch[id]);
                            Htouch[id] = 0;
                        }
                    }

                    else if(Htouch[id] != 0)
                    {
                        KeyUp(Htouch[id]);
                        Htouch[id] = 0;
                    }
                }
                else
                {
                    if(hit.collider != null)
                    {
                        // 10 means no drum: any collider name not in the list keeps it, and the
                        // touch is ignored.
                        int no = 10;
                        switch(hit.collider.name)
                        {
                            case "Clash": no = 1; break;
                            case "Hihat": no = 2; break;
                            case "Snare": no = 4; break;
                            case "Kick": no = 5; break;
                            case "Tom1": no = 6; break;
                            case "Tom2": no = 7; break;
                            case "Tom3": no = 8; break;
                            case "Ride": no = 9; break;
                        }

                        if(no == 10)
                            return;

                        // In drum mode only the begin phase plays a sound; moves and lifts do
                        // nothing.
                        KeyDown(no);
                    }
                }
            }

            else if(type == "move")
            {
                if(GM.Ins.app)
                {
                    if(hit.collider != null)
                    {
                        if( hit.collider.name.Contains("Black_") || hit.collider.name.Contains("White_") )
                        {
                            // Reads the key number from the collider name the same way as on
                            // begin.
                            int no = int.Parse(hit.collider.name.Substring(6, hit.collider.name.Length-6));
                            
                            // Staying on the same key does nothing, so the note is not played
                            // again on every move.
                            if(Htouch[id] == no)
                                return;

                            // Sliding from key 40 to key 41 gives KeyUp(40) and then KeyDown(41),
                            // and Htouch[id] becomes 41.
                            if(Htouch[id] != 0)
                                KeyUp(Htouch[id]);

                            Htouch[id] = no;
                            KeyDown(Htouch[id]);
                        }
                        else if(Htouch[id] != 0)
                        {
                            KeyUp(Htouch[id]);
                            Htouch[id] = 0;
                        }
                    }
                    else if(Htouch[id] != 0)
                    {
                        KeyUp(Htouch[id]);
                        Htouch[id] = 0;
                    }
                }
            }

            else if(type == "end")
            {
                // The three conditions nest: the held key is released only in piano mode, and only
                // when the lift point hits a collider whose name marks a key.
                if(GM.Ins.app)
                    if(hit.collider != null)
            
                    if( hit.collider.name.Contains("Black_") || hit.collider.name.Contains("White_") )
                    {
                        if(Htouch[id] != 0)
                        {
                            KeyUp(Htouch[id]);
                            Htouch[id] = 0;
                        }
                    }
            }
        }

        /// <summary>
        /// In piano mode this lights the key display; in drum mode it passes drumKeyboard a
        /// zero-based index, so Kick (5) becomes 4. In both modes the note reaches gamePlay only
        /// while the game is not paused.
        /// </summary>
        void KeyDown(int no)
        {
            if(GM.Ins.app)
            {
                LoadingPopup.Ins.keyboard.KeyboardOnOff(no , true);

                if(PM.ins.gamePlayState != PM.GamePlayState.PAUSE)
                    PM.ins.gamePlay.NoteKeyDown(no);
            }
            else
            {
                PM.ins.drumKeyboard.KeyboardDown(no-1);

                if(PM.ins.gamePlayState != PM.GamePlayState.PAUSE)
                    PM.ins.gamePlay.NoteKeyDown(no);
            }
        }

        /// <summary>
        /// The display is switched off even while paused; only the note release to gamePlay waits
        /// on the pause check.
        /// </summary>
        void KeyUp(int no) 
        {
            LoadingPopup.Ins.keyboard.KeyboardOnOff(no , false);

            if(PM.ins.gamePlayState != PM.GamePlayState.PAUSE)
                PM.ins.gamePlay.NoteKeyUp(no);
        }

        void Awake()
        {
            ins = this;
        }

        /// <summary>
        /// Removes the handlers that Start added.
        /// </summary>
        void OnDestroy()
        {
            begin0 -= onTouch;
            end0 -= onTouch;
            move0 -= onTouch;

            begin1 -= onTouch;
            end1 -= onTouch;
            move1 -= onTouch;

            begin2 -= onTouch;
            end2 -= onTouch;
            move2 -= onTouch;

            begin3 -= onTouch;
            end3 -= onTouch;
            move3 -= onTouch;

            begin4 -= onTouch;
            end4 -= onTouch;
            move4 -= onTouch;

            begin5 -= onTouch;
            end5 -= onTouch;
            move5 -= onTouch;

            begin6 -= onTouch;
            end6 -= onTouch;
            move6 -= onTouch;

            begin7 -= onTouch;
            end7 -= onTouch;
            move7 -= onTouch;

            begin8 -= onTouch;
            end8 -= onTouch;
            move8 -= onTouch;

            begin9 -= onTouch;
            end9 -= onTouch;
            move9 -= onTouch;
        }

        /// <summary>
        /// On Android this posts a call to the plugin's static SetMIDINote onto the activity's UI
        /// thread, passing "1" and the number plus 60 as strings, so no = 5 sends "65". Any
        /// exception thrown inside is swallowed, and other platforms do nothing.
        /// </summary>
        public void SetMidiNote(int no)
        {
            if (Application.platform == RuntimePlatform.Android)
            {
                GM.Ins.currentActivity.Call("runOnUiThread", new AndroidJavaRunnable(() => {
                    try
                    { 
                        GM.Ins.midiPlugin.CallStatic("SetMIDINote", "1", (no + 60).ToString());
                    }
                    catch
                    {}
                } ));
            }
        }
    }
}
