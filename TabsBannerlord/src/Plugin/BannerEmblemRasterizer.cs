/*
 * Rasterizes an emblem symbol name into a square alpha mask with one byte per pixel, testing a 2x2
 * grid of sample points per pixel against shapes laid out in a unit square. Rasterize maps unknown
 * names to a fallback and fetches the symbol's outline polygon and optional cutout polygon. For
 * each sample it picks a test: thick strokes for Othala, circles for the round symbols, otherwise
 * an even-odd polygon test, then applies per-symbol additions or holes. Coverage counts become
 * alpha values stored in bottom-up row order. The helpers keep no state, so calls need no
 * particular order.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal static class BannerEmblemRasterizer
    {
        /// <summary>
        /// Default edge length in pixels, so the default mask holds 256*256 = 65536 bytes.
        /// </summary>
        public const int TextureSize = 256;
        public const string Othala = "ᛟ";
        /// <summary>
        /// Shape coordinates run 0..1 with x to the right and y growing downward, which is the
        /// space every shape below is written in.
        /// </summary>
        private struct Point { public double X, Y; public Point(double x, double y) { X = x; Y = y; } }
        /// <summary>
        /// Only the position of the first entry matters, because it is the fallback in
        /// CanonicalSymbol. Othala is drawable but is not in this list.
        /// </summary>
        public static readonly string[] Symbols = { "★", "◆", "▲", "●", "✚", "☾", "■", "✦", "crown", "shield", "sword", "axe", "spear", "arrow", "tower", "mountain", "pine", "leaf", "flame", "sun", "anchor", "hourglass", "lightning", "trident" };
        /// <summary>
        /// Uses exact string equality, so a null or differently spelled name is not drawable.
        /// </summary>
        public static bool CanDraw(string symbol) { return Array.IndexOf(Symbols, symbol) >= 0 || symbol == Othala; }
        /// <summary>
        /// Any undrawable name, including null, becomes "★", so Rasterize always works on a known
        /// shape.
        /// </summary>
        public static string CanonicalSymbol(string symbol) { return CanDraw(symbol) ? symbol : Symbols[0]; }
        public static byte[] Rasterize(string symbol, int size = TextureSize)
        {
            // Accepts 8 to 512 inclusive, which also keeps size*size far below int overflow.
            if (size < 8 || size > 512) throw new ArgumentOutOfRangeException("size");
            symbol = CanonicalSymbol(symbol);
            // Polygon is empty for ●, ☾ and Othala, whose tests below do not use it. Only leaf and
            // flame have a non-empty cutout.
            Point[] points = Polygon(symbol), cut = Cutout(symbol);
            byte[] alpha = new byte[size * size];
            for (int row = 0; row < size; row++)
            for (int column = 0; column < size; column++)
            {
                // Ends as 0 to 4, the number of this pixel's four samples that land inside the
                // shape.
                int samples = 0;
                for (int sy = 0; sy < 2; sy++) for (int sx = 0; sx < 2; sx++)
                {
                    // Samples sit at 0.25 and 0.75 of a pixel. For example, with size 256, column
                    // 0 and sx 1, x = 0.75/256 ≈ 0.00293.
                    double x = (column + (sx + 0.5) / 2.0) / size;
                    double y = (row + (sy + 0.5) / 2.0) / size;
                    bool inside;
                    // The crescent is a large disc minus a smaller disc shifted right and up.
                    if (symbol == Othala) inside = OthalaStroke(x, y);
                    else if (symbol == "●") inside = Circle(x, y, 0.5, 0.5, 0.44);
                    else if (symbol == "☾") inside = Circle(x, y, 0.49, 0.5, 0.44) && !Circle(x, y, 0.68, 0.43, 0.40);
                    else inside = InsidePolygon(points, x, y);
                    // Anchor adds a ring above the polygon: a disc of radius .12 with a hole of
                    // radius .052. Tower removes a rectangle below y .66 between x .42 and .58,
                    // topped by a round notch.
                    if (symbol == "anchor") inside = (inside || Circle(x, y, 0.5, 0.16, 0.12)) && !Circle(x, y, 0.5, 0.16, 0.052);
                    else if (symbol == "tower") inside = inside && (!(x > 0.42 && x < 0.58 && y > 0.66) && !Circle(x, y, 0.5, 0.66, 0.08));
                    // The cutout is subtracted last, after every addition and hole above.
                    if (inside && cut.Length > 0) inside = !InsidePolygon(cut, x, y);
                    if (inside) samples++;
                }
                // Rounds the count to alpha: 0→0, 1→64, 2→128, 3→191, 4→255. Shape row 0, the top,
                // is written to the array's last row, so the array is stored bottom-up.
                alpha[(size - 1 - row) * size + column] = (byte)((samples * 255 + 2) / 4);
            }
            return alpha;
        }
        /// <summary>
        /// Four strokes of half-width .065: two run from the apex (.5,.08) out to (.26,.36) and
        /// (.74,.36), and two cross diagonally down to (.26,.92) and (.74,.92).
        /// </summary>
        private static bool OthalaStroke(double x, double y)
        {
            return NearSegment(x,y,.5,.08,.26,.36,.065) || NearSegment(x,y,.5,.08,.74,.36,.065) || NearSegment(x,y,.26,.36,.74,.92,.065) || NearSegment(x,y,.74,.36,.26,.92,.065);
        }
        /// <summary>
        /// Projects the point onto segment AB, clamping t to [0,1] so that the ends become round
        /// caps. It then compares the squared distance with half squared, which avoids a square
        /// root.
        /// </summary>
        private static bool NearSegment(double x,double y,double ax,double ay,double bx,double by,double half)
        { double dx=bx-ax,dy=by-ay,t=Math.Max(0,Math.Min(1,((x-ax)*dx+(y-ay)*dy)/(dx*dx+dy*dy))); double qx=ax+dx*t-x,qy=ay+dy*t-y; return qx*qx+qy*qy <= half*half; }
        /// <summary>
        /// Points exactly on the rim count as inside.
        /// </summary>
        private static bool Circle(double x, double y, double cx, double cy, double radius)
        { return (x-cx)*(x-cx)+(y-cy)*(y-cy) <= radius*radius; }
        /// <summary>
        /// Even-odd ray cast toward +x. j starts at the last vertex so the closing edge is tested.
        /// An edge counts only when its ends straddle y, so the divisor q.Y-p.Y is never zero and
        /// horizontal edges are skipped. An empty array returns false.
        /// </summary>
        private static bool InsidePolygon(Point[] points, double x, double y)
        { bool inside = false; for (int i=0,j=points.Length-1;i<points.Length;j=i++){ Point p=points[i], q=points[j]; if ((p.Y>y)!=(q.Y>y) && x < (q.X-p.X)*(y-p.Y)/(q.Y-p.Y)+p.X) inside=!inside;} return inside; }
        private static Point[] Polygon(string symbol)
        {
            // Alternates outer radius .46 and inner radius .205 starting straight up at angle
            // -π/2. That gives 10 vertices for the five-point ★ and 8 for the four-point ✦.
            if (symbol=="★" || symbol=="✦") { int n=symbol=="★"?5:4; var p=new Point[n*2]; for(int i=0;i<p.Length;i++){ double a=-Math.PI/2+i*Math.PI/n, r=i%2==0?.46:.205; p[i]=new Point(.5+Math.Cos(a)*r,.5+Math.Sin(a)*r);} return p; }
            if (symbol=="◆") return new[]{new Point(.5,.04),new Point(.94,.5),new Point(.5,.96),new Point(.06,.5)};
            if (symbol=="▲") return new[]{new Point(.5,.06),new Point(.94,.9),new Point(.06,.9)};
            if (symbol=="■") return new[]{new Point(.1,.1),new Point(.9,.1),new Point(.9,.9),new Point(.1,.9)};
            if (symbol=="✚") return new[]{new Point(.36,.05),new Point(.64,.05),new Point(.64,.36),new Point(.95,.36),new Point(.95,.64),new Point(.64,.64),new Point(.64,.95),new Point(.36,.95),new Point(.36,.64),new Point(.05,.64),new Point(.05,.36),new Point(.36,.36)};
            if (symbol=="crown") return new[]{new Point(.08,.24),new Point(.29,.45),new Point(.5,.07),new Point(.71,.45),new Point(.92,.24),new Point(.81,.86),new Point(.19,.86)};
            if (symbol=="shield") return new[]{new Point(.12,.09),new Point(.88,.09),new Point(.84,.54),new Point(.73,.77),new Point(.5,.95),new Point(.27,.77),new Point(.16,.54)};
            if (symbol=="sword") return new[]{new Point(.5,.04),new Point(.6,.23),new Point(.6,.59),new Point(.82,.63),new Point(.82,.73),new Point(.57,.7),new Point(.57,.85),new Point(.64,.87),new Point(.64,.96),new Point(.36,.96),new Point(.36,.87),new Point(.43,.85),new Point(.43,.7),new Point(.18,.73),new Point(.18,.63),new Point(.4,.59),new Point(.4,.23)};
            if (symbol=="axe") return new[]{new Point(.43,.06),new Point(.57,.06),new Point(.57,.20),new Point(.74,.12),new Point(.84,.04),new Point(.95,.20),new Point(.93,.42),new Point(.80,.58),new Point(.68,.51),new Point(.57,.46),new Point(.57,.94),new Point(.43,.94),new Point(.43,.40),new Point(.23,.40),new Point(.08,.32),new Point(.23,.24),new Point(.43,.24)};
            if (symbol=="spear") return new[]{new Point(.5,.04),new Point(.7,.32),new Point(.63,.46),new Point(.57,.42),new Point(.57,.95),new Point(.43,.95),new Point(.43,.42),new Point(.37,.46),new Point(.3,.32)};
            if (symbol=="arrow") return new[]{new Point(.39,.10),new Point(.94,.06),new Point(.90,.61),new Point(.73,.43),new Point(.40,.76),new Point(.48,.84),new Point(.23,.94),new Point(.06,.77),new Point(.16,.52),new Point(.24,.60),new Point(.57,.27)};
            if (symbol=="tower") return new[]{new Point(.12,.06),new Point(.30,.06),new Point(.30,.23),new Point(.41,.23),new Point(.41,.06),new Point(.59,.06),new Point(.59,.23),new Point(.70,.23),new Point(.70,.06),new Point(.88,.06),new Point(.88,.38),new Point(.79,.38),new Point(.79,.82),new Point(.88,.82),new Point(.88,.94),new Point(.12,.94),new Point(.12,.82),new Point(.21,.82),new Point(.21,.38),new Point(.12,.38)};
            if (symbol=="mountain") return new[]{new Point(.04,.86),new Point(.31,.27),new Point(.45,.48),new Point(.63,.10),new Point(.96,.86)};
            if (symbol=="pine") return new[]{new Point(.5,.05),new Point(.79,.37),new Point(.65,.37),new Point(.88,.61),new Point(.72,.61),new Point(.96,.83),new Point(.59,.83),new Point(.59,.95),new Point(.41,.95),new Point(.41,.83),new Point(.04,.83),new Point(.28,.61),new Point(.12,.61),new Point(.35,.37),new Point(.21,.37)};
            if (symbol=="leaf") return new[]{new Point(.16,.91),new Point(.08,.84),new Point(.22,.69),new Point(.17,.55),new Point(.20,.36),new Point(.35,.20),new Point(.54,.10),new Point(.88,.07),new Point(.88,.40),new Point(.80,.61),new Point(.63,.76),new Point(.43,.80),new Point(.32,.76)};
            if (symbol=="flame") return new[]{new Point(.57,.03),new Point(.61,.19),new Point(.72,.30),new Point(.74,.43),new Point(.83,.35),new Point(.91,.55),new Point(.90,.73),new Point(.81,.88),new Point(.65,.95),new Point(.42,.95),new Point(.22,.86),new Point(.11,.71),new Point(.10,.55),new Point(.18,.38),new Point(.27,.27),new Point(.27,.46),new Point(.36,.38),new Point(.40,.24),new Point(.46,.17)};
            // 32 vertices stepping π/16 between radii .46 and .315 give 16 rays.
            if (symbol=="sun") { var p=new Point[32]; for(int i=0;i<p.Length;i++){ double a=-Math.PI/2+i*Math.PI/16, r=i%2==0?.46:.315; p[i]=new Point(.5+Math.Cos(a)*r,.5+Math.Sin(a)*r);} return p; }
            if (symbol=="anchor") return new[]{new Point(.43,.23),new Point(.57,.23),new Point(.57,.31),new Point(.76,.31),new Point(.76,.43),new Point(.57,.43),new Point(.57,.75),new Point(.70,.68),new Point(.76,.58),new Point(.66,.60),new Point(.89,.40),new Point(.94,.70),new Point(.84,.66),new Point(.77,.81),new Point(.63,.89),new Point(.50,.96),new Point(.37,.89),new Point(.23,.81),new Point(.16,.66),new Point(.06,.70),new Point(.11,.40),new Point(.34,.60),new Point(.24,.58),new Point(.30,.68),new Point(.43,.75),new Point(.43,.43),new Point(.24,.43),new Point(.24,.31),new Point(.43,.31)};
            if (symbol=="hourglass") return new[]{new Point(.18,.08),new Point(.82,.08),new Point(.82,.22),new Point(.70,.22),new Point(.59,.46),new Point(.59,.54),new Point(.70,.78),new Point(.82,.78),new Point(.82,.92),new Point(.18,.92),new Point(.18,.78),new Point(.30,.78),new Point(.41,.54),new Point(.41,.46),new Point(.30,.22),new Point(.18,.22)};
            if (symbol=="lightning") return new[]{new Point(.52,.04),new Point(.17,.53),new Point(.43,.53),new Point(.32,.96),new Point(.85,.39),new Point(.59,.39),new Point(.75,.04)};
            if (symbol=="trident") return new[]{new Point(.5,.03),new Point(.65,.24),new Point(.57,.24),new Point(.57,.43),new Point(.71,.43),new Point(.76,.37),new Point(.76,.20),new Point(.67,.20),new Point(.82,.03),new Point(.96,.20),new Point(.89,.20),new Point(.89,.43),new Point(.79,.56),new Point(.57,.56),new Point(.57,.95),new Point(.43,.95),new Point(.43,.56),new Point(.21,.56),new Point(.11,.43),new Point(.11,.20),new Point(.04,.20),new Point(.18,.03),new Point(.33,.20),new Point(.24,.20),new Point(.24,.37),new Point(.29,.43),new Point(.43,.43),new Point(.43,.24),new Point(.35,.24)};
            // Shapes drawn without a polygon get an empty array.
            return new Point[0];
        }
        /// <summary>
        /// Returns a polygon to subtract from the finished shape, or an empty array when no cutout
        /// applies.
        /// </summary>
        private static Point[] Cutout(string symbol)
        {
            if (symbol == "leaf") return new[]{new Point(.29,.81),new Point(.69,.29),new Point(.39,.79)};
            if (symbol == "flame") return new[]{new Point(.42,.98),new Point(.38,.82),new Point(.40,.7),new Point(.52,.52),new Point(.52,.67),new Point(.64,.77),new Point(.66,.86),new Point(.60,.98)};
            return new Point[0];
        }
    }
}
