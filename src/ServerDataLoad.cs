using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using System;

namespace MO
{
    // 데이터 클래스
    // 1. Account
    public struct Account
    {
        /// <summary>
        /// Account is a value type: copies are independent, except freePass, whose array is shared
        /// between copies.
        /// </summary>
        public string userName;                          // 사용자 이름
        public int ruby;                                 // 보유 루비
        public string logo;                              // 로고
        public int[] freePass;                           // 완전패스
        public int freePassCount;                        // 완전패스 남은 시간
        public int couponOverlap;                        // 이벤트 쿠폰 중복사용 여부
        public bool manager;                             // 슈퍼관리자 여부

        /// <summary>
        /// Favorites is accepted but not stored.
        /// </summary>
        public Account(string userName, int ruby, string logo, int[] freePass, int freePassCount, int couponOverlap, string Favorites, bool manager)
        {
            this.userName = userName;
            this.ruby = ruby;
            this.logo = logo;
            this.freePass = freePass;
            this.freePassCount = freePassCount;
            this.couponOverlap = couponOverlap;
            this.manager = manager;
        }
    }

    // 2. AccountStudy
    [Serializable]
    public class AccountMusic
    {
        /// <summary>
        /// Serializable so JsonUtility can read and write the public fields; JsonUtility does not
        /// call the constructor. Each array is indexed by difficulty.
        /// </summary>
        public string musicID;                          // 곡 ID
        public int[] difficulty_score;                  // 리퀘스트시 서버로 보낼 난이도별 점수
        public int[] difficulty_grade;                  // 리퀘스트시 서버로 보낼 난이도별 성적
        public int[] difficulty_combo;                  // 리퀘스트시 서버로 보낼 난이도별 콤보
        public int[] difficulty_rate;                   // 리퀘스트시 서버로 보낼 난이도별 정확도

        /// <summary>
        /// The arrays are stored by reference, so later changes by the caller show up here.
        /// </summary>
        public AccountMusic(string musicID, int[] difficulty_score, int[] difficulty_grade, int[] difficulty_combo, int[] difficulty_rate)
        {
            this.musicID = musicID;
            this.difficulty_score = difficulty_score;
            this.difficulty_grade = difficulty_grade;
            this.difficulty_combo = difficulty_combo;
            this.difficulty_rate = difficulty_rate;
        }
    }

    // 3. shopID
    [Serializable]
    public class ShopID
    {
        public string itemID;                           // KRFR000, JPFR001, KRBG001, KRED001, JPED002
        public bool sale;                               // 세일 여부
        public int price;                               // 정가
        /// <summary>
        /// Only meaningful for Free Pass items.
        /// </summary>
        public int day;                                 // Free Pass 전용 - 기간
        public bool available;                          // 판매여부

        public ShopID(string itemID, bool sale, int price, int day, bool available)
        {
            this.itemID = itemID;
            this.sale = sale;
            this.price = price;
            this.day = day;
            this.available = available;
        }
    }
}
