namespace Galsaria.Core
{
    /// <summary>
    /// A screen region in physical pixels, top-left origin.
    /// </summary>
    public readonly record struct Rect(double X, double Y, double Width, double Height)
    {
        /// <summary>
        /// A region at X 10 with Width 5 gives Right 15.
        /// </summary>
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }
}
