/*
 * Holds a rectangle as its minimum corner plus width and height, and tests whether another
 * rectangle lies wholly inside it.
 */
namespace CEActExtraction
{
    public class Rect
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public bool Contains(Rect r)
        {
            // Edges are inclusive, so an identical rectangle counts as contained.
            return X <= r.X && Y <= r.Y && X + Width >= r.X + r.Width && Y + Height >= r.Y + r.Height;
        }

    }
}
