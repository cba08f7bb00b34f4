/*
 * Two writer states with explicit numbers, STOPPED at 0 and STARTED at 1.
 */
namespace QuameDor.EventLog;

public enum LogWriterState {
    STOPPED = 0,
    STARTED = 1
};
