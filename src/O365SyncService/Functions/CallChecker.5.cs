namespace O365SyncService.Functions;

    public partial class CallChecker
    {
    }
