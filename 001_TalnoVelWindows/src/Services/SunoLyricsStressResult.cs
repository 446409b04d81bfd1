/*
 * Pairs a lyrics stress result with a provider label and optional cost figures.
 */
using TalnoVel.Windows.Models;
namespace TalnoVel.Windows.Services;
public sealed record SunoLyricsStressResult(SunoLyricsTextTools.StressResult Lyrics,string ProviderLabel,double? ActualUsd=null,double? BilledCredits=null);
