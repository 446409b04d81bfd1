/*
 * Declares records for an input device's id and name, and a recording's path and destination.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace TalnoVel.Windows.Services;

public sealed record RecordingInputDevice(string Id, string Name);

public sealed record VoiceRecordingResult(
    string Path, VoiceRecordingDestination Destination);
