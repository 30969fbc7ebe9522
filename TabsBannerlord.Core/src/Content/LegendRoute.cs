namespace TabsBannerlord.Core.Content;

// Ways a legendary weapon is obtained.
public enum LegendRoute { Site, Chief, Quest }
