namespace GarmeLin.Core;

/// <summary>What each mode can do. The single source.</summary>
public static class Features
{
    /// <summary>
    /// Any mode other than Master or TrialMaster gets the client rule: Orders only, and only when
    /// hasOwnOrders is true.
    /// </summary>
    public static bool Allowed(Feature f, AppMode mode, bool hasOwnOrders = false) => mode switch
    {
        AppMode.Master      => true,
        // trial: everything except the report proof.
        AppMode.TrialMaster => f != Feature.ReportProof,
        // client: orders only, and only with its own key.
        _                   => f == Feature.Orders && hasOwnOrders,
    };

    /// <summary>The current mode: trial applies and the trial is active → TrialMaster, otherwise Master/Client.</summary>
    public static AppMode ModeOf(bool trialApplies, TrialResult? trial)
        => trialApplies ? (trial?.Active == true ? AppMode.TrialMaster : AppMode.Client) : AppMode.Master;
}
