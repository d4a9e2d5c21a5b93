/*
 * Stand-in for TextMeshPro: the text component that the game's name tag shows.
 */
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text;
    }
}
