using TCX.Configuration;

namespace O365Service.Functions;

public static class CallService
{
    /// <summary>The number of calls live on the PBX now.</summary>
    public static int GetSimCalls()
    {
        return PhoneSystem.Root.GetActiveConnectionsByCallID().Count;
    }
}
