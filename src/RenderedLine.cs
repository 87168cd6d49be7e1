/*
 * Holds one laid-out dialogue line: speaker, text, measured size, colour, alpha and justification.
 */
using UnityEngine;

namespace ChatterBox
{
    internal sealed class RenderedLine
    {
        public SceneSpeaker Speaker;
        public string Text;
        public float Width;
        public float Height;
        public Color Color;
        public float Alpha;
        public LineJustify Justify;
    }
}
