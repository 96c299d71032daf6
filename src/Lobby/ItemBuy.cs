/*
 * Declares a Unity component holding inspector-assigned references to a purchase panel's objects
 * and texts, plus a little private state, with no methods.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace MO.Lobby
{
    public class ItemBuy: MonoBehaviour
    {
        public RectTransform rectBuy;

        public GameObject objBuy;
        public GameObject objTicket;
        public GameObject objBtnCoupon;
        /// <summary>
        /// Unity serializes this public array, so an inspector-saved size replaces the four-slot
        /// default.
        /// </summary>
        public GameObject[] objBtnInApp = new GameObject[4];

        public Image imgItem;
        public Text textTitleMsg;
        public Text textBuyMsg;
        public Text textBuyPrice;
        bool buy = true;
        ShopID item;
        
        Vector2 v2MusicChoicePos = new Vector2(0, 4500);
    }
}
