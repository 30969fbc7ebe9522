/*
 * Enumerates persuasion goals and outcomes; None is an outcome's zero default.
 */
namespace TabsBannerlord.Core.Campaign;

using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

public enum PersuasionGoal { RecruitClan, Courtship, FreePrisoner, AvoidFight }
public enum PersuasionOutcome { None, CriticalSuccess, Success, Failure, CriticalFailure }
