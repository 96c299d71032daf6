// Stand-in for RhythmVisualizatorPro, the asset-store sound visualiser that Test.cs holds a reference to.
using UnityEngine;

public class RhythmVisualizatorPro : MonoBehaviour
{
}
