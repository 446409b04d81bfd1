/*
 * Result of a voice preview: local file path plus cached/recovered flags.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed record TtsVoicePreviewOutcome(string LocalPath, bool WasCached, bool WasRecovered);
