/*
 * Fixed geometry for an elliptical arena: a floor with half-axes 30 in x and 40 in z, seating rows
 * stepping out and up from a podium, and a 96-sided ring. Points are placed by an angle from +z
 * toward +x plus a distance d added to both half-axes.
 */
using UnityEngine;
namespace TabsBannerlord.SiegePresentation {
    public sealed class ArenaBuildOptions { public SiegeStyle Style; public bool Snow; public Color BannerColor = new Color(0.56f,0.09f,0.09f); }
    public static class ArenaLayout {
        public const float FloorRx = 30f, FloorRz = 40f, PodiumHeight = 4.2f, PodiumDepth = 2.2f, BarrierHeight = 6.5f, BarrierDepth = 1.1f;
        public const int Rows = 16, LowerRows = 8, Sides = 96;
        public const float RowDepth = 0.85f, RowRise = 0.55f, Walkway = 1.4f, UpperStep = 0.9f, FacadeThickness = 1.6f, FacadeHeight = 19f, AtticHeight = 2.6f, GateHalfAngle = 0.2f, BoxHalfAngle = 0.19634955f, StartZ = 16f;
        /// <summary>
        /// Row 8 is the first past the walkway: 2.2 + 8*0.85 + 1.4 = 10.4 out, with its top at 4.2
        /// + 0.55*9 + 0.9 = 10.05.
        /// </summary>
        public static float RowD(int row){ return PodiumDepth + row * RowDepth + (row >= LowerRows ? Walkway : 0f); }
        public static float RowTop(int row){ return PodiumHeight + RowRise * (row + 1) + (row >= LowerRows ? UpperStep : 0f); }
        public static float CaveaOuter { get { return RowD(Rows-1) + RowDepth; } }
        public static float FacadeOuter { get { return CaveaOuter + FacadeThickness; } }
        public static float SideAngle(int i){ return i*3.1415926f*2f/Sides; }
        public static Vector3 At(float a, float d, float y = 0f){ return new Vector3(Mathf.Sin(a)*(FloorRx+d), y, Mathf.Cos(a)*(FloorRz+d)); }
        /// <summary>
        /// This is the outward normal of the ellipse widened by d, taken from the gradient of x²/a²
        /// + z²/b².
        /// </summary>
        public static Vector3 Out(float a, float d){ return new Vector3(Mathf.Sin(a)/(FloorRx+d), 0f, Mathf.Cos(a)/(FloorRz+d)).normalized; }
        /// <summary>
        /// DeltaAngle wraps, so angles beyond one turn still match; gates lie around 0 and 180
        /// degrees, and boxes around 90 and 270.
        /// </summary>
        public static bool InGate(float a){ return Mathf.Abs(Mathf.DeltaAngle(a*Mathf.Rad2Deg,0f))<GateHalfAngle*Mathf.Rad2Deg || Mathf.Abs(Mathf.DeltaAngle(a*Mathf.Rad2Deg,180f))<GateHalfAngle*Mathf.Rad2Deg; }
        public static bool InBox(float a){ return Mathf.Abs(Mathf.DeltaAngle(a*Mathf.Rad2Deg,90f))<BoxHalfAngle*Mathf.Rad2Deg || Mathf.Abs(Mathf.DeltaAngle(a*Mathf.Rad2Deg,270f))<BoxHalfAngle*Mathf.Rad2Deg; }
        /// <summary>
        /// The boundary is inclusive; a margin of 30 or more returns false everywhere.
        /// </summary>
        public static bool OnFloor(float x, float z, float margin = 0f){ float a=FloorRx-margin,b=FloorRz-margin; return a>0f && b>0f && x*x/(a*a)+z*z/(b*b)<=1f; }
    }
}
