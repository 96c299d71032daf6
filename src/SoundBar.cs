/*
 * Only holds references to two renderers and one particle system.
 */
using UnityEngine;
using UnityEngine.UI;
using MO;

public class SoundBar : MonoBehaviour
{
    public Renderer cube;
    public Renderer ray;
    public ParticleSystem pSystem;
}
