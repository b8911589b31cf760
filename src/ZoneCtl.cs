/*
 * Holds editing state for one wind-chill zone: label, force, progress, scope and its original
 * bounds.
 */
using UnityEngine;

namespace ThumbnailStudio
{
    public class ZoneCtl
    {
        public WindChillZone Zone;
        public string Label;
        public int Force;
        public float Progress = 0.6f;
        public bool Everywhere = true;
        public Bounds OrigBounds;
        public bool Expanded;
    }
}
