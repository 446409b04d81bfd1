/*
 * Record of a probed stream's duration, sample rate and channel count.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WindowsPath = System.IO.Path;

namespace TalnoVel.Windows.Services;

public sealed record ProbedAudioStream(double DurationSeconds, uint SampleRate, uint ChannelCount);
