/*
 * Places a note line sprite. Init parks it under LoadingPopup.Ins.tempFollow at y 0, and SetLine
 * moves it under transFollow at the given y and marks it active. A 3D trigger whose tag contains
 * "NoteCollider" reports a finished line to gamePlay.
 */
namespace MO.GamePlay
{
    using UnityEngine;

    public class NoteLine : MonoBehaviour 
    {        
        // 활성화 체크
        [HideInInspector]
        public bool active;       

        Vector3 v3Pos;

        public void NoteLineCollider()
        {
        }

        public void Init()
        {
            active = false;
            v3Pos = Vector3.zero;
            
            // Piano mode keeps the line's own x; drum mode uses a fixed x, a fixed scale and a
            // gray color.
            if(GM.Ins.app)
            {
                v3Pos.x = transform.localPosition.x;
            }
            else
            {
                v3Pos.x = 3.82f;
                transform.localScale = new Vector3(15.2f, 0.04f, 0);
                GetComponent<SpriteRenderer>().color = Color.gray;
            }

            transform.parent = LoadingPopup.Ins.tempFollow;
            transform.localPosition = v3Pos;
        }

        public void SetLine(float time)
        {
            active = true;
            
            transform.parent = LoadingPopup.Ins.transFollow;
            v3Pos.y = time;
            transform.localPosition = v3Pos;
        }

        void OnTriggerEnter(Collider col)
        {
            if( col.tag.Contains("NoteCollider") )
            {
                PM.ins.gamePlay.NoteLineFinishCount();
            }
        }
    }
}
