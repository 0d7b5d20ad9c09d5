namespace TravelingMerchant
{
    /// <summary>One frame of Beedle's pose, filled by BeedlePresentation.Tick and applied by BeedlePose.Apply.</summary>
    public struct BeedlePoseFrame
    {
        public float Speech;
        public float Blink;
        /// <summary>
        /// Apply clamps Sitting, Tray and Reach to the range 0 to 1.
        /// </summary>
        public float Sitting;
        public float Tray;
        public float Reach;
        public float Distance;
        public float Time;
        public float Delta;
        public bool Walking;
    }
}
