using Microsoft.AspNetCore.SignalR;
using O365Service.Hubs;
using O365Service.Objects;
using O365SyncService.Objects;
using TCX.Configuration;

namespace O365SyncService.Functions;

    public partial class CallChecker
    {
        private readonly IHubContext<MessageHub> _messageHubContext;
        private readonly Lazy<CallCheckHelperMethods> _callCheckHelperMethods;

        /// <summary>Calls that Check follows, by call id; a null value marks a call already reported.</summary>
        internal readonly Dictionary<uint, CallData_new> ActiveCalls = new();

        /// <summary>Calls that the PBX's events follow, by the outside number.</summary>
        internal readonly Dictionary<string, CallData> CustomerDictionary = new();

        /// <summary>Ring-group and queue calls: call id to member number to that member's leg.</summary>
        internal readonly Dictionary<uint, Dictionary<string, CallData_new>> RingGroup = new();

        /// <summary>The queue that each call came through.</summary>
        internal readonly Dictionary<int, string> QueueIdDictionary = new();

        /// <summary>Each queue's polling strategy by name, such as RingAll, HuntBy3s or First3Available.</summary>
        internal readonly Dictionary<string, string> QueueGroupStrats = new();

        internal readonly List<int> callIDsinCallcheck = new();

        public CallChecker(IHubContext<MessageHub> messageHubContext, Lazy<CallCheckHelperMethods> callCheckHelperMethods)
        {
            _messageHubContext = messageHubContext;
            _callCheckHelperMethods = callCheckHelperMethods;
            foreach (var queue in PhoneSystem.Root.GetQueues())
            {
                QueueGroupStrats[queue.Number] = queue.PollingStrategy.ToString();
            }
        }
    }
