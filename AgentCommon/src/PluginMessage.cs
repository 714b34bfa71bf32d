/*
 * Pairs a plugin command name with a string payload; both can be changed after construction.
 */
namespace AgentCommon {
    public class PluginMessage {
        public string Command { get; set; }
        public string Data { get; set; }

        public PluginMessage(string command, string data) {
            Command = command;
            Data = data;
        }
    }
}
