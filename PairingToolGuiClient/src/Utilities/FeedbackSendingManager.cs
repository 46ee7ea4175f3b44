using System.Threading.Tasks;

namespace PairingToolGuiClient.Utilities
{
    public static class FeedbackSendingManager
    {
        /// <summary>
        /// Sends the feedback through the server on a worker thread. A failure faults the task.
        /// </summary>
        public static Task SendFeedback(string appId, string email, string description, bool isBug, bool isSuggestion)
        {
            return Task.Run(() =>
            {
                ServerApi.Api api = new ServerApi.Api(Global.Config.IdmpServerAddress, Global.Config.BaseUrlAddress, Global.Config.ServerType, Global.Config.Token, Service.Utilities.Utils.GetProxy(), false);
                api.SendFeedback(appId, email, description, isBug, isSuggestion);
                Logger.Log.Info("Feedback posted to the server.");
            });
        }
    }
}
