namespace ValbeLor.Wdac;

/// <summary>Code-integrity policy installation on the device.</summary>
public interface ICiTool
{
    /// <summary>Installs (or updates) a code-integrity policy from a binary .cip file.</summary>
    bool UpdatePolicy(string cipPath);

    /// <summary>Removes a policy by its base GUID.</summary>
    bool RemovePolicy(string policyId);

    /// <summary>
    /// Lists the policies the device reports as deployed, so a deploy or a removal can be checked.
    /// </summary>
    IReadOnlyList<DeployedPolicy> ListPolicies();
}
