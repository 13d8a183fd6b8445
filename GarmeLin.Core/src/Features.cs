namespace GarmeLin.Core;

/// <summary>Ce poate face fiecare mod. Singura sursă.</summary>
public static class Features
{
    /// <summary>
    /// Any mode other than Master or TrialMaster gets the client rule: Orders only, and only when
    /// hasOwnOrders is true.
    /// </summary>
    public static bool Allowed(Feature f, AppMode mode, bool hasOwnOrders = false) => mode switch
    {
        AppMode.Master      => true,
        // trial: totul în afară de proba raportului.
        AppMode.TrialMaster => f != Feature.ReportProof,
        // client: doar comenzile, și numai cu propria cheie.
        _                   => f == Feature.Orders && hasOwnOrders,
    };

    /// <summary>Modul curent: are trial și trial e activ → TrialMaster, altfel Master/Client.</summary>
    public static AppMode ModeOf(bool trialApplies, TrialResult? trial)
        => trialApplies ? (trial?.Active == true ? AppMode.TrialMaster : AppMode.Client) : AppMode.Master;
}
