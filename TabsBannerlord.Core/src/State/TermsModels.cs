/*
 * Enumerates kinds of agreement and the statuses of a call to war.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Serialization;

public enum AgreementKind { Alliance, TradeAgreement, Tribute }
public enum CallToWarStatus { Pending, Accepted, Declined, Expired }
