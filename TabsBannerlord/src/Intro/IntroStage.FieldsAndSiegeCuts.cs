/*
 * Drives the siege stretch of the intro from one absolute timeline time t. Each cut method poses
 * the actors it fetches by index through A and D, moves the enemy or player banner, and writes the
 * camera eye, target, field of view and shake for that moment. Seg, Smooth, EaseIn and Decay turn
 * t into weights over fixed windows between about 104 and 122 seconds. BannerCut aims at the enemy
 * banner position that BannerFall last wrote, so their call order within a frame matters. The
 * fields hold anchors, lists and caches shared with the rest of the class.
 */
using System;
using UnityEngine;
using TabsBannerlord.SiegePresentation;
namespace TabsBannerlord.Intro {
    public sealed partial class IntroStage : IDisposable {
        /// <summary>
        /// World anchors spaced hundreds to thousands of units apart; HillCut subtracts SiegeAt to
        /// turn a world point back into a position relative to it.
        /// </summary>
        static readonly Vector3 SpaceAt=new Vector3(0,4000,0);
        static readonly Vector3 MapAt=new Vector3(5000,0,0);
        static readonly Vector3 PropsAt=new Vector3(-3000,0,0);
        static readonly Vector3 SiegeAt=new Vector3(0,0,3000);
        static readonly Vector3 DreamAt=Vector3.zero;
        static readonly Vector3 DoorstepAt=new Vector3(500,0,0);
        static readonly Vector3 StepsAt=new Vector3(1000,0,0);
        static readonly Vector3 FireAt=new Vector3(1500,0,0);
        static readonly Vector3 AlleyAt=new Vector3(2000,0,0);
        readonly System.Collections.Generic.List<IntroActor> _actors=new System.Collections.Generic.List<IntroActor>(),_thugs=new System.Collections.Generic.List<IntroActor>(),_fallen=new System.Collections.Generic.List<IntroActor>(),_attackers=new System.Collections.Generic.List<IntroActor>(),_defenders=new System.Collections.Generic.List<IntroActor>();
        readonly System.Collections.Generic.Dictionary<IntroActor,float> _headTop=new System.Collections.Generic.Dictionary<IntroActor,float>();
        readonly System.Collections.Generic.List<UnityEngine.Object> _owned=new System.Collections.Generic.List<UnityEngine.Object>();
        readonly System.Collections.Generic.List<Transform> _mapBanners=new System.Collections.Generic.List<Transform>(),_flames=new System.Collections.Generic.List<Transform>(),_smokeColumns=new System.Collections.Generic.List<Transform>(),_smokePuffs=new System.Collections.Generic.List<Transform>(),_dustPuffs=new System.Collections.Generic.List<Transform>();
        readonly System.Collections.Generic.Dictionary<IntroActor,float> _headCrown=new System.Collections.Generic.Dictionary<IntroActor,float>(),_headSize=new System.Collections.Generic.Dictionary<IntroActor,float>();
        readonly System.Collections.Generic.List<int> _foreignMasks=new System.Collections.Generic.List<int>();
        readonly System.Collections.Generic.Dictionary<int,System.Collections.Generic.List<Vector3>> _menuRoutes=new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Vector3>>();
        readonly System.Collections.Generic.List<Vector3> _flameBase=new System.Collections.Generic.List<Vector3>();
        Color _mapTint=UnityEngine.Color.white;
        int _fireShown=-1;
        /// <summary>
        /// NaN as the start value makes every ordered comparison with it false until a real value
        /// is stored.
        /// </summary>
        float _coinSlot=float.NaN;
        public string Error{get;private set;}="";
        public readonly System.Collections.Generic.List<string> Missing=new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> Notes=new System.Collections.Generic.List<string>();
        Color _ambient=UnityEngine.Color.grey,_fogColor=UnityEngine.Color.grey;
        static readonly Vector3 Continent=new Vector3(0.55f,0.45f,-0.7f).normalized;
        /// <summary>
        /// Static, so it is shared by every IntroStage instance: each int key maps a vertex list to
        /// its paired index list.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int,System.Collections.Generic.KeyValuePair<System.Collections.Generic.List<Vector3>,System.Collections.Generic.List<int>>> Icospheres=
new System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<System.Collections.Generic.List<Vector3>, System.Collections.Generic.List<int>>>();

        static readonly Vector3 MoundAt=new Vector3(-30f,0f,-84f);
        static readonly Vector3 ImpactAt=new Vector3(-40f,6.2f,-2.55f);
        static readonly LimbPose Leg=Lp(0,2,0);
        struct Key{public float T;public Vector3 V;public Key(float t,Vector3 v){T=t;V=v;}}

        /// <summary>
        /// Collects points inside an upright cylinder in root's local space, at or above floor and
        /// within radius of axis in x and z; axis.y is ignored, and kept must be assigned before
        /// Take is called.
        /// </summary>
        sealed class RingSample{
            public Transform root;public Vector3 axis;public float floor,radius;public System.Collections.Generic.List<Vector3> kept;public float top,upper,lower;
            internal void Take(Vector3 world){
                Vector3 local=root.InverseTransformPoint(world);
                float dx=local.x-axis.x,dz=local.z-axis.z;
                // Squared distances avoid a square root: with axis at x=z=0 and radius 2, local
                // point (1.5, 3, 1.5) gives 4.5 > 4 and is dropped, even though each coordinate is
                // inside.
                if(local.y<floor||dx*dx+dz*dz>radius*radius)return;
                kept.Add(local);
                // A NaN top counts as unset, so the first kept point sets it and later points can
                // only raise it.
                if(float.IsNaN(top)||local.y>top)top=local.y;
            }
            /// <summary>
            /// Both ends are inclusive; if lower exceeds upper, no point passes.
            /// </summary>
            internal bool InBand(Vector3 p){return p.y<=upper&&p.y>=lower;}
        }

        void LadderCut(float t,out Vector3 eye,out Vector3 target,ref float fov,ref float shake){
            // The moment the ladder counts as raised; every later window in this method is an
            // offset from it.
            const float at=111.3f;
            for(int i=0;i<3;i++){
                var l=A(4+i);if(l==null)continue;
                float z=1.4f+i*2.4f;Vector3 axis=OnLadder(t,z);
                bool raised=t>=at;float step=Smooth(Seg(t,at,at+GridMargin));
                float poleBase=0f;
                // Carriers sit 1.4, 3.8 and 6.2 units along the ladder and alternate 0.55 either
                // side of it by index parity.
                Vector3 laneAxis=new Vector3(axis.x+(i%2==0?0.55f:-0.55f),poleBase,axis.z);
                // Once raised, step eases each carrier from behind ladder foot 2 to a spot beside
                // it, fanned out by index: i=1 ends 0.65 left and 2.5 back. At t equal to at, step
                // is 0, so nothing jumps.
                if(raised){Vector3 mapG=TabsBannerlord.SiegePresentation.SiegeLayout.LadderFoot(2)+new Vector3(i%2==0?0.65f:-0.65f,0,-1.4f-i*1.1f);laneAxis=Vector3.Lerp(new Vector3(laneAxis.x,0,TabsBannerlord.SiegePresentation.SiegeLayout.LadderFoot(2).z-z),mapG,step);}
                // w gives each carrier its own stride phase; once raised, the walk is replaced by
                // a fixed push with both arms at -140.
                float w=(t-109.2f)*9f+i;BodyPose walk=!raised?Walk(w,1f,new Vector3(-10,0,0)):Bp(Lp(-140f,15,30),Lp(-140f,15,30),Lp(-20,6,25),Lp(15,6,5),new Vector3(-30,0,0));
                // arms up on the ladder
                if(!raised){walk.ArmL=Lp(-165,18,25);walk.ArmR=Lp(-165,18,25);}
                else if(step>=1)walk=BodyPose.Lerp(walk,Cheer(t,i),Smooth(Seg(t,at+1.2f,at+1.6f)));
                // Lean is 6 degrees while carrying, then 18 falling to 0 over at+1 to at+1.3; the
                // last argument turns from 0 to 1 only when step has finished.
                Soldier(l,Siege(laneAxis),0,walk,!raised?new Vector3(6,0,0):new Vector3(18*(1-Seg(t,at+1f,at+1.3f)),0,0),step>=1?1:0);
                if(!raised)On(l.Weapon,false);
                On(l.OffHand,false);
            }
            var bl=A(7);if(bl!=null){
                // rt is the climb distance: zero until at+1.1, then 1.6 units per second, so at
                // at+2.1 the climber is 1.6 units up the rail.
                float rt=Mathf.Max(0,t-(at+1.1f))*1.6f;
                // Rotating up by LadderRaisedAngle about x gives the raised ladder's direction;
                // 0.07 lifts the start off the foot.
                Vector3 rung=SiegeLayout.LadderFoot(2)+new Vector3(0,0.07f,0)+Quaternion.Euler(SiegeBattleGeometry.LadderRaisedAngle,0,0)*Vector3.up*rt;
                // The run-in ends 0.55 in front of the foot, the same offset the climb keeps
                // afterwards.
                Vector3 ax=t<at+1.1f?Vector3.Lerp(new Vector3(rung.x-1.5f,0,rung.z-5),new Vector3(rung.x,0,rung.z-0.55f),Seg(t,at,at+1.1f)):rung+new Vector3(0,0,-0.55f);
                // While climbing, the lean equals the ladder angle, so the body lies along the
                // rail.
                Soldier(bl,Siege(ax),0,t<at+1.1f?Run((t-at)*10,new Vector3(-20,0,0)):Climb(rt*4.5f),t<at+1.1f?new Vector3(12,0,0):new Vector3(SiegeBattleGeometry.LadderRaisedAngle,0,0));
                On(bl.Weapon,t<at+1.1f);On(bl.OffHand,false);
            }
            // crew at the siege tower
            var tw=_siegeGeometry.Towers[1];
            // If tower 1 is missing, both the crew and the three runners after them are skipped,
            // because both loops sit inside this check.
            if(tw!=null){for(int i=0;i<4;i++){
                var cw=A(11+i);if(cw==null)continue;
                Vector3 tp=SiegeLayout.TowerCrewSlots[i]+new Vector3(0,0,-1.6f);
                bool runIn=t<112.6f;
                Vector3 cs=tw.Root.localPosition+tp;
                // Crew push with arms forward and a 24 degree lean until 112.6, then stand upright
                // and cheer.
                BodyPose pose=runIn?Walk((t-104.5f)*6+i,0.7f,new Vector3(-10,0,0)):Cheer(t,i+3);
                if (runIn){pose.ArmL=Lp(-95,12,35);pose.ArmR=Lp(-95,12,35);}
                Soldier(cw,Siege(cs),0,pose,runIn?new Vector3(24,0,0):Vector3.zero,runIn?0:1);
                if(runIn){On(cw.Weapon,false);On(cw.OffHand,false);}
            }
            for (int i=0;i<3;i++){var hv=A(15+i);if(hv==null)continue;
                Vector3 w=new Vector3(SiegeLayout.TowerLaneX(1)+(i-1)*1.1f,8.0f,-4.95f-i*0.6f);Vector3 mw=new Vector3(SiegeLayout.TowerLaneX(1)+(i-1)*1.3f,8.0f,0.6f);
                // Starts fall at 113.65, 113.8 and 113.95, and each runner is left unposed until
                // 0.2 s before its start; each run lasts 0.7 s at height 8, ending at z 0.6.
                float dose=113.65f+i*0.15f;if(t<dose-0.2f)continue;Runner(hv,t,Siege(w),Siege(mw),dose,dose+0.7f,i,true);
            }}
            for (int i=0;i<WallPosts.Length;i++){var fa=D(5+i);if(fa==null)continue;
                float wx=WallPosts[i];
                Vector3 fg=new Vector3(wx,8,-1.3f);
                // Kind 3 defenders loop Draw on a 1.25 s cycle (t*0.8), shifted 0.37 per post;
                // every other kind holds a fixed braced pose.
                BodyPose fp=fa.WeaponKind==3?Draw(t,Mathf.Repeat(t*0.8f+i*0.37f,1),i):
                    Bp(Lp(-20,10,40),Lp(-60,10,50),Leg,Leg,new Vector3(20,0,0));
                Soldier(fa,Siege(fg),180,fp);}
            var cap=D(11);
            // Clamping the sine at zero leaves the arm still for half of each cycle and swings it
            // in the other half.
            if(cap!=null){float pose=Mathf.Max(0,Mathf.Sin(t*6));
                Soldier(cap,Siege(new Vector3(SiegeLayout.LadderXs[2]-0.6f,8f,-0.6f)),180,
                    Bp(Lp(-40f,10,40),Lp(-70-30*pose,10,50-40*pose),Leg,Leg,new Vector3(35,0,0)),new Vector3(15,0,0));}
            for(int i=0;i<4;i++){Runner(A(18+i),t,Siege(new Vector3(27+i*3,0,-44-i*2)),Siege(new Vector3(26f+i*2.6f,0,-13-i)),110.1f+0,114f,i+7,true);}
            // The eye drifts linearly by (0.8, 0.2, 0.5) across 110.6 to 114.2, while the target
            // eases 2 units along x onto its mark by 112.3.
            eye=Siege(new Vector3(7.5f,2.2f,-27.5f))+new Vector3(0.8f,0.2f,0.5f)*Seg(t,110.6f,114.2f);
            target=Siege(new Vector3(31,5.8f,-4))+new Vector3(-2,0,0)*(1-Smooth(Seg(t,110.6f,112.3f)));
            // Two decaying pulses: one at 112.6, when the tower crew stop, and one at 113.7, just
            // before the first tower runner.
            shake=0.06f*Decay(t,112.6f,0.25f)+0.05f*Decay(t,113.7f,0.2f);
            fov=50f;
        }

        void GateCut(float t,out Vector3 eye,out Vector3 target,ref float fov,ref float shake,ref IntroLook look){
            // One stroke value drives the crew's z shift (half the stroke), their leg swing and
            // their lean.
            float pull=RamStroke(t);
            // crew at the ram's slots
            for(int i=0;i<6;i++){var cw=A(4+i);if(cw==null)continue;
                Vector3 slot=SiegeLayout.RamCrewSlots[i];
                Vector3 at=new Vector3(0,0,SiegeLayout.RamDockZ)+slot+new Vector3(0,0,pull*0.5f);float pw0=Smooth(Seg(t,116.2f,116.6f));
                // The sign of the slot's x flips the arm side angle, so the crews on either side
                // both reach toward the ram.
                BodyPose pose=Bp(Lp(-80,-10*Mathf.Sign(slot.x),40),Lp(-80,-10*Mathf.Sign(slot.x),40),
                    Lp(-25f*pull,6,20),Lp(15*pull,6,10),new Vector3(-10,0,0));
                // Over 116.2 to 116.6, pw0 blends the push into a cheer, fades the lean and raises
                // the last Soldier argument; weapons come back once it passes 0.5.
                pose=BodyPose.Lerp(pose,Cheer(t,i),pw0);
                Soldier(cw,Siege(at),0,pose,new Vector3(10*pull*(1-pw0),0,0),pw0);
                if(pw0<0.5f){On(cw.Weapon,false);On(cw.OffHand,false);}}
            for(int i=0;i<6;i++){var hv=A(18+i);if(hv==null)continue;
                // Even indices go left and odd ones right; i/2 is integer division, so pairs share
                // a row. i=3 starts near (5.6, 0, -10.9) before tower clearance and ends at (1.4,
                // 0, 5.5).
                float col=i%2==0?-1:1;
                Vector3 mw=new Vector3(col*1.4f,0,4+i/2*1.5f);
                Vector3 w=ClearOfStoneTowers(ClearOfLogTowers(new Vector3(col*(4.4f+i/2*1.2f),0,-12.5f+i/2*1.6f),0.55f),mw,0.45f);
                // Starts step by 0.08 from 116.45; until then each one waits braced, turning to a
                // cheer over 115.9 to 116.2, then runs for 1.8 s.
                float dose=116.45f+i*0.08f;
                if(t<dose){float gw=Smooth(Seg(t,115.9f,116.2f));
                    Soldier(hv,Siege(w),-col*15,
                        BodyPose.Lerp(Bp(Lp(-30,12,50),Lp(-60,10,60),Leg,Leg,new Vector3(-10,0,0)),Cheer(t,i),gw),Vector3.zero,gw);}
                else Runner(hv,t,Siege(w),Siege(mw),dose,dose+1.8f,i,false);
            }
            for(int i=0;i<2;i++){var fl=D(12+i);if(fl==null)continue;Soldier(fl,Siege(new Vector3((i==0?-1:1)*16.5f,8,-1.3f)),180,Draw(t,Mathf.Repeat(t*0.9f+i*0.5f,1),i));}
            eye=Siege(new Vector3(9.8f,1.7f,-21f))+new Vector3(-0.6f,0.1f,0.8f)*Seg(t,114.2f,117f);
            target=Siege(new Vector3(0,4.4f,-4.5f));
            // The same 115.9 moment starts the stronger shake pulse and a short flash.
            shake=0.2f*Decay(t,115f,0.2f)+0.45f*Decay(t,115.9f,0.25f);
            look.Flash=0.2f*Decay(t,115.9f,0.08f);
            fov=48f;
        }

        // x-tilt that rolls the banner onto the wall: hangs, lets go, cracks, hits, bounces
        void BannerFall(float t){
            Vector3 axis=_bannerFoot;
            float tilt=0,drop=0,slide=0;
            float hit=117.9f,done=hit+0.15f;
            // _towerReach is clamped to [-13, -10] and then moved 0.6 further: -15 gives -13.6, so
            // with the foot at z -1 the banner slides 12.6 units.
            float reach=Mathf.Max(Mathf.Min(_towerReach,-10),-13)-0.6f;
            float rolled=axis.z-reach;
            float settle=0.21f;
            // Phases: a ±2 degree sway, an eased fall to 92 degrees with a 4 degree kick, a 0.15 s
            // slide to reach, a settle down to height 0.21 with 1.4 more slide and 2 degrees back,
            // then a decaying bounce.
            if(t<117.3f)tilt=2*Mathf.Sin(t*2.5f);
            else if(t<hit){tilt=Mathf.Lerp(0,92,EaseIn(Seg(t,117.3f,hit)))+4*Decay(t,117.3f,0.08f);}
            else{
                tilt=92;
                slide=rolled*Smooth(Seg(t,hit,done));
                float rot=Seg(t,done,118.95f);
                drop=(axis.y-settle)*EaseIn(rot);slide+=1.4f*rot;
                tilt=92-2f*rot;
                // The abs(sin) term starts at zero, so the bounce joins the settled 90 degrees
                // without a jump.
                if(t>118.95f)tilt=90-4*Decay(t,118.95f,0.1f)*Mathf.Abs(Mathf.Sin((t-118.95f)*30));
            }
            Vector3 to=axis+new Vector3(0,-drop,-slide);
            _p.EnemyBanner.localPosition=to;_p.EnemyBanner.localScale=Vector3.one;
            // A negative angle about +x tips the banner's top toward -z, the same way it slides.
            _p.EnemyBanner.localRotation=Quaternion.AngleAxis(-tilt,Vector3.right);
        }
        void BannerCut(float t,out Vector3 eye,out Vector3 target,ref float fov,ref float shake){
            Vector3 pilePoint=Siege(_bannerFoot);
            eye=Siege(new Vector3(SiegeLayout.DrumXs[2]-8,1.6f,-36));
            float up=Smooth(Seg(t,117.9f,119.15f));
            // Uses the z BannerFall last wrote, so the aim tracks the banner exactly only if
            // BannerFall already ran for this t. The aim rises from 3.5 below the foot to height
            // 3.5 over 117.9 to 119.15.
            target=Vector3.Lerp(pilePoint+Vector3.down*3.5f,Siege(new Vector3(_bannerFoot.x,3.5f,_p.EnemyBanner.localPosition.z)),up);
            // The four soldiers turn to cheer over 118.95 to 119.25, the same moment the banner's
            // bounce and the shake pulse begin.
            for(int i=0;i<4;i++){float wk=Smooth(Seg(t,118.95f,119.25f));
                Vector3 to=new Vector3(SiegeLayout.DrumXs[2]-6+i*2.6f,0,-17-i%2*1.5f);
                Soldier(A(i),Siege(to),10-i*8,
                    BodyPose.Lerp(Idle(t,new Vector3(-30,0,0),i),Cheer(t,i),wk),Vector3.zero,wk);}
            shake=0.1f*Decay(t,118.95f,0.2f);
            fov=50f;
        }

        void HillCut(float t,out Vector3 eye,out Vector3 target,ref float fov){
            Vector3 top=MoundAt+Vector3.up*_p.MoundTop;
            var hero=Cast(_hero,Siege(top+new Vector3(0.6f,0,0)),8,1);
            // Three blends in sequence: a droop over 119.6 to 120.1, a lift to the shoulder over
            // 120.1 to 120.6, then a proud stance over 120.85 to 121.45 that also removes the
            // shoulder lean.
            float drop=Smooth(Seg(t,119.6f,120.1f)),shoulder=EaseIn(Seg(t,120.1f,120.6f));
            BodyPose drooped=Bp(Lp(-65,-12,50),Lp(-85,-8,40),Lp(0,6,0),Lp(0,6,0),new Vector3(10,-10,0));
            BodyPose up=Bp(Lp(-35,-14,20),Lp(-45,-10,15),Lp(-15,6,20),Lp(10,6,0),new Vector3(30,-10,0));
            BodyPose pose=BodyPose.Lerp(BodyPose.Lerp(Idle(t,new Vector3(5,-10,0),0),drooped,drop),up,shoulder);
            pose=BodyPose.Lerp(pose,Proud(new Vector3(-12,-18,0)),Smooth(Seg(t,120.85f,121.45f)));
            hero?.Lean(new Vector3(0,0,-0.25f*Smooth(Seg(t,120.85f,121.45f))),new Vector3(12*shoulder*(1-Smooth(Seg(t,120.85f,121.45f))),0,0),0.9f);
            hero?.Pose(pose);

            // After 120.6 the pole wobbles about z by up to 9 degrees, oscillating at 16 rad/s and
            // decaying.
            float pitch=t>120.6f?9*Decay(t,120.6f,0.45f)*Mathf.Sin((t-120.6f)*16):0;
            // along runs from the banner's origin to its foot, so origin equals foot minus along.
            Quaternion r=Quaternion.Euler(-4,190,6+pitch);Vector3 along=r*(Vector3.down*PlayerPoleFoot);
            // crest is the origin that puts the foot 0.25 across and GridMargin forward of the
            // mound top.
            Vector3 crest=Siege(top+new Vector3(0.25f,0,GridMargin))-along;
            Vector3 wrist=HandPoint(hero,1)+Vector3.down*1;
            if(hero==null)wrist=crest+Vector3.up;
            // Before 120.6 the banner rides from 1 unit below the hand to the crest as shoulder
            // grows; after that it stays pinned at the crest.
            Vector3 dest=t<120.6f?Vector3.Lerp(wrist,crest,shoulder):crest;
            // the foot never rests below the mound top
            float clear=Siege(top).y-(dest+along).y;if(clear>0)dest.y+=clear;
            // Subtracting SiegeAt stores the world point as a position relative to that anchor.
            _p.PlayerBanner.localPosition=dest-SiegeAt;_p.PlayerBanner.localRotation=r;

            for(int i=0;i<14;i++){var hg=A(i);if(hg==null)continue;
                // Two ranks of seven: i 0 to 6 form rank 0, and 7 to 13 form rank 1, shifted 1.1
                // across and 2.2 back. i=9 starts at (-22.5, 0, -67.8), and every rank advances
                // 1.8 units per second from 119.2.
                int col=i/7,k=i%7;
                Vector3 to=new Vector3(-28f+k*2.2f+col*1.1f,0,-70f+col*2.2f)+new Vector3(0,0,(t-119.2f)*1.8f);
                BodyPose march=Walk((t-119.2f)*6+col*1.5f+k*0.3f,0.9f,new Vector3(-5,0,0));
                Soldier(hg,Siege(to),0,march,new Vector3(4,0,0),0.1f);}
            eye=Siege(top+new Vector3(-2.9f,1.05f,-4.4f))+Vector3.Lerp(Vector3.zero,new Vector3(-0.35f,0.25f,-0.6f),Smooth(Seg(t,119.2f,121.6f)));
            target=Siege(top+new Vector3(0.9f,1.6f,6));
            fov=42f;
        }
    }
}
