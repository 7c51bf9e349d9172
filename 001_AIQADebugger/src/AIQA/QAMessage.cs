/*
 * Wraps a received JSON message, keeping the whole object and reading its "id" and "command"
 * strings once at construction.
 */
using System.Text.Json.Nodes;

namespace AIQA
{
    public class QAMessage
    {
        public QAMessage(JsonObject msg)
        {
            Message = msg;

            Id = (string)msg["id"];
            Command = (string)msg["command"];
        }

        public string Id { get; private set; }
        public string Command { get; private set; }
        public JsonObject Message { get; private set; }
    }
}
