namespace Wing.Automation;

/// <summary>What the ambient policy says of an app: never watch it, watch it, or watch only its chat sites.</summary>
public enum Verdict
{
    Skip,
    Watch,
    WatchIfChatSite,
}
