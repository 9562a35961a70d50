namespace Caltaro_fd
{
    /// <summary>
    /// A face rectangle in camera pixels: x from the left, y from the top when the capture is
    /// flipped vertically, otherwise from the bottom.
    /// </summary>
    public struct KRect
    {
        public int x;
        public int y;
        public int width;
        public int height;
    }

    /// <summary>
    /// The faces found in one camera frame: their rectangles and their features, by the same index.
    /// </summary>
    public struct FaceRecognitionResult
    {
        public int rectNum;
        public KRect[] rects;
        public Caltaro.MobileFaceNetFeatures[] features;
    }
}
