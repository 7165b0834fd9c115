/*
 * A WCF service, one instance per session, that invokes every execute handler returned by
 * ApplicationManager in list order, passing each the same received arguments.
 */
using System.ServiceModel;
using Common.Services;
using NLog;

namespace AuthenticationClient.Services
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    internal class RunService : IRunService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public void RunExisting(string[] args)
        {
            var actions = ApplicationManager.GetExecuteHandlers();
            Log.Debug("Running execution handlers (Count={0})", actions.Count);
            foreach (var action in actions)
            {
                action.Invoke(args);
            }
        }
    }
}
