namespace TabsBannerlord.Core.Serialization;
