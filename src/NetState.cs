namespace BraroVo;

// State of the connection, as the watchdog rates it. Unknown is the state before any check.
public enum NetState { Unknown, Good, Slow, VerySlow, ServerDown, Offline, NoServer }
