/*
 * One ambient match: window, read, their line, key, new-conversation flag.
 */
using Wing.Reader;

namespace Wing.Ambient;

public sealed record AmbientHit(AppWindow Window, Read Read, string TheirLine, string Key, bool NewConversation);
