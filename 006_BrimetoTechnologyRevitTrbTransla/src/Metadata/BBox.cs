/*
 * Holds six double values, lx, ly, lz, hx, hy, hz. The first constructor copies its arguments into
 * them in order. The empty constructor leaves all six at zero, to be filled through the public
 * setters.
 */
namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{
    class BBox
    {
        public BBox(double lx, double ly, double lz, double hx, double hy, double hz)
        {
            this.lx = lx;
            this.ly = ly;
            this.lz = lz;
            this.hx = hx;
            this.hy = hy;
            this.hz = hz;
        }

        public BBox()
        {
        }

        public double lx { get; set; }
        public double ly { get; set; }
        public double lz { get; set; }
        public double hx { get; set; }
        public double hy { get; set; }
        public double hz { get; set; }
    }
}
