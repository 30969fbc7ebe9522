namespace TabsBannerlord.Core.Persistence;

using TabsBannerlord.Core.Serialization;
