/*
 * Declares plain data carriers nested in Campaign. They are a set of five integer personality
 * traits, a contact candidate that pairs an initiator and a target with their positions and a time
 * value, and a scored option that carries its own Apply action and flags whether it attacks the
 * player.
 */
using System;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        public struct Personality
        {
            public int Honor;
            public int Mercy;
            public int Valor;
            public int Generosity;
            public int Calculating;
        }

        internal struct ContactCandidate
        {
            public double T;
            public string Initiator;
            public string Target;
            public Vec2 InitiatorPos;
            public Vec2 TargetPos;
        }

        internal sealed class AiOption
        {
            public string Task;
            public double Score;
            public string Detail;
            public Action Apply;
            public bool AttacksPlayer;
        }
    }
}
