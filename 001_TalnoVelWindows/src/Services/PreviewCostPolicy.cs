/*
 * Settles a generation record's shown cost once the provider's final price is known, or marks it
 * pending when it is not known yet.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>Completed outputs are immediately usable; their provider price is finalized afterward.</summary>
public static class PreviewCostPolicy
{
    public static void ApplyFinalCost(GenerationRecord record, double? actualCost)
    {
        // NaN, infinity, negative values and null all skip this branch. For example, null with
        // TaskTotalCost already 0.4 changes nothing, while null with no total clears the estimate
        // and marks the record pending.
        if (actualCost is double cost && double.IsFinite(cost) && cost >= 0)
        {
            record.EstimatedCost = record.TaskTotalCost = cost;
            record.Currency = "USD";
            record.PreviewCostPending = false;
        }
        else if (record.TaskTotalCost is null)
        {
            record.EstimatedCost = null;
            record.PreviewCostPending = true;
        }
    }

    public static string PendingLabel(bool russian) => russian ? "Стоимость уточняется" : "Cost pending";
    /// <summary>
    /// The pending flag counts only for records whose state is "completed".
    /// </summary>
    public static bool IsPending(GenerationRecord record) => record.State is "completed" && record.PreviewCostPending;
}
