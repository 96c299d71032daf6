/*
 * References a RhythmVisualizatorPro and an AudioSource; Start and Update are empty.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

using MO.GamePlay;
public class Test : MonoBehaviour
{
    public RhythmVisualizatorPro vi;
    public AudioSource audioS;
    void Start()
    {}
    void Update()
    {}
}
