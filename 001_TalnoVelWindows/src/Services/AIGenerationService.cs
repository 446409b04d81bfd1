namespace TalnoVel.Windows.Services;

/// <summary>The progress line shown while a fal.ai job waits or runs.</summary>
public static class AIGenerationService
{
    /// <summary>The provider's status, with the place in the queue while the job waits.</summary>
    public static string FalProgressMessage(string status, int? queuePosition) =>
        queuePosition is > 0 ? $"{status} · queue position {queuePosition}" : status;
}
